/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;


namespace DalveTro
{
    public partial class AutoPrintSettingsView : UserControl
    {
        public AutoPrintSettingsView()
        {
            InitializeComponent();
        }
    }
}
