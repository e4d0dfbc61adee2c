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

            // Main events are loaded the first time the picker shows; the button reloads them.
            Loaded += (_, _) =>
            {
                if (DataContext is EventSelectionViewModel { MainEventsCollection.Count: 0, IsLoadingEvents: false } vm)
                    vm.RefreshMainEventDataCommand.Execute(null);
            };
        }
    }
