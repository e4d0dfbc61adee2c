/*
 * Keeps the tether station's player view-model in step with web check-in traffic and photo
 * previews. The constructor stores services, loads settings and subscribes to upload-queue,
 * messenger and SignalR events. Incoming player updates are filtered by station id and dispatched
 * by message type. Player lookups and edits run on the UI thread, and row numbers go into an
 * ordered next-player queue guarded by `_nextPlayersQueueLock`; after each change, the queue
 * positions are copied onto the player items. Photo previews are dropped when a newer request
 * supersedes them, and expired signed URLs are refreshed and saved back to the player.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Clients;
using DalveTro.Enums;
using DalveTro.Helpers;
using DalveTro.ImageProcessing;
using DalveTro.Interfaces;
using DalveTro.Messages;
using DalveTro.Models;
using DalveTro.Services;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;

namespace DalveTro.ViewModels;

public partial class TetherViewModel : ViewModelBase
{
	[ObservableProperty] private ObservableCollection<MainEvents> mainEventsCollection = new();
	[ObservableProperty] private ObservableCollection<PhotoLook> photoLooksCollection = new();
	[ObservableProperty] private ObservableCollection<PickItem> googleSheetsCollection = new();

	/// <summary>
	/// Built once per instance from every value of the enum, in declaration order.
	/// </summary>
	public ObservableCollection<DataSourceMode> DataSourceModes { get; }
		= [.. Enum.GetValues<DataSourceMode>()];

	private bool isOnlineMode = true;
	[ObservableProperty] private ObservableCollection<string> ageGroupCollection = [];
	[ObservableProperty] private ObservableCollection<string> teamCollection = [];
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(TemplifiedConnectionToolTip))]
	private string templifiedOrganizationName = string.Empty;
	/// <summary>
	/// Starts as an empty array rather than null, so readers can enumerate it before any snapshot
	/// is applied.
	/// </summary>
	private IReadOnlyList<PausedTetherJobInfo> _pausedTetherJobs = Array.Empty<PausedTetherJobInfo>();
	private IReadOnlyList<PendingTetherIntegrationInfo> _pendingIntegrationFailures = Array.Empty<PendingTetherIntegrationInfo>();

	/// <summary>
	/// Setting the generated property also raises change notifications for IsWebPeerConnected and
	/// CurrentPairStatus.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsWebPeerConnected))]
	[NotifyPropertyChangedFor(nameof(CurrentPairStatus))]
	private string pairedWebClientName = string.Empty;
	/// <summary>
	/// A single-slot semaphore: only one holder at a time.
	/// </summary>
	private readonly SemaphoreSlim _selectionLock = new(1, 1);
	/// <summary>
	/// Every read or write of `_nextPlayersQueue` in this class is done while holding this lock,
	/// because SignalR callbacks and UI code both reach the queue.
	/// </summary>
	private readonly object _nextPlayersQueueLock = new();
	private readonly OrderedWebPlayerRowQueue _nextPlayersQueue = new();
	/// <summary>
	/// Guards the row-number history stack below separately from the next-player queue.
	/// </summary>
	private readonly object _previousPlayersHistoryLock = new();
	private readonly Stack<int> _previousPlayersHistory = new();

	#region View-model Init & Load

	public TetherViewModel(
		GoogleSheetsClient googleSheetsClient,
		CsvFileClient csvFileClient,
		IPlayerPersistanceService playerPersistanceService,
		ILogger<TetherViewModel> logger,
		ISettingsService settingsService,
		IMessageBoxService messageBoxService,
		IMessenger messenger,
		FileWatcherService fileWatcherService,
		SkiaSharpConverter skiaSharpConverter,
		ZapierClient zapierClient,
		TemplifiedApiClient templifiedApiClient,
		GFApiClient gfApiClient,
		TetherPhotoUploadJobProcessor uploadJobProcessor,
		DownloadClient downloadClient,
		TetherActivityLogService tetherLogger,
		ZaldeviaSignalRClient zaldeviaSignalRClient,
		QrCodeService qrCodeService,
		EventSelectionViewModel eventSelectionViewModel,
		S3Helper s3Helper,
		INotificationService notificationService)
	{
		_logger = logger;
		_messageBoxService = messageBoxService;
		_googleSheetsClient = googleSheetsClient;
		_csvFileClient = csvFileClient;
		_playerPersistanceService = playerPersistanceService;
		_settingsService = settingsService;
		_fileWatcherService = fileWatcherService;
		_skiaSharpConverter = skiaSharpConverter;
		_zapierClient = zapierClient;
		_templifiedApiClient = templifiedApiClient;
		_gfApiClient = gfApiClient;
		_uploadJobProcessor = uploadJobProcessor;
		_notificationService = notificationService;
		_downloadClient = downloadClient;
		_messenger = messenger;
		_eventSelectionViewModel = eventSelectionViewModel;
		_s3Helper = s3Helper;
		_qrCodeService = qrCodeService;
		tetherTempFolder = Path.Combine(Global.BaseAppDataDir, "TetherTemp");
		// Settings are loaded before PropertyChanged is subscribed, so any property changes made
		// while loading settings do not reach TeetherViewModel_PropertyChanged.
		InitilizeSettings();

		_settingsMap = CreateSettingsMaps();
		PropertyChanged += TeetherViewModel_PropertyChanged;
		_retryPipeline = CreateRetryPipeline();

		// The handlers are attached before the snapshot is taken, so a queue change that lands
		// just after the snapshot still arrives as an event instead of being lost.
		_uploadJobProcessor.QueueStateChanged += UploadJobProcessor_QueueStateChanged;
		_uploadJobProcessor.JobCompleted += UploadJobProcessor_JobCompleted;
		ApplyQueueSnapshot(_uploadJobProcessor.GetQueueStateSnapshot());
		_tetherLogger = tetherLogger;
		// The recipient argument of the lambda is ignored; the handlers are called on this
		// instance directly.
		_messenger.Register<TetherViewModel, GoogleAuthBrowserStatusMessage>(this, (_, m) => OnGoogleAuthStatusMessageReceived(m));
		_messenger.Register<TetherViewModel, GoogleAuthStateChangedMessage>(this, (_, m) => OnGoogleAuthStateChangedMessagerReceived(m));
		_zaldeviaSignalRClient = zaldeviaSignalRClient;
		_zaldeviaSignalRClient.OnPlayerUpdate += ZaldeviaSignalRClient_OnPlayerUpdate;
		_zaldeviaSignalRClient.OnPlayerDataRequested += ZaldeviaSignalRClient_OnPlayerDataRequested;
		_zaldeviaSignalRClient.OnWebPeersChanged += ZaldeviaSignalRClient_OnWebPeersChanged;
	}

	/// <summary>
	/// Failures here are logged and never rethrown to the view.
	/// </summary>
	public async Task LoadedAsync()
	{
		try
		{
			// The QR bitmap is generated only while none exists, so repeated loads reuse it.
			if (StationIdQrCode == null)
				await GenerateQrCode();
			IsGoogleSignedIn = _googleSheetsClient.CredentialFileExists();
			Directory.CreateDirectory(tetherTempFolder);
			// The connection check is skipped once the per-run flag says it has already been done.
			if (IsTemplifiedEnabled && !_hasCheckedTemplifiedConfigThisRun)
				await CheckTemplifiedConnectionAsync(false);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error in Loaded");
		}
	}

	/// <summary>
	/// Throws ArgumentException if StationId or StationDisplayName is null or whitespace; unlike
	/// UnpairStation, failures from StartAsync also reach the caller.
	/// </summary>
	public async Task PairStation()
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(StationId);
		ArgumentException.ThrowIfNullOrWhiteSpace(StationDisplayName);
		PairedWebClientName = string.Empty;
		await _zaldeviaSignalRClient.StartAsync(StationId, StationDisplayName);
		IsAutoAdvanceEnabled = true;
	}

	public async Task UnpairStation()
	{
		try
		{
			// If StopAsync throws, the paired flags below stay unchanged because they are only
			// cleared after it returns.
			await _zaldeviaSignalRClient.StopAsync();
			IsStationPaired = false;
			PairedWebClientName = string.Empty;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error unpairing station");
		}
	}

	private async Task GenerateQrCode()
	{
		var url = $"https://station-checkin.example?queueid={StationId}";
		// The bitmap is built on a thread-pool thread; only the swap happens on the UI thread,
		// where the old bitmap is disposed before being replaced.
		var qr = await Task.Run(() => _qrCodeService.GenerateQrBitmap(url));
		OnUi(() =>
		{
			StationIdQrCode?.Dispose();
			StationIdQrCode = qr;
		});
	}

	private async Task ZaldeviaSignalRClient_OnPlayerUpdate(QueueMessage msg, PlayerUpdateRequest playerReq)
	{
		// Logged before filtering, so messages addressed to other stations still appear in the
		// log.
		_logger.LogInformation("PlayerUpdate received. QueueId={QueueId} MessageId={MessageId} {@Player}", msg.QueueId, msg.MessageId, playerReq);
		// Queue ids are compared after trimming and ignoring case, so " ABC " matches "abc"; a
		// null request or a different station is dropped.
		if (playerReq == null || !string.Equals(msg.QueueId?.Trim(), StationId?.Trim(), StringComparison.OrdinalIgnoreCase))
			return;

		await HandlePlayerUpdateAsync(playerReq);
	}

	/// <summary>
	/// Dispatches on the trimmed, case-insensitive MessageType, with null treated as empty.
	/// "update" always applies and saves but never queues. "existing" always queues but saves only
	/// when Updated is true. "new" goes to the add path, and anything else is only logged.
	/// </summary>
	private async Task HandlePlayerUpdateAsync(PlayerUpdateRequest playerReq)
	{
		try
		{
			var messageType = (playerReq.MessageType ?? string.Empty).Trim();
			if (string.Equals(messageType, "update", StringComparison.OrdinalIgnoreCase))
			{
				await HandleUpdateOrExistingAsync(
					playerReq: playerReq,
					shouldUpdateAndSave: true,
					shouldQueue: false);
				return;
			}

			if (string.Equals(messageType, "existing", StringComparison.OrdinalIgnoreCase))
			{
				await HandleUpdateOrExistingAsync(
					playerReq: playerReq,
					shouldUpdateAndSave: playerReq.Updated,
					shouldQueue: true);
				return;
			}

			if (string.Equals(messageType, "new", StringComparison.OrdinalIgnoreCase))
			{
				await HandleNewPlayerUpdateAsync(playerReq);
				return;
			}

			_logger.LogDebug("Ignoring PlayerUpdate with unsupported MessageType={MessageType}", messageType);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error handling PlayerUpdate for row {RowNumber}", playerReq.RowNumber);
		}
	}

	/// <summary>
	/// A missing or non-positive RowNumber stops processing early. The lookup and field changes run
	/// together on the UI thread; saving and enqueuing happen afterwards, off that callback.
	/// </summary>
	private async Task HandleUpdateOrExistingAsync(
		PlayerUpdateRequest playerReq,
		bool shouldUpdateAndSave,
		bool shouldQueue)
	{
		var rowNumber = playerReq.RowNumber ?? 0;
		if (rowNumber <= 0)
		{
			_logger.LogWarning(
				"Skipping player request because RowNumber is missing. MessageType={MessageType} barcode={Barcode}",
				playerReq.MessageType,
				playerReq.Barcode);
			return;
		}

		var player = await OnUiAsync(() =>
		{
			var existingPlayer = FindPlayerByRowNumber(rowNumber);
			if (existingPlayer is null)
				return null;

			if (shouldUpdateAndSave)
				ApplyPlayerUpdates(existingPlayer, playerReq);

			return existingPlayer;
		});

		if (player is null)
		{
			_logger.LogWarning("Player request skipped because row {RowNumber} was not found.", rowNumber);
			return;
		}

		if (shouldUpdateAndSave)
			await SavePlayerFromSignalRAsync(player);

		if (shouldQueue)
			TryEnqueueNextPlayer(player);
	}

	private void ApplyPlayerUpdates(PlayerItem existingPlayer, PlayerUpdateRequest playerReq)
	{
		// Null incoming fields become empty strings, so an update can blank out a stored value.
		existingPlayer.FirstName = playerReq.FirstName?.Trim() ?? string.Empty;
		existingPlayer.LastName = playerReq.LastName?.Trim() ?? string.Empty;
		existingPlayer.JerseyNumber = playerReq.JerseyNumber?.Trim() ?? string.Empty;
		existingPlayer.ParentPhone = playerReq.ParentPhone?.Trim() ?? string.Empty;

		// When the changed player is the one open in the edit form, the form fields are refreshed
		// so they show the new values; ParentPhone has no edit field here.
		if (EditRowNumber > 0 && EditRowNumber == existingPlayer.RowNumber)
		{
			EditFirstName = existingPlayer.FirstName;
			EditLastName = existingPlayer.LastName;
			EditJerseyNumber = existingPlayer.JerseyNumber;
		}
	}

	/// <summary>
	/// When the payload carries a RowNumber that matches an existing player, that player is only
	/// queued and none of its fields are changed. Otherwise a new player is built and added on the
	/// UI thread, and a null result counts as failure.
	/// </summary>
	private async Task HandleNewPlayerUpdateAsync(PlayerUpdateRequest playerUpdateRequest)
	{
		var rowNumber = playerUpdateRequest.RowNumber ?? 0;
		// The check is for a row number that is present, not positive, so a RowNumber of 0 still
		// triggers a lookup for row 0.
		if (playerUpdateRequest.RowNumber is not null)
		{
			var existingPlayer = await OnUiAsync(() => FindPlayerByRowNumber(rowNumber));
			if (existingPlayer is not null)
			{
				TryEnqueueNextPlayer(existingPlayer);
				return;
			}
		}

		var newPlayer = CreatePlayerFromUpdateRequest(playerUpdateRequest);
		var added = await OnUiAsync(() => AddNewPlayer(newPlayer));

		if (added is null)
		{
			_logger.LogWarning(
				"Failed to add new player from SignalR update. barcode={Barcode}",
				playerUpdateRequest.Barcode);
			return;
		}

		// The saved player keeps its own row number; a mismatch with the payload is only logged,
		// and the queued row is the saved one.
		if (rowNumber > 0 && added.RowNumber != rowNumber)
		{
			_logger.LogDebug(
				"New player row mismatch from SignalR payload. incomingRow={IncomingRow} savedRow={SavedRow}",
				rowNumber,
				added.RowNumber);
		}

		TryEnqueueNextPlayer(added);
	}

	/// <summary>
	/// Copies the rows under the lock so callers can iterate without holding it.
	/// </summary>
	private List<int> GetNextQueueRowNumbersSnapshot()
	{
		lock (_nextPlayersQueueLock)
			return _nextPlayersQueue.Items.ToList();
	}

	/// <summary>
	/// Positions are 1-based in queue order: with the queue [12, 7], row 12 gets 1, row 7 gets 2
	/// and every other player gets 0.
	/// </summary>
	private void RefreshNextQueuePositions()
	{
		var queuedRows = GetNextQueueRowNumbersSnapshot();
		var positionByRow = new Dictionary<int, int>(queuedRows.Count);
		for (var i = 0; i < queuedRows.Count; i++)
			positionByRow[queuedRows[i]] = i + 1;

		OnUi(() =>
		{
			if (playersListUnfiltered is null || playersListUnfiltered.Count == 0)
				return;

			foreach (var player in playersListUnfiltered)
			{
				var nextPosition = positionByRow.TryGetValue(player.RowNumber, out var position)
					? position
					: 0;
				// Only differing values are assigned, so unchanged players are left untouched.
				if (player.NextQueuePosition != nextPosition)
					player.NextQueuePosition = nextPosition;
			}
		});
		NotifyQueuedPlayerUiStateChanged();
	}

	/// <summary>
	/// True when the queue holds a positive row other than the selected player's. With row 7
	/// selected, [7] gives false and [7, 12] gives true; with nothing selected, the current row
	/// counts as 0.
	/// </summary>
	public bool HasQueuedPlayerBeyondCurrent
	{
		get
		{
			lock (_nextPlayersQueueLock)
			{
				var currentRow = SelectedPlayer?.RowNumber ?? 0;
				return _nextPlayersQueue.Items.Any(row => row > 0 && row != currentRow);
			}
		}
	}

	private void NotifyQueuedPlayerUiStateChanged()
	{
		// Raised on the UI thread so the bound property and the command's can-execute state are
		// re-read there.
		OnUi(() =>
		{
			OnPropertyChanged(nameof(HasQueuedPlayerBeyondCurrent));
			SelectNextQueuedPlayerCommand.NotifyCanExecuteChanged();
		});
	}

	/// <summary>
	/// A preview request is current only when four things hold: its id is still the latest (read
	/// with Volatile), the stored key matches, the same player instance is still selected, and the
	/// trimmed current look name equals the key's look name in a case-sensitive comparison.
	/// </summary>
	private bool IsPreviewRequestCurrent((int rowNumber, string lookName) key, long reqId, PlayerItem player)
	{
		if (reqId != Volatile.Read(ref _previewReqId))
			return false;
		if (_currentPreviewKey != key)
			return false;
		if (!ReferenceEquals(SelectedPlayer, player))
			return false;
		return string.Equals((CurrentPhotoLookName ?? string.Empty).Trim(), key.lookName, StringComparison.Ordinal);
	}

	private async Task HandleEventCheckOnSelectedPlayerChanged(PlayerItem player, CancellationToken cancellationToken)
	{
		try
		{
			// Cancellation is checked only before the status check starts.
			if (cancellationToken.IsCancellationRequested || player is null)
				return;

			try
			{
				await CheckEventStatus(player);
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Event status check failed for player {@player}", player);
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error handling selected player change: {@player}", player);
		}
	}

	/// <summary>
	/// Staleness is checked both before and after the download, so a slow earlier request cannot
	/// overwrite the preview of a player or look selected later. Early returns before the try block
	/// leave IsLoadingPhoto untouched; once inside the try block, the finally clause always resets
	/// it.
	/// </summary>
	private async Task DisplayPhotographedPlayerPreview(
		PlayerItem playerItem,
		string lookName,
		(int rowNumber, string lookName) previewRowKey,
		long reqId,
		CancellationToken cancellationToken = default)
	{
		if (playerItem is null || string.IsNullOrWhiteSpace(lookName))
			return;

		try
		{
			if (IsPreviewRequestStale())
				return;
			var photoUrl = playerItem.GetLookPhotoUrl(lookName);
			if (string.IsNullOrWhiteSpace(photoUrl))
				return;
			IsLoadingPhoto = true;
			byte[] bytes=await TryDownloadPhotographedLookBytesAsync(playerItem, lookName, photoUrl, cancellationToken);

			if (IsPreviewRequestStale())
				return;

			if (bytes is null || bytes.Length == 0)
				return;

			var preview = await Task.Run(() => _skiaSharpConverter.CreatePreview(bytes), cancellationToken);
			if (preview is null)
				return;
			await OnUiAsync(() =>
			{
				PreviewImageSource?.Dispose();
				PreviewImageSource = preview;
				// An already-shot look: Accept sends it again, Retake clears it for a new shot.
				// New captures wait (and warn) until one of the two is chosen.
				IsExistingPhotographedInPreview = true;
				IsPhotoAcceptButtonEnabled = true;
				// Pausing new-file notifications is what holds new captures back until Accept or
				// Retake is chosen.
				_fileWatcherService.PauseNewFileNotification();
			});
		}
		catch (OperationCanceledException)
		{
			_logger.LogDebug("Preview cancelled for photographed player: {@playerItem}", playerItem);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error displaying preview for photographed player: {@playerItem}", playerItem);
		}
		finally
		{
			IsLoadingPhoto = false;
		}

		bool IsPreviewRequestStale()
		{
			return !IsPreviewRequestCurrent(previewRowKey, reqId, playerItem);
		}
	}

	/// <summary>
	/// A value that is not an http or https URL is treated as an object key in the hi-res bucket.
	/// An expired signed URL whose bucket and key can be parsed is replaced by a new seven-day URL,
	/// but only when the new URL is non-empty and different. Returns null on cancellation; a null
	/// or empty download is returned as is, without saving anything.
	/// </summary>
	private async Task<byte[]> TryDownloadPhotographedLookBytesAsync(PlayerItem playerItem, string lookName, string photoUrl,
		CancellationToken cancellationToken)
	{
		if (cancellationToken.IsCancellationRequested)
			return null;

		if (!IsHttpUrl(photoUrl))
			return await _s3Helper.DownloadBytesAsync(Global.HiResAwsBucket, photoUrl, cancellationToken);

		var currentUrl = photoUrl;
		var urlWasRefreshed = false;
		if (_s3Helper.IsS3SignedUrlExpired(currentUrl) &&
		    _s3Helper.TryParseS3BucketAndKeyFromSignedUrl(currentUrl, out var bucket, out var key))
		{
			var refreshedUrl = await _s3Helper.GeneratePreSignedURL(bucket, key, TimeSpan.FromDays(7));
			if (cancellationToken.IsCancellationRequested)
				return null;

			if (!string.IsNullOrWhiteSpace(refreshedUrl) &&
			    !string.Equals(refreshedUrl, currentUrl, StringComparison.Ordinal))
			{
				currentUrl = refreshedUrl;
				urlWasRefreshed = true;
			}
		}

		var bytes = await _downloadClient.DownloadBytesFromSignedUrlAsync(
			currentUrl,
			TimeSpan.FromSeconds(10),
			cancellationToken);
		if (cancellationToken.IsCancellationRequested)
			return null;
		if (bytes is null || bytes.Length == 0)
			return bytes;

		// The refreshed URL is stored on the player and saved, except in MainEvent mode, so later
		// previews can skip another refresh.
		if (urlWasRefreshed && SelectedDataSourceMode != DataSourceMode.MainEvent)
		{
			playerItem.UpsertLookPhoto(lookName, currentUrl);
			await SavePlayerUrlUpdates(playerItem, lookName, currentUrl);
		}

		return bytes;
	}

	private static bool IsHttpUrl(string value)
	{
		// Relative paths and schemes other than http and https return false.
		return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
		       (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
	}

	private async Task CheckEventStatus(PlayerItem? playerItem)
	{
		if (playerItem is null)
			return;

		try
		{
			var hasMainEventCode = !string.IsNullOrWhiteSpace(playerItem.MainEventCode);
			var hasEventCode = !string.IsNullOrWhiteSpace(playerItem.EventCode);

			// With one or both codes blank, the error text names exactly which code is missing,
			// and the check stops after the dialog.
			if (!hasMainEventCode || !hasEventCode)
			{
				var validationMessage = !hasMainEventCode && !hasEventCode
					? "Both main event code and event code for the player are blank."
					: !hasMainEventCode
						? "Main event code for the player is blank."
						: "Event code for the player is blank.";

				await _messageBoxService.ShowError("Error",
					validationMessage + Environment.NewLine +
					"Please update player data spreadsheet before taking photograph.");
				return;
			}

			// The main event is looked up only while none is cached, so later players reuse the
			// first one found even if their MainEventCode differs.
			if (CurrentSheetMainEvent is null)
			{
				try
				{
					CurrentSheetMainEvent = await _gfApiClient.GetMainEvent(playerItem.MainEventCode!.Trim());
				}
				catch
				{
					// a failed lookup is reported as a missing main event below
				}
			}
			if (CurrentSheetMainEvent is not null)
			{
				// In offline mode a known main event is enough; the per-event check is skipped.
				if (!IsOnlineMode)
					return;

				try
				{
					await _gfApiClient.GetEvent(
						CurrentSheetMainEvent.MainEventID,
						playerItem.EventCode!.Trim());
				}
				catch (Exception validationEx)
				{
					var warningMessage =
						$"Error checking event with event code {playerItem!.EventCode} and main event code {playerItem.MainEventCode}.";
					// The not-found wording is chosen by looking for "404" anywhere in the
					// exception message; every other failure keeps the generic text.
					if (validationEx.Message.Contains("404"))
						warningMessage =
							$"Event  {playerItem.EventCode} set for player is not found for Main event {playerItem.MainEventCode}";

					await _messageBoxService.ShowError("Warning", warningMessage + "." + Environment.NewLine +
					                                              "It will not be able to update event after taking photo");
				}
			}
			else
			{
				await _messageBoxService.ShowError("Warning",
					$"Main event code {playerItem.MainEventCode} set for player is not found in Main events." + Environment.NewLine +
					"It will not be able to update event after taking photo");
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error checking event status for player {@playerItem}", playerItem);
		}
	}

	/// <summary>
	/// Returns false for a null player, a non-positive row number or a row that is already queued,
	/// where Add returns false.
	/// </summary>
	private bool TryEnqueueNextPlayer(PlayerItem player)
	{
		if (player == null)
		{
			_logger.LogDebug("TryEnqueueNextPlayer: skipped (player is null)");
			return false;
		}
		if (player.RowNumber <= 0)
		{
			_logger.LogDebug("TryEnqueueNextPlayer: skipped (invalid RowNumber={RowNumber}) barcode={Barcode}",
				player.RowNumber,
				player.Barcode);
			return false;
		}

		lock (_nextPlayersQueueLock)
		{
			_logger.LogDebug("TryEnqueueNextPlayer: attempt row={RowNumber} barcode={Barcode} queueCount={QueueCount}",
				player.RowNumber,
				player.Barcode,
				_nextPlayersQueue.Count);
			if (!_nextPlayersQueue.Add(player.RowNumber))
			{
				_logger.LogDebug("TryEnqueueNextPlayer: skipped (already queued) row={RowNumber} barcode={Barcode} queueCount={QueueCount}",
					player.RowNumber,
					player.Barcode,
					_nextPlayersQueue.Count);
				return false;
			}

			_logger.LogDebug("TryEnqueueNextPlayer: enqueued row={RowNumber} barcode={Barcode} newQueueCount={QueueCount}",
				player.RowNumber,
				player.Barcode,
				_nextPlayersQueue.Count);
		}
		// Positions are refreshed after the lock is released, because the refresh takes the same
		// lock again to copy the rows.
		RefreshNextQueuePositions();
		// The selection attempt is not awaited, so this method returns true before any selection
		// happens.
		_ = TrySelectQueuedPlayerIfNoSelectionAsync(player.RowNumber);
		return true;
	}

	private bool TryGetNextQueuedPlayerRowNumber(out int rowNumber)
	{
		lock (_nextPlayersQueueLock)
		{
			return _nextPlayersQueue.TryGetNext(out rowNumber);
		}
	}

	private bool RemoveQueuedPlayerRow(int rowNumber)
	{
		// Non-positive rows are rejected without taking the lock, and positions are refreshed only
		// when a row was actually removed.
		if (rowNumber <= 0)
			return false;

		lock (_nextPlayersQueueLock)
		{
			if (!_nextPlayersQueue.Remove(rowNumber))
				return false;
		}

		RefreshNextQueuePositions();
		return true;
	}

	#endregion
}
