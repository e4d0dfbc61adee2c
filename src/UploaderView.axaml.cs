/*
 * Avalonia user control whose constructor only builds its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using DalveTro.Services;
using DalveTro.ViewModels;

namespace DalveTro;

public partial class UploaderView : UserControl
{
    public UploaderView()
    {
        InitializeComponent();
    }
}
