/*
 * Drives a two-level picker: a list of main events loaded from the API client and, for the
 * selected main event, its events sorted by code. The view model listens to its own
 * PropertyChanged, so any assignment of a main event to SelectedItem, whether from the UI,
 * SelectMainEvent or a refresh, starts loading its events. A static semaphore lets only one
 * refresh run at a time across all instances. After each refresh, a snapshot of the main events is
 * sent through the messenger. The filter and selector delegates serve an autocomplete box over the
 * events.
 */
using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Clients;
using DalveTro.Interfaces;
using DalveTro.Messages;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DalveTro.ViewModels;
public partial class EventSelectionViewModel : ViewModelBase
{
    /// <summary>
    /// Static, so it is shared by every instance of this view model.
    /// </summary>
    static readonly SemaphoreSlim _semaphore = new(1, 1);     // allow one at a time

    private readonly GFApiClient _gfapiClient;
    private readonly IMessageBoxService _messageBoxService;
    private readonly IMessenger _messenger;

    [ObservableProperty]
    private int selectItemIndex;

    [ObservableProperty]
    private object? selectedItem;

    [ObservableProperty]
    private ObservableCollection<Models.MainEvents> mainEventsCollection = [];

    [ObservableProperty]
    private bool isLoadingEvents;

    [ObservableProperty]
    private ObservableCollection<Models.Event> eventsCollection = [];

    public EventSelectionViewModel(IMessageBoxService messageBoxService, IMessenger messenger)
    {        
        SelectItemIndex = -1;
        _gfapiClient = ServiceHelper.GetRequiredService<GFApiClient>();
        _messageBoxService = messageBoxService;
        _messenger = messenger;
        // Subscribing here makes every later SelectedItem assignment load events, including the
        // restore done during a refresh.
        this.PropertyChanged += EventSelectionViewModel_PropertyChanged;
    }

    /// <summary>
    /// Selecting null or a non-MainEvents object loads nothing and leaves EventsCollection as it
    /// is.
    /// </summary>
    private async void EventSelectionViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SelectedItem))
        {
            if (SelectedItem is Models.MainEvents mainEvent)
                await PopulateAllEventsForMainEvent(mainEvent);
        }
    }

    public void Reset()
    {
        EventsCollection.Clear();
        MainEventsCollection.Clear();
        SelectItemIndex = -1;
        SelectedItem = null;
    }

    private async Task PopulateAllEventsForMainEvent(Models.MainEvents mainEvent)
    {
        try
        {
            EventsCollection.Clear();
            IsLoadingEvents = true;
            var events = await _gfapiClient.GetAllEvents(mainEvent.MainEventID);

            // If the selection changed during the await (pick A, then B), A's late result is
            // dropped so it cannot overwrite B's list.
            if (!ReferenceEquals(SelectedItem, mainEvent))
                return;

            if (events != null && events.Any())
            {
                // Swaps in a new collection instance; a null or empty result leaves the list
                // cleared above.
                EventsCollection = new ObservableCollection<Models.Event>(events.OrderBy(x => x.EventCode));
            }
        }
        catch (Exception ex)
        {
            IsLoadingEvents = false;
            Serilog.Log.Error(ex, "Error in populating events for Main event. " + ex.Message);
        }
        finally
        {
            IsLoadingEvents = false;
        }
    }

    public bool SelectMainEvent(string mainEventCode)
    {
        // Codes are compared trimmed, and the first match wins when codes repeat.
        var mainEvent = MainEventsCollection.FirstOrDefault(x => x.MainEventCode?.Trim() == mainEventCode?.Trim());

        if (mainEvent != null)
        {
            SelectedItem = mainEvent;
            return true;
        }

        return false;
    }

    public bool IsMainEventActive(string mainEventCode) => MainEventsCollection.Any(x => x.MainEventCode?.Trim() == mainEventCode?.Trim());

    /// <summary>
    /// Failures are shown to the user here; the core method has already logged them.
    /// </summary>
    [RelayCommand]
    private async Task RefreshMainEventData(object? parameter)
    {
        try
        {
            await RefreshMainEventDataCore();
        }
        catch (Exception)
        {
            await _messageBoxService.ShowError("Error", "Error refreshing Main events.");
        }
    }

    public async Task RefreshMainEventDataCore()
    {
        // On timeout the throw happens before the try, so Release is never called for a slot that
        // was not taken.
        if (!await _semaphore.WaitAsync(TimeSpan.FromSeconds(15)))
            throw new TimeoutException("Timed out refreshing main events.");

        try
        {
            var previousSelectedEvent = SelectedItem;
            // Clearing the selection before the list means no event load runs for an item that is
            // about to disappear.
            SelectedItem = null;
            SelectItemIndex = -1;
            MainEventsCollection.Clear();

            var data = await _gfapiClient.GetMainEvents();
            if (data.Count > 0)
            {
                foreach (var item in data)
                {
                    MainEventsCollection.Add(item);
                }

                Models.MainEvents? preMainEvent = previousSelectedEvent as Models.MainEvents;
                // The earlier selection is restored by trimmed MainEventID rather than by
                // reference, and restoring reloads its events; with no match SelectedItem stays
                // null.
                if (preMainEvent != null)
                    SelectedItem = MainEventsCollection.FirstOrDefault(x => x.MainEventID?.Trim() == preMainEvent.MainEventID?.Trim());
            }

            // Sent even when the list is empty, as a copy rather than the live collection.
            _messenger.Send(new MainEventsUpdatedMessage(MainEventsCollection.ToList()));
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error in refreshing Main events data. " + ex.Message);
            // Rethrown so that RefreshMainEventData can show the error.
            throw;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public AutoCompleteFilterPredicate<object?> EventFilter => (search, item) =>
    {
        if (item is not Models.Event evt)
            return false;
        var s = (search ?? "").Trim();

        // An empty or whitespace search matches every event.
        if (s.Length == 0) return true;

        // For example, "u1" matches an event whose code starts with "U1" or whose age group or
        // either team name contains "u1", ignoring case.
        return evt.EventCode?.StartsWith(s, StringComparison.OrdinalIgnoreCase) == true
            || evt.AgeGroup?.Contains(s, System.StringComparison.OrdinalIgnoreCase) == true
            || evt.TeamName1?.Contains(s, StringComparison.OrdinalIgnoreCase) == true
            || evt.TeamName2?.Contains(s, StringComparison.OrdinalIgnoreCase) == true;
    };

    public AutoCompleteSelector<object?> EventSelector => (string search, object? item) =>
    {
        // After a pick, the box shows the event code, or empty text for anything that is not an
        // event.
        if (item is Models.Event evt)
        {
            return $"{evt.EventCode}";
        }

        return "";
    };
}
