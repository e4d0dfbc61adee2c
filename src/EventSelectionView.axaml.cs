using Avalonia.Controls;
using Avalonia.Threading;
using DalveTro.ViewModels;

namespace DalveTro;

    public partial class EventSelectionView : UserControl
    {
        public EventSelectionView()
        {
            // Loads the markup; its bindings expect an EventSelectionViewModel DataContext.
            InitializeComponent();
        }
    }
