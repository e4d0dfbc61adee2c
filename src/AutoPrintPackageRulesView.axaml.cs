/*
 * Avalonia user control whose visual layout is defined in paired markup.
 */
using Avalonia.Controls;

namespace DalveTro
{
    public partial class AutoPrintPackageRulesView : UserControl
    {
        public AutoPrintPackageRulesView()
        {
            // Loads the markup into this control; its elements don't exist before this call.
            InitializeComponent();
        }
    }
}
