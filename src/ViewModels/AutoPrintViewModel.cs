using System.Collections;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Text.Json;
using System.Threading.Channels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Clients;
using DalveTro.Interfaces;
using DalveTro.Messages;
using DalveTro.Models;
using DalveTro.Models.Templified;
using DalveTro.Services;
using DalveTro.Services.AutoPrint;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DalveTro.ViewModels;

/// <summary>
/// The Auto Print page. While auto print is on, a poller fetches the unfulfilled GF orders of the
/// chosen main events and the Templified print orders of the chosen main event and/or location,
/// and queues each order it has not handled yet; one worker hands the queued orders, in turn, to
/// the GF or Templified processor with the package rules of that moment. Every order shows as a
/// row of the print queue (cancel while queued or printing, redo when skipped, failed or
/// cancelled). An order the processor marks processed is not taken again (GF orders are also
/// marked fulfilled, Templified ones acknowledged). The hot-folder rules each get a watcher.
/// The sources and the "running" flag are kept in the settings, so a run cut off by closing the
/// program can be resumed at the next start.
/// </summary>
public partial class AutoPrintViewModel : ViewModelBase, IDisposable
{
    /// <summary>Time between two fetches of new orders.</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Caps only the saved list, not the in-memory set. For example, with 2500 keys only the final
    /// 2000 in enumeration order are saved.
    /// </summary>
    private const int MaxRememberedKeys = 2000;

    private readonly GFApiClient _gfApiClient;
    private readonly TemplifiedApiClient _templifiedApiClient;
    private readonly IAutoPrintOrderProcessor _orderProcessor;
    private readonly ITemplifiedAutoPrintOrderProcessor _templifiedOrderProcessor;
    private readonly AutoPrintSettingsViewModel _autoPrintSettingsViewModel;
    private readonly ISettingsService _settingsService;
    private readonly IMessenger _messenger;
    private readonly IMessageBoxService _messageBoxService;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<AutoPrintViewModel> _logger;

    /// <summary>
    /// Case-insensitive reading lets the saved state load even when property casing differs from
    /// ResumeState.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Orders handled for good (printed, skipped, failed for good, cancelled): never taken again by the poller.</summary>
    private readonly ConcurrentDictionary<string, byte> _processedKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Orders queued or being printed, with the token that cancels them.</summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _activeOrders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The last copy of each order seen, so that Redo can print it again.</summary>
    private readonly ConcurrentDictionary<string, object> _knownOrders = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<HotFolderWatcherService> _hotFolderWatchers = new();

    /// <summary>
    /// Start sets these and StopAsync clears them. Enqueue and RedoOrder treat a null queue as "not
    /// running".
    /// </summary>
    private Channel<string>? _queue;
    private CancellationTokenSource? _runCts;
    private Task? _runTask;
    private bool _isInitialized;
    /// <summary>
    /// While this is true, SaveState does nothing and the change handlers leave the resume flag and
    /// the per-main-event settings alone.
    /// </summary>
    private bool _isRestoringState;

    [ObservableProperty]
    private bool isAutoPrintEnabled;

    [ObservableProperty]
    private bool isAutoPrintRunning;

    [ObservableProperty]
    private bool isOrdersSourceEnabled = true;

    [ObservableProperty]
    private bool includeShipOrders;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTemplifiedMainEventEnabled))]
    [NotifyPropertyChangedFor(nameof(IsTemplifiedLocationEnabled))]
    private bool isTemplifiedEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTemplifiedMainEventEnabled))]
    private bool useTemplifiedMainEvent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTemplifiedLocationEnabled))]
    private bool useTemplifiedLocation;

    [ObservableProperty]
    private MainEvents? selectedMainEvent;

    [ObservableProperty]
    private TemplifiedPrintLocation? selectedTemplifiedPrintLocation;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChildContentVisible))]
    private object? mainEventListContent;

    /// <summary>
    /// Starts as an observable collection, so selection changes are hooked even before the view
    /// supplies its own list.
    /// </summary>
    private IList _selectedAppMainEvents = new ObservableCollection<object>();

    public AutoPrintViewModel(
        GFApiClient gfApiClient,
        TemplifiedApiClient templifiedApiClient,
        IAutoPrintOrderProcessor orderProcessor,
        ITemplifiedAutoPrintOrderProcessor templifiedOrderProcessor,
        AutoPrintSettingsViewModel autoPrintSettingsViewModel,
        ISettingsService settingsService,
        IMessenger messenger,
        IMessageBoxService messageBoxService,
        IServiceProvider serviceProvider,
        ILogger<AutoPrintViewModel> logger)
    {
        _gfApiClient = gfApiClient;
        _templifiedApiClient = templifiedApiClient;
        _orderProcessor = orderProcessor;
        _templifiedOrderProcessor = templifiedOrderProcessor;
        _autoPrintSettingsViewModel = autoPrintSettingsViewModel;
        _settingsService = settingsService;
        _messenger = messenger;
        _messageBoxService = messageBoxService;
        _serviceProvider = serviceProvider;
        _logger = logger;

        _autoPrintSettingsViewModel.CloseRequested += OnSettingsCloseRequested;
        _autoPrintSettingsViewModel.RulesChanged += OnRulesChanged;
        HookSelectedMainEvents(_selectedAppMainEvents);
    }

    public bool IsTemplifiedMainEventEnabled => IsTemplifiedEnabled && UseTemplifiedMainEvent;

    public bool IsTemplifiedLocationEnabled => IsTemplifiedEnabled && UseTemplifiedLocation;

    public bool IsChildContentVisible => MainEventListContent is not null;

    public ObservableCollection<MainEvents> AutoPrintMainEvents { get; } = new();

    public ObservableCollection<TemplifiedPrintLocation> TemplifiedPrintLocations { get; } = new();

    public ObservableCollection<AutoPrintOrderStatusRow> AutoPrintOrderStatusRows { get; } = new();

    /// <summary>The main events whose GF orders print (the several-pick box).</summary>
    public IList SelectedAppMainEvents
    {
        get => _selectedAppMainEvents;
        set
        {
            // A null from the binding becomes a new empty list, so the getter never returns null.
            var list = value ?? new ObservableCollection<object>();
            // The same instance returns early, which avoids hooking CollectionChanged twice.
            if (ReferenceEquals(list, _selectedAppMainEvents)) return;
            UnhookSelectedMainEvents(_selectedAppMainEvents);
            _selectedAppMainEvents = list;
            HookSelectedMainEvents(list);
            OnPropertyChanged();
            SaveState();
        }
    }

    // ---------------------------------------------------------------- start-up and reset

    /// <summary>Loads the rules, main events and locations once (again when forced) and restores the saved sources.</summary>
    public async Task InitializeAsync(bool force)
    {
        // The flag is set before the awaits, so a second call made while loading returns early
        // instead of loading again.
        if (_isInitialized && !force) return;
        _isInitialized = true;
        _autoPrintSettingsViewModel.Initialize();
        await LoadMainEventsAsync();
        await LoadTemplifiedLocationsAsync();
        // Sources are restored only after both lists have loaded, because selections are matched
        // by id against their items.
        RestoreSources(ReadState());
    }

    /// <summary>
    /// At start-up: when auto print was on as the program closed, asks whether to resume it and
    /// turns it back on with the saved sources; otherwise forgets the pending resume.
    /// </summary>
    public async Task CheckAndPromptResumeAutoPrintAsync()
    {
        // There is nothing to ask when no resume is pending or auto print is already on.
        if (!_settingsService.AutoPrintResumePending || IsAutoPrintEnabled) return;
        var state = ReadState();
        if (state is null)
        {
            // An empty or unreadable saved state cannot be resumed, so the pending flag is
            // cleared.
            _settingsService.AutoPrintResumePending = false;
            return;
        }

        var resume = await _messageBoxService.ShowConfirm("Auto Print",
            "Auto print was running when the program closed. Resume it now?", "Resume", "Not now");
        if (!resume)
        {
            _settingsService.AutoPrintResumePending = false;
            return;
        }

        // Forces a reload so the saved sources are restored against fresh lists before the run
        // starts.
        await InitializeAsync(true);
        // The change handler starts the run and keeps AutoPrintResumePending true.
        IsAutoPrintEnabled = true;
    }

    /// <summary>At log-out: stops auto print and forgets the lists, the queue and the settings overlay.</summary>
    public async Task ResetAsync()
    {
        _settingsService.AutoPrintResumePending = false;
        // Restoring mode keeps the change handler from saving state while auto print is switched
        // off here.
        _isRestoringState = true;
        try
        {
            IsAutoPrintEnabled = false;
        }
        finally
        {
            _isRestoringState = false;
        }

        // StopAsync returns at once when the change handler has already begun stopping the run.
        await StopAsync();
        _isInitialized = false;
        _autoPrintSettingsViewModel.ResetInitialization();
        MainEventListContent = null;
        AutoPrintMainEvents.Clear();
        TemplifiedPrintLocations.Clear();
        AutoPrintOrderStatusRows.Clear();
        _knownOrders.Clear();
        // Once cleared, processed keys come back only through a later restore of the saved state.
        _processedKeys.Clear();
    }

    // ---------------------------------------------------------------- commands

    [RelayCommand]
    private void OpenAutoPrintSettings()
    {
        _autoPrintSettingsViewModel.Initialize();
        MainEventListContent = _autoPrintSettingsViewModel;
    }

    [RelayCommand]
    private Task RefreshMainEvents() => LoadMainEventsAsync();

    [RelayCommand]
    private Task RefreshTemplifiedLocations() => LoadTemplifiedLocationsAsync();

    [RelayCommand]
    private void CancelOrder(AutoPrintOrderStatusRow? row)
    {
        if (row is null) return;
        // A row with no active entry, because it has already finished, just loses its cancel
        // button.
        if (_activeOrders.TryGetValue(row.OrderKey, out var cts))
        {
            // The worker sees this through the order's token. Whatever the processor then returns
            // or throws sets the row's final status.
            cts.Cancel();
        }

        row.CanCancelOrder = false;
    }

    [RelayCommand]
    private void RedoOrder(AutoPrintOrderStatusRow? row)
    {
        if (row is null || !row.CanReplayOrder) return;
        if (!_knownOrders.ContainsKey(row.OrderKey))
        {
            row.StatusToolTip = "The order is no longer known; it cannot be printed again.";
            return;
        }

        // The key is freed before the queue check. If auto print is off, the poller can therefore
        // take the order again on a later run.
        _processedKeys.TryRemove(row.OrderKey, out _);
        if (_queue is null)
        {
            row.StatusToolTip = "Turn auto print on to print this order again.";
            return;
        }

        // Enqueue ignores a key that is still active, so a second Redo does nothing while the
        // first is queued.
        Enqueue(row.OrderKey);
    }

    // ---------------------------------------------------------------- switches

    partial void OnIsAutoPrintEnabledChanged(bool value)
    {
        // Only user changes record whether to resume at the next start. Programmatic changes leave
        // the flag alone.
        if (!_isRestoringState) _settingsService.AutoPrintResumePending = value;
        SaveState();
        // Start returns at once if already running. The stop in the else branch is not awaited, so
        // the handler returns while the run drains.
        if (value) Start();
        else _ = StopAsync();
    }

    partial void OnIsAutoPrintRunningChanged(bool value) =>
        _messenger.Send(new AutoPrintServiceStatusMessage(value));

    partial void OnIsOrdersSourceEnabledChanged(bool value) => SaveState();
    partial void OnIsTemplifiedEnabledChanged(bool value) => SaveState();
    partial void OnUseTemplifiedMainEventChanged(bool value) => SaveState();
    partial void OnUseTemplifiedLocationChanged(bool value) => SaveState();
    partial void OnSelectedMainEventChanged(MainEvents? value) => SaveState();
    partial void OnSelectedTemplifiedPrintLocationChanged(TemplifiedPrintLocation? value) => SaveState();

    partial void OnIncludeShipOrdersChanged(bool value)
    {
        // Kept per main event, as on the Get Orders page.
        if (!_isRestoringState)
        {
            // Values set while restoring are not written back to the per-main-event settings.
            foreach (var mainEvent in SelectedGfMainEvents())
                _settingsService.SetOrdersIncludeShippedOrdersForMainEvent(mainEvent.MainEventID!, value);
        }

        SaveState();
    }

    private void OnSettingsCloseRequested() => MainEventListContent = null;

    private void OnRulesChanged(AutoPrintRulesChangeScope scope)
    {
        // Package rules are read afresh for each order; hot folders need new watchers.
        if (scope.HasFlag(AutoPrintRulesChangeScope.HotFolderRules) && IsAutoPrintRunning)
        {
            // StartHotFolderWatchers stops the old watchers first, so this replaces them.
            StartHotFolderWatchers();
        }
    }

    // ---------------------------------------------------------------- the run

    private void Start()
    {
        // A second Start while running does nothing.
        if (_runCts is not null) return;
        _autoPrintSettingsViewModel.Initialize();
        _runCts = new CancellationTokenSource();
        // SingleReader matches the single WorkLoopAsync, so orders are printed one at a time in
        // queue order.
        _queue = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        var token = _runCts.Token;
        // Locals are captured so the loops keep their own queue and token after StopAsync clears
        // the fields.
        var queue = _queue;
        _runTask = Task.WhenAll(Task.Run(() => PollLoopAsync(token)), Task.Run(() => WorkLoopAsync(queue, token)));
        StartHotFolderWatchers();
        IsAutoPrintRunning = true;
        _logger.LogInformation("Auto print started.");
    }

    private async Task StopAsync()
    {
        // The fields are cleared before the first await, so a second StopAsync returns at once and
        // a new Start can begin a fresh run.
        var cts = _runCts;
        if (cts is null) return;
        _runCts = null;
        // Once the writer is completed, TryWrite fails, so no key is added to this queue any more.
        _queue?.Writer.TryComplete();
        _queue = null;
        cts.Cancel();
        foreach (var active in _activeOrders.Values) active.Cancel();
        StopHotFolderWatchers();
        try
        {
            // Waits for the order being printed to return before the rows are updated.
            if (_runTask is not null) await _runTask;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Auto print stopped with an error.");
        }
        finally
        {
            cts.Dispose();
            _runTask = null;
        }

        // Queued orders that never started show as cancelled.
        await OnUiAsync(() =>
        {
            foreach (var row in AutoPrintOrderStatusRows.Where(r => r.Status == "Queued"))
            {
                row.Status = AutoPrintOrderStatusRow.CancelledStatus;
                row.CanCancelOrder = false;
            }
        });
        // A Start made during the awaits above sets _runCts again, and the running flag then stays
        // true.
        if (_runCts is null) IsAutoPrintRunning = false;
        _logger.LogInformation("Auto print stopped.");
    }

    private async Task PollLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // A failed fetch is logged and the next poll still runs. Only cancellation ends the
            // loop.
            try
            {
                await PollOnceAsync(token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Auto print: fetching new orders failed.");
            }

            try
            {
                await Task.Delay(PollInterval, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>Fetches the orders of the chosen sources and queues the ones not handled yet.</summary>
    private async Task PollOnceAsync(CancellationToken token)
    {
        // The snapshot is taken on the UI thread because these properties and the selection list
        // belong to it.
        var (ordersOn, includeShip, mainEvents, templifiedOn, templifiedMainEvent, location) = await OnUiAsync(() => (
            IsOrdersSourceEnabled, IncludeShipOrders, SelectedGfMainEvents().ToList(),
            IsTemplifiedEnabled, IsTemplifiedMainEventEnabled ? SelectedMainEvent : null,
            IsTemplifiedLocationEnabled ? SelectedTemplifiedPrintLocation : null));

        if (ordersOn)
        {
            foreach (var mainEvent in mainEvents)
            {
                token.ThrowIfCancellationRequested();
                // This call takes no token, so a stop takes effect only after it returns.
                var orders = await _gfApiClient.GetUnfulfilledOrders(mainEvent.MainEventID!);
                // Ship orders are dropped unless included. Oldest transactions go first, which
                // sets the queue order.
                foreach (var order in orders.Where(o => includeShip || !o.IsShip).OrderBy(o => o.TransactionDate))
                {
                    // The main event only fills gaps, so values that came with the order are kept.
                    order.MainEventID ??= mainEvent.MainEventID;
                    order.MainEventName ??= mainEvent.MainEventName;
                    // For example, main event "M1" with invoice "1001" gives "gf:M1:1001". Without
                    // an invoice number the order id takes its place.
                    var key = $"gf:{order.MainEventID}:{order.InvoiceNumber ?? order.OrderId.ToString()}";
                    await OfferAsync(key, order, $"#{order.InvoiceNumber} {order.FirstName} {order.LastName}".Trim());
                }
            }
        }

        // Templified needs a main event or a location. With neither, nothing is fetched.
        if (templifiedOn && (templifiedMainEvent is not null || location is not null))
        {
            var orders = await _templifiedApiClient.GetPrintOrdersAsync(templifiedMainEvent?.MainEventID, location?.RoutingCode, token);
            // PrintId forms the key, so orders without one cannot be tracked and are skipped.
            foreach (var order in orders.Where(o => !string.IsNullOrWhiteSpace(o.PrintId)))
            {
                var label = string.IsNullOrWhiteSpace(order.OrderNumber) ? order.PrintId : "#" + order.OrderNumber;
                await OfferAsync($"tpl:{order.PrintId}", order, $"{label} {order.CustomerName}".Trim());
            }
        }
    }

    private async Task OfferAsync(string key, object order, string label)
    {
        // The copy is refreshed even for handled orders, so Redo prints the latest data.
        _knownOrders[key] = order;
        // Keys compare without regard to case, so "GF:" and "gf:" count as the same order.
        if (_processedKeys.ContainsKey(key) || _activeOrders.ContainsKey(key)) return;
        await OnUiAsync(() =>
        {
            var row = FindRow(key);
            if (row is null)
            {
                row = new AutoPrintOrderStatusRow { OrderKey = key };
                // New rows go to the top, so the newest order is listed first.
                AutoPrintOrderStatusRows.Insert(0, row);
            }

            row.Order = label;
        });
        Enqueue(key);
    }

    private void Enqueue(string key)
    {
        var queue = _queue;
        // With no run, an already cancelled token makes the check below return.
        var runToken = _runCts?.Token ?? new CancellationToken(true);
        if (queue is null || runToken.IsCancellationRequested) return;
        var cts = CancellationTokenSource.CreateLinkedTokenSource(runToken);
        // TryAdd is the duplicate check: a key that is already queued or printing is not queued
        // twice.
        if (!_activeOrders.TryAdd(key, cts))
        {
            cts.Dispose();
            return;
        }

        UpdateRow(key, "Queued", null, canCancel: true);
        // A write fails once StopAsync has completed the writer. The key is then released.
        if (!queue.Writer.TryWrite(key))
        {
            _activeOrders.TryRemove(key, out _);
            cts.Dispose();
        }
    }

    private async Task WorkLoopAsync(Channel<string> queue, CancellationToken token)
    {
        try
        {
            await foreach (var key in queue.Reader.ReadAllAsync(token))
            {
                // The active entry holds the token this order is cancelled with. Keys without one
                // are skipped.
                if (!_activeOrders.TryGetValue(key, out var cts)) continue;
                try
                {
                    await ProcessOrderAsync(key, cts.Token);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Auto print: order {OrderKey} failed.", key);
                    UpdateRow(key, "Failed", ex.Message, canCancel: false);
                }
                finally
                {
                    // Removing the entry lets the same order be queued again, for example by Redo.
                    _activeOrders.TryRemove(key, out _);
                    cts.Dispose();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task ProcessOrderAsync(string key, CancellationToken token)
    {
        // An order cancelled while still queued is marked processed without reaching the
        // processor.
        if (token.IsCancellationRequested)
        {
            Finish(key, AutoPrintOrderStatusRow.CancelledStatus, null, markProcessed: true);
            return;
        }

        Task Progress(AutoPrintOrderProgress progress)
        {
            UpdateRow(key, progress.Status, progress.Detail, canCancel: true);
            return Task.CompletedTask;
        }

        // Rules are read at processing time, so rule edits apply to orders still waiting in the
        // queue.
        var rules = await OnUiAsync(() => AutoPrintRuleSnapshot.FromCards(_autoPrintSettingsViewModel.PackageRules));
        // The stored copy decides which processor runs. The key prefix plays no part.
        switch (_knownOrders.GetValueOrDefault(key))
        {
            case Order order:
            {
                var result = await _orderProcessor.ProcessAsync(new AutoPrintOrderProcessRequest
                {
                    OrderToProcess = order, OrderKey = key, Rules = rules, ReportProgressAsync = Progress
                }, token);
                Finish(key, result.Status, result.FailureReason, result.ShouldMarkProcessed);
                break;
            }
            case TemplifiedPrintOrder order:
            {
                var result = await _templifiedOrderProcessor.ProcessAsync(new TemplifiedAutoPrintOrderProcessRequest
                {
                    OrderToProcess = order, OrderKey = key, Rules = rules, ReportProgressAsync = Progress
                }, token);
                Finish(key, result.Status, result.FailureReason, result.ShouldMarkProcessed);
                // Finish runs first, so the row shows the result even when the acknowledgement
                // fails.
                await AcknowledgeAsync(order, result);
                break;
            }
            default:
                // Marked processed, so the poller does not queue this key again.
                Finish(key, "Failed", "The order is no longer known.", markProcessed: true);
                break;
        }
    }

    /// <summary>Success after a print; failure after a print that failed for good. Skipped and cancelled orders stay open for other stations and for Redo.</summary>
    private async Task AcknowledgeAsync(TemplifiedPrintOrder order, TemplifiedAutoPrintOrderProcessResult result)
    {
        // For example, a "Failed" result marked processed is acknowledged as Failed, while one not
        // marked processed sends nothing and can be retried.
        TemplifiedAckStatus? status = result.ShouldAckSuccess ? TemplifiedAckStatus.Success
            : result.ShouldMarkProcessed && result.Status == "Failed" ? TemplifiedAckStatus.Failed
            : null;
        if (status is null) return;
        try
        {
            await _templifiedApiClient.AcknowledgePrintOrderAsync(order.PrintId, status.Value, result.FailureReason);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Auto print: acknowledging Templified order {PrintId} failed.", order.PrintId);
        }
    }

    private void Finish(string key, string status, string? reason, bool markProcessed)
    {
        if (markProcessed)
        {
            // The value is unused. The dictionary serves as a concurrent set.
            _processedKeys[key] = 0;
            // Saved on the UI thread because SaveState reads the selections there.
            OnUi(SaveState);
        }

        UpdateRow(key, status, reason, canCancel: false);
    }

    private void UpdateRow(string key, string status, string? toolTip, bool canCancel)
    {
        // Row changes go through OnUi because the worker and the watchers call this off the UI
        // thread.
        OnUi(() =>
        {
            var row = FindRow(key);
            if (row is null)
            {
                // A missing row, for example after ResetAsync cleared the list, is recreated with
                // the key as its label.
                row = new AutoPrintOrderStatusRow { OrderKey = key, Order = key };
                AutoPrintOrderStatusRows.Insert(0, row);
            }

            row.Status = status;
            row.StatusToolTip = toolTip;
            row.CanCancelOrder = canCancel;
            row.LastUpdatedAt = DateTimeOffset.Now;
            row.Time = row.LastUpdatedAt.ToString("HH:mm:ss");
        });
    }

    private AutoPrintOrderStatusRow? FindRow(string key) =>
        AutoPrintOrderStatusRows.FirstOrDefault(r => string.Equals(r.OrderKey, key, StringComparison.OrdinalIgnoreCase));

    // ---------------------------------------------------------------- hot folders

    private void StartHotFolderWatchers()
    {
        StopHotFolderWatchers();
        foreach (var rule in _autoPrintSettingsViewModel.HotFolderRules)
        {
            // Rules without an existing folder or an enabled package get no watcher until the next
            // start or rule change.
            if (string.IsNullOrWhiteSpace(rule.HotFolderPath) || !Directory.Exists(rule.HotFolderPath)
                || rule.SelectedPrintToPackage is not { IsEnabled: true } package)
                continue;
            try
            {
                var watcher = _serviceProvider.GetRequiredService<HotFolderWatcherService>();
                watcher.FileProcessed += OnHotFolderFileProcessed;
                watcher.Start(rule.HotFolderPath, package);
                _hotFolderWatchers.Add(watcher);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Auto print: cannot watch hot folder {Folder}.", rule.HotFolderPath);
            }
        }
    }

    private void StopHotFolderWatchers()
    {
        foreach (var watcher in _hotFolderWatchers)
        {
            watcher.FileProcessed -= OnHotFolderFileProcessed;
            watcher.Dispose();
        }

        _hotFolderWatchers.Clear();
    }

    private void OnHotFolderFileProcessed(object? sender, HotFolderAutoPrintFileProcessResult result)
    {
        // Keyed by full path, so files of the same name in two folders get separate rows.
        var key = "hot:" + result.FilePath;
        OnUi(() =>
        {
            if (FindRow(key) is null)
                AutoPrintOrderStatusRows.Insert(0, new AutoPrintOrderStatusRow { OrderKey = key, Order = Path.GetFileName(result.FilePath) });
        });
        UpdateRow(key, result.Status, result.FailureReason, canCancel: false);
    }

    // ---------------------------------------------------------------- lists

    private async Task LoadMainEventsAsync()
    {
        try
        {
            var mainEvents = await _gfApiClient.GetMainEvents();
            await OnUiAsync(() =>
            {
                // Selections are kept by id because the reload brings new objects.
                var selectedIds = SelectedGfMainEvents().Select(m => m.MainEventID).ToHashSet();
                var templifiedId = SelectedMainEvent?.MainEventID;
                AutoPrintMainEvents.Clear();
                foreach (var mainEvent in mainEvents) AutoPrintMainEvents.Add(mainEvent);
                // The refreshed objects replace the old ones in both selections.
                _isRestoringState = true;
                try
                {
                    ReplaceSelection(AutoPrintMainEvents.Where(m => selectedIds.Contains(m.MainEventID)));
                    SelectedMainEvent = AutoPrintMainEvents.FirstOrDefault(m => m.MainEventID == templifiedId);
                }
                finally
                {
                    _isRestoringState = false;
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Auto print: loading the main events failed.");
        }
    }

    private async Task LoadTemplifiedLocationsAsync()
    {
        try
        {
            var locations = await _templifiedApiClient.GetPrintLocationsAsync();
            await OnUiAsync(() =>
            {
                var routingCode = SelectedTemplifiedPrintLocation?.RoutingCode;
                TemplifiedPrintLocations.Clear();
                foreach (var location in locations) TemplifiedPrintLocations.Add(location);
                _isRestoringState = true;
                try
                {
                    SelectedTemplifiedPrintLocation = TemplifiedPrintLocations.FirstOrDefault(l => l.RoutingCode == routingCode);
                }
                finally
                {
                    _isRestoringState = false;
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Auto print: loading the Templified print locations failed.");
        }
    }

    private IEnumerable<MainEvents> SelectedGfMainEvents() =>
        SelectedAppMainEvents.OfType<MainEvents>().Where(m => !string.IsNullOrWhiteSpace(m.MainEventID));

    private void ReplaceSelection(IEnumerable<MainEvents> items)
    {
        var list = items.ToList();
        SelectedAppMainEvents.Clear();
        foreach (var item in list) SelectedAppMainEvents.Add(item);
    }

    private void HookSelectedMainEvents(IList list)
    {
        if (list is INotifyCollectionChanged changed) changed.CollectionChanged += OnSelectedMainEventsChanged;
    }

    private void UnhookSelectedMainEvents(IList list)
    {
        if (list is INotifyCollectionChanged changed) changed.CollectionChanged -= OnSelectedMainEventsChanged;
    }

    private void OnSelectedMainEventsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_isRestoringState) return;
        // A newly picked main event brings its saved ship-orders choice.
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems?.OfType<MainEvents>().FirstOrDefault() is { MainEventID: { } id })
        {
            // Restoring mode keeps the ship-orders handler from writing this value back to every
            // selected main event.
            _isRestoringState = true;
            try
            {
                // When several are added at once, only the first added main event's choice
                // applies.
                IncludeShipOrders = _settingsService.GetOrdersIncludeShippedOrdersForMainEvent(id);
            }
            finally
            {
                _isRestoringState = false;
            }
        }

        SaveState();
    }

    // ---------------------------------------------------------------- saved state

    /// <summary>What AutoPrintResumeStateJson holds: the sources and the orders already handled.</summary>
    internal sealed class ResumeState
    {
        public bool IsOrdersSourceEnabled { get; set; } = true;
        public bool IncludeShipOrders { get; set; }
        public List<string> MainEventIds { get; set; } = new();
        public bool IsTemplifiedEnabled { get; set; }
        public bool UseTemplifiedMainEvent { get; set; }
        public string? TemplifiedMainEventId { get; set; }
        public bool UseTemplifiedLocation { get; set; }
        public string? RoutingCode { get; set; }
        public string? LocationName { get; set; }
        public List<string> ProcessedKeys { get; set; } = new();
    }

    private ResumeState? ReadState()
    {
        var json = _settingsService.AutoPrintResumeStateJson;
        // Empty or unreadable JSON yields null, which callers treat as no saved state.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<ResumeState>(json, JsonOptions);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Auto print: the saved resume state is unreadable.");
            return null;
        }
    }

    private void SaveState()
    {
        if (_isRestoringState) return;
        try
        {
            // Keys are copied once so that the count and the range below agree while the worker
            // keeps adding keys.
            var keys = _processedKeys.Keys.ToList();
            var state = new ResumeState
            {
                IsOrdersSourceEnabled = IsOrdersSourceEnabled,
                IncludeShipOrders = IncludeShipOrders,
                MainEventIds = SelectedGfMainEvents().Select(m => m.MainEventID!).ToList(),
                IsTemplifiedEnabled = IsTemplifiedEnabled,
                UseTemplifiedMainEvent = UseTemplifiedMainEvent,
                TemplifiedMainEventId = SelectedMainEvent?.MainEventID,
                UseTemplifiedLocation = UseTemplifiedLocation,
                RoutingCode = SelectedTemplifiedPrintLocation?.RoutingCode,
                LocationName = SelectedTemplifiedPrintLocation?.Name,
                ProcessedKeys = keys.Count > MaxRememberedKeys ? keys.GetRange(keys.Count - MaxRememberedKeys, MaxRememberedKeys) : keys
            };
            // Written with default options. ReadState reads without regard to property-name
            // casing.
            _settingsService.AutoPrintResumeStateJson = JsonSerializer.Serialize(state);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Auto print: saving the resume state failed.");
        }
    }

    private void RestoreSources(ResumeState? state)
    {
        if (state is null) return;
        _isRestoringState = true;
        try
        {
            IsOrdersSourceEnabled = state.IsOrdersSourceEnabled;
            IncludeShipOrders = state.IncludeShipOrders;
            // Ids missing from the loaded list drop out of the selection, and then out of the
            // saved state at the next save.
            ReplaceSelection(AutoPrintMainEvents.Where(m => state.MainEventIds.Contains(m.MainEventID ?? string.Empty)));
            IsTemplifiedEnabled = state.IsTemplifiedEnabled;
            UseTemplifiedMainEvent = state.UseTemplifiedMainEvent;
            SelectedMainEvent = AutoPrintMainEvents.FirstOrDefault(m => m.MainEventID == state.TemplifiedMainEventId);
            UseTemplifiedLocation = state.UseTemplifiedLocation;
            SelectedTemplifiedPrintLocation = TemplifiedPrintLocations.FirstOrDefault(l => l.RoutingCode == state.RoutingCode);
            if (SelectedTemplifiedPrintLocation is null && !string.IsNullOrWhiteSpace(state.RoutingCode))
            {
                // The location list could not be loaded: keep the saved one.
                var saved = new TemplifiedPrintLocation { RoutingCode = state.RoutingCode, Name = state.LocationName ?? state.RoutingCode };
                TemplifiedPrintLocations.Add(saved);
                SelectedTemplifiedPrintLocation = saved;
            }

            // Saved keys are added to the set and none are removed, so orders handled in this
            // session stay handled.
            foreach (var key in state.ProcessedKeys) _processedKeys[key] = 0;
        }
        finally
        {
            _isRestoringState = false;
        }
    }

    /// <summary>
    /// Cancels the run without waiting for the loops to end.
    /// </summary>
    public void Dispose()
    {
        _autoPrintSettingsViewModel.CloseRequested -= OnSettingsCloseRequested;
        _autoPrintSettingsViewModel.RulesChanged -= OnRulesChanged;
        _runCts?.Cancel();
        StopHotFolderWatchers();
    }
}
