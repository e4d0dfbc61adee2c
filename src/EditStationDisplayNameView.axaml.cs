/*
 * Avalonia user control whose only code-behind work is loading its paired AXAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DalveTro;

public partial class EditStationDisplayNameView : UserControl
{
    public EditStationDisplayNameView()
    {
        InitializeComponent();
    }
}
