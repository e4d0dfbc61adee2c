/*
 * Avalonia user control that only loads its AXAML layout; any behavior lives in the markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DalveTro;

public partial class EditTeamNameView : UserControl
{
    public EditTeamNameView()
    {
        InitializeComponent();
    }
}
