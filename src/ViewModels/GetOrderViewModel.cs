/*
 * Copies the high-resolution photos of orders into a graphics workspace folder, in one of three
 * ways: for every unfulfilled order of the selected main event, for one order entered by invoice
 * number, or for one extra photo chosen by event and photo number. Each command first checks the
 * two folder settings, then resolves the main event and fetches order data through the API client.
 * It then copies each image from the local photo storage folder when it is found there, and
 * otherwise downloads it from the high-res S3 bucket. Destinations follow
 * <workspace>/<MainEventCode>_MainEvent/<invoice>[pr], with one subfolder per package when an
 * order has more than one. The commands share IsBusy and the progress properties, and their
 * finally blocks reset them. OnAppearing must be called for the commands' availability to follow
 * the event selection, and OnDisAppearing detaches that link.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Clients;
using DalveTro.Helpers;
using DalveTro.Interfaces;
using DalveTro.Models;
using Image = DalveTro.Models.Image;

namespace DalveTro.ViewModels
{
    public partial class GetOrderViewModel : ViewModelBase
    {
        private readonly IMessageBoxService _messageBoxService;
        private readonly GFApiClient _gfapiClient;
        private readonly ISettingsService _settingsService;
        private readonly S3Helper _s3Helper;
        private readonly IMessenger _messenger;
        private bool _isInitialized;

        /// <summary>
        /// Read by EventChildViewModel_PropertyChanged: while false, a change of the selected event
        /// does not re-evaluate the commands' CanExecute.
        /// </summary>
        [ObservableProperty]
        private bool isPageVisible;
        [ObservableProperty]
        private bool isBusy;
        /// <summary>
        /// Set to false when a GetOrder run starts and to true by ResetGetOrderUI once it ends,
        /// whatever the outcome.
        /// </summary>
        [ObservableProperty]
        private bool isGetOrderResetState;
        [ObservableProperty]
        private bool isGetPhotoResetState;

        /// <summary>
        /// Fraction from 0 to 1 of the images copied in the current package. For example, image 3
        /// of 4 gives 0.75. CopyImages sets it back to 0 at its start and end.
        /// </summary>
        [ObservableProperty]
        private double progress;
        /// <summary>
        /// Batch-level line set only by GetAllNewOrders, for example "Processing order 2 of 5.
        /// Order # 12345". ResetProgressData clears it.
        /// </summary>
        [ObservableProperty]
        private string progressTextMain;
        [ObservableProperty]
        private string progressText1;
        [ObservableProperty]
        private string progressText2;

        /// <summary>
        /// Each edit re-runs CanGetOrder, so the button enables only once the text is a valid
        /// invoice number.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(GetOrderCommand))]
        private string invoiceNumberGetOrder;

        /// <summary>
        /// Any of the three Get Photo fields changing re-runs CanGetPhoto, because that check needs
        /// all three to be valid together.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(GetPhotoCommand))]
        private string invoiceNumberGetPhoto;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(GetPhotoCommand))]
        private string eventNumberGetPhoto;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(GetPhotoCommand))]
        private string photoNumberGetPhoto;

        /// <summary>
        /// Supplies the event selection. SelectedEvent reads it, and OnAppearing listens to its
        /// PropertyChanged.
        /// </summary>
        public EventSelectionViewModel EventChildViewModel { get; }

        public GetOrderViewModel(
            ISettingsService settingsService,
            IMessageBoxService messageBoxService,
            EventSelectionViewModel selectionVieModel,
            GFApiClient gFApiClient,
            S3Helper s3Helper,
            IMessenger messenger)
        {
            EventChildViewModel = selectionVieModel;
            _messageBoxService = messageBoxService;
            _settingsService = settingsService;
            _gfapiClient = gFApiClient;
            _s3Helper = s3Helper;
            _messenger = messenger;
        }

        /// <summary>
        /// Removing the handler before adding it keeps a repeated OnAppearing call from attaching
        /// it twice, which would raise each notification twice.
        /// </summary>
        public void OnAppearing()
        {
            EventChildViewModel.PropertyChanged -= EventChildViewModel_PropertyChanged;
            EventChildViewModel.PropertyChanged += EventChildViewModel_PropertyChanged;
        }

        /// <summary>
        /// Detaching here stops selection changes from reaching this view model while its page is
        /// not shown.
        /// </summary>
        public void OnDisAppearing()
        {
            EventChildViewModel.PropertyChanged -= EventChildViewModel_PropertyChanged;
        }        

        /// <summary>
        /// Only SelectedItem changes matter, because all three CanExecute checks depend on the
        /// selected event. GetAllNewOrders needs it directly.
        /// </summary>
        private void EventChildViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(EventSelectionViewModel.SelectedItem))
                return;

            if (!IsPageVisible)
                return;

            OnUi(() => GetAllNewOrdersCommand.NotifyCanExecuteChanged());
            OnUi(() => GetOrderCommand.NotifyCanExecuteChanged());
            OnUi(() => GetPhotoCommand.NotifyCanExecuteChanged());
        }

        /// <summary>
        /// Null when nothing is selected or when the selected item is not a MainEvents, because of
        /// the as cast.
        /// </summary>
        private MainEvents SelectedEvent =>
         EventChildViewModel.SelectedItem as MainEvents;

        private bool CanGetAllNewOrders()
        {
            return SelectedEvent != null;
        }

        /// <summary>
        /// The attribute generates GetAllNewOrdersCommand and a matching cancel command. The
        /// command is enabled only while an event is selected.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanGetAllNewOrders), IncludeCancelCommand = true)]
        private async Task GetAllNewOrders(CancellationToken cancellationToken)
        {
            // Declared outside the try block so the catch can log which order was being processed
            // when the exception was thrown.
            string currentInvoiceNumber = null;

            try
            {
                // The settings are checked before IsBusy is set, so these early returns show an
                // alert without ever entering the busy state. The finally block still resets the
                // progress data.
                if (string.IsNullOrEmpty(_settingsService.PhotoStorageFolder))
                {
                    await _messageBoxService.ShowAlert("Settings Incomplete", "Photo storage folder is not set." +
                     "Please go to setttings to set the folder");
                    return;
                }

                if (string.IsNullOrEmpty(_settingsService.GraphicsWorkspaceFolder))
                {
                    await _messageBoxService.ShowAlert("Settings Incomplete", "Graphics workspace folder is not set." +
                        "Please go to setttings to set the folder");
                    return;
                }

                IsBusy = true;
                // CanExecute already requires an event, but this also covers a selection that is
                // cleared after the command became enabled.
                if (SelectedEvent == null)
                {
                    await _messageBoxService.ShowError("Error", "No Event selected.Please select a Main Event");
                    return;
                }

                var mainEventID = SelectedEvent.MainEventID;

                // Orders are processed one at a time in list order. An empty list skips the loop
                // and only the finally block runs.
                List<Order> orderToGet = await _gfapiClient.GetUnfulfilledOrders(mainEventID);
                int total = orderToGet.Count;
                int current = 0;
                foreach (Order order in orderToGet)
                {
                    currentInvoiceNumber = order.InvoiceNumber;
                    current++;
                    ProgressTextMain = $"Processing order {current} of {total}. Order # {order.InvoiceNumber}";
                    // Passing true suppresses the per-order success box. An HTTP failure inside
                    // this call shows its own error and returns false, so the loop moves on to the
                    // next order instead of stopping.
                    bool copied = await CopyInvoiceImages(order.InvoiceNumber, mainEventID, true);

                    // Status 1 is set only when the copy call for that order reports success, so a
                    // failed or empty copy stays unfulfilled. An
                    // exception from either call ends the loop, so later orders stay unfulfilled
                    // and come back on the next fetch.
                    if (copied)
                        await _gfapiClient.UpdateOrderFulfillmentStatus(mainEventID, order.InvoiceNumber, 1);
                }
            }
            catch (Exception ex)
            {
                // Busy is cleared before the alert is awaited. The finally block clears it again
                // and resets the progress text.
                IsBusy = false;
                Serilog.Log.Error(ex, "There is an error in copying orders." +
                "Error on Order#:" + currentInvoiceNumber + " Error:" + ex.Message);
                await _messageBoxService.ShowAlert("Error", "There is an error in copying order.");
            }
            finally
            {
                IsBusy = false;
                ResetProgressData();
            }
        }

        /// <summary>
        /// Fetches the full order again by invoice number before copying. An HttpRequestException
        /// is handled here and turned into false, while any other exception propagates to the
        /// calling command's catch.
        /// </summary>
        private async Task<bool> CopyInvoiceImages(string orderNumber, string mainEventID, bool copyallinvoices)
        {
            try
            {
                Order order = await _gfapiClient.GetOrder(mainEventID, orderNumber);

                bool copySuccess = false;

                (copySuccess, int count) = await PrepareCopyImages(order, copyallinvoices);
                
                // The success box appears only in single-order mode and only when something was
                // copied. For example, a count of 12 shows "12 photos copied."
                if (!copyallinvoices & copySuccess)
                {
                    string message = $"{count} photos copied.";
                    
                    await _messageBoxService.ShowSuccess("Copy Photo", message);
                }

                return copySuccess;
            }
            catch (HttpRequestException ex)
            {
                Serilog.Log.Error(ex, "Error copying order. " + ex.Message);
                IsBusy = false;
                // The not-found dialog relies on the exception message being exactly "Order not
                // found". Any other HTTP failure gets the generic error.
                if (ex.Message == "Order not found")
                {
                    await _messageBoxService.ShowError("Order Not Found", $"Order {orderNumber} was not found." +
                        $"{Environment.NewLine}Please check your order number and try again");
                }
                else
                {
                    await _messageBoxService.ShowError("Error", $"Order {orderNumber}" +
                    $"{Environment.NewLine}{Environment.NewLine} could not be copied");
                }

                return false;
            }
        }

        /// <summary>
        /// Copies every package's images into that package's folder and sums the per-package
        /// counts. A count of 0 forces the result to false. So an order with no packages, or with
        /// packages that have no images, returns (false, 0), and in batch mode it is not marked
        /// fulfilled.
        /// </summary>
        public async Task<(bool, int)> PrepareCopyImages(Order order, bool CopyAllInv)
        {
            IsBusy = true;
            string baseTarget = _settingsService.GraphicsWorkspaceFolder;
            bool copySuccess = true;
            int count = 0;

            if (order.Packages != null && order.Packages.Count > 0)
            {
                foreach (Package package in order.Packages)
                {
                    // The destination is computed before the image check, but CopyImages creates
                    // the folder only for packages that have images.
                    string destinationTarget = GetWorkspacePackageDestinationPath(baseTarget, order, package);

                    if (package.Images != null && package.Images.Count > 0)
                    {
                        (copySuccess, int packageCount) = await CopyImages(
                            destinationTarget,
                            package,
                            order.InvoiceNumber);
                        count += packageCount;
                    }
                }
            }
            IsBusy = false;
            if (count == 0)
                copySuccess = false;
            return (copySuccess, count);
        }

        /// <summary>
        /// Full target path of a single image: the package folder from
        /// GetWorkspacePackageDestinationPath joined with the image name.
        /// </summary>
        private static string GetWorkspaceImageDestinationPath(
            string baseTarget,
            Order order,
            Package package,
            string imageName)
        {
            return Path.Combine(GetWorkspacePackageDestinationPath(baseTarget, order, package), imageName);
        }

        /// <summary>
        /// With zero or one package, images go straight into the invoice folder. For example, code
        /// AB12, invoice 123456 and PhotoRelease 1 give &lt;base&gt;/AB12_MainEvent/123456pr. With
        /// several packages, each gets its own subfolder, for example "Pkg7 - Player_One", or just
        /// "Pkg7" when the cleaned player name is empty.
        /// </summary>
        private static string GetWorkspacePackageDestinationPath(
            string baseTarget,
            Order order,
            Package package)
        {
            var mainEventFolder = order.MainEventCode + "_MainEvent";
            var invoiceFolder = order.InvoiceNumber + GetPhotoReleaseSuffix(order);

            if ((order.Packages?.Count ?? 0) <= 1)
            {
                return Path.Combine(baseTarget, mainEventFolder, invoiceFolder);
            }

            var packageFolder = $"Pkg{package.PackageID}";
            var packageName = SanitizePackagePlayerName(package.PlayerName);

            if (string.IsNullOrEmpty(packageName))
            {
                return Path.Combine(baseTarget, mainEventFolder, invoiceFolder, packageFolder);
            }

            string packagePlayerFolder = packageFolder + " - " + packageName;
            return Path.Combine(baseTarget, mainEventFolder, invoiceFolder, packagePlayerFolder);
        }

        /// <summary>
        /// Only PhotoRelease equal to 1 adds "pr". Every other value, including 0, adds nothing.
        /// </summary>
        private static string GetPhotoReleaseSuffix(Order order)
        {
            return order.PhotoRelease == 1 ? "pr" : string.Empty;
        }

        /// <summary>
        /// Trims the name, turns spaces into underscores, then removes every character that is not
        /// an ASCII letter, digit or underscore. For example, " Player One! " becomes "Player_One".
        /// A name of only punctuation becomes empty, and the caller then drops the name part.
        /// </summary>
        private static string SanitizePackagePlayerName(string playerName)
        {
            if (string.IsNullOrWhiteSpace(playerName))
                return string.Empty;

            var cleaned = playerName.Trim().Replace(" ", "_");
            return Regex.Replace(cleaned, @"[^a-zA-Z0-9_ ]", "");
        }


        /// <summary>
        /// Copies the filtered images of one package into destinationPath and returns the success
        /// flag and the number of images attempted. Each image is read from the local storage
        /// folder under its HiRes path when that file exists, and otherwise downloaded from the
        /// HiRes bucket.
        /// </summary>
        public async Task<(bool, int)> CopyImages(string destinationPath,
     Package package, string invoiceNumber)
        {
            bool copySuccess = true;

            CreateDirectory(destinationPath);

            string baseSource = _settingsService.PhotoStorageFolder;
            // Images without a name or a path are dropped here, so they are never attempted and
            // never counted. If every image is dropped, the while condition is false at once and
            // the method returns (true, 0).
            List<Image> imageList = package.Images
                .Where(image => !string.IsNullOrEmpty(image.ImageName) && !string.IsNullOrEmpty(image.ImagePath))
                .ToList();
            int total = imageList.Count;
            int currentIndexCopyImages = 0;
            int maxIterations = total * 3; // arbitrary limit to prevent infinite loop
            int whileIterationCount = 0;
            Progress = 0;
            // After one full foreach pass the counter equals the list count, so the loop normally
            // ends after a single pass. A Cancel choice returns from inside the pass.
            while (copySuccess && currentIndexCopyImages != imageList.Count && whileIterationCount < maxIterations)
            {
                whileIterationCount++;
                foreach (Image image in imageList)
                {
                    try
                    {
                        string sourceKey = image.ImagePath;
                        // The bucket key keeps the API path's forward slashes, with only the
                        // Thumbs segment swapped for HiRes.
                        sourceKey = sourceKey.Replace("Thumbs", "HiRes");

                        string sourceRelativePath = image.ImagePath;
                        // The local copy converts the same path to the platform separator before
                        // joining it with the storage folder.
                        sourceRelativePath = sourceRelativePath.Replace('/', Path.DirectorySeparatorChar);
                        string fullSource = Path.Combine(baseSource, sourceRelativePath);
                        string destinationImagePath = Path.Combine(destinationPath, image.ImageName);
                        string fullSourcehiRes = fullSource.Replace("Thumbs", "HiRes");
                        // The counter is incremented before the copy, so an image the user skips
                        // after an error still counts toward the returned number.
                        currentIndexCopyImages++;
                        if (File.Exists(fullSourcehiRes))
                        {
                            ProgressText1 = "Copying from local drive...";
                            ProgressText2 = $"( Image {currentIndexCopyImages} of {imageList.Count} )";
                            Progress = (double)currentIndexCopyImages / total;
                            // Overwrite is enabled, so re-running an order replaces files already
                            // in the workspace.
                            File.Copy(fullSourcehiRes, destinationImagePath, true);
                        }
                        else
                        {
                            ProgressText1 = "Copying from cloud...";
                            ProgressText2 = $"( Image {currentIndexCopyImages} of {imageList.Count} )";
                            Progress = (double)currentIndexCopyImages / total;
                            await _s3Helper.DownloadAsync(destinationImagePath, Global.HiResAwsBucket, sourceKey);
                        }
                    }
                    catch (Exception ex)
                    {
                        // On any copy error the user chooses between Skip, which continues with
                        // the next image, and Cancel, which returns false with the count reached
                        // so far.
                        Serilog.Log.Error(ex, "Error Copying Photo. " + ex.Message);
                        string message = $"Error Copying Photo for Order: {invoiceNumber}" +
                        $"{Environment.NewLine}{Environment.NewLine}Skip Photo Or Cancel Copy?.";
                        bool proceed = await _messageBoxService.ShowConfirm("Error Copying", message, "Skip", "Cancel");
                        ProgressText1 = null;
                        if (!proceed)
                        {
                            copySuccess = false;
                            return (copySuccess, currentIndexCopyImages);
                        }
                    }
                }
            }
            // The progress display is cleared after a full pass so the next package starts from an
            // empty bar.
            ProgressText1 = null;
            ProgressText2 = null;
            Progress = 0;
            return (copySuccess, currentIndexCopyImages);
        }

        /// <summary>
        /// Variant of CopyImages with stricter rules. The first image with an empty DisplayLocation
        /// ends the copy with false. Only images whose name is 30 to 49 characters long are copied
        /// and counted. The local path is built with backslashes.
        /// </summary>
        public async Task<(bool, int)> CopyImages_Old(string destinationPath,
     Package package, string invoiceNumber)
        {
            bool copySuccess = true;

            if (!Directory.Exists(destinationPath))
            {
                Directory.CreateDirectory(destinationPath);
            }

            string baseSource = _settingsService.PhotoStorageFolder;
            List<Image> imageList = package.Images;
            int total = imageList.Count;
            int currentIndexCopyImages = 0;
            while (copySuccess && currentIndexCopyImages != imageList.Count)
            {
                foreach (Image image in imageList)
                {
                    if (!string.IsNullOrEmpty(image.DisplayLocation))
                    {
                        try
                        {
                            if (image.ImageName.Length >= 30 && image.ImageName.Length < 50)
                            {
                                string sourceKey = image.ImagePath;
                                sourceKey = sourceKey.Replace("Thumbs", "HiRes");

                                string sourceRelativePath = image.ImagePath;
                                sourceRelativePath = sourceRelativePath.Replace("/", "\\");
                                string fullSource = Path.Combine(baseSource, sourceRelativePath);
                                string destinationImagePath = Path.Combine(destinationPath, image.ImageName);
                                string fullSourcehiRes = fullSource.Replace("Thumbs", "HiRes");
                                currentIndexCopyImages++;
                                if (File.Exists(fullSourcehiRes))
                                {
                                    ProgressText1 = "Copying from local drive...";
                                    ProgressText2 = $"( Image {currentIndexCopyImages} of {imageList.Count} )";
                                    Progress = (double)currentIndexCopyImages / total;
                                    File.Copy(fullSourcehiRes, destinationImagePath, true);
                                }
                                else
                                {
                                    ProgressText1 = "Copying from cloud...";
                                    ProgressText2 = $"( Image {currentIndexCopyImages} of {imageList.Count} )";
                                    Progress = (double)currentIndexCopyImages / total;
                                    await _s3Helper.DownloadAsync(destinationImagePath, Global.HiResAwsBucket, sourceKey);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Error(ex, "Error Copying Photo. " + ex.Message);
                            string message = $"Error Copying Photo for Order: {invoiceNumber}" +
                            $"{Environment.NewLine}{Environment.NewLine}Skip Photo Or Cancel Copy?.";
                            bool proceed = await _messageBoxService.ShowConfirm("Error Copying", message, "Skip", "Cancel");
                            ProgressText1 = null;
                            if (!proceed)
                            {
                                copySuccess = false;
                                return (copySuccess, currentIndexCopyImages);
                            }
                        }
                    }
                    else
                    {
                        return (false, currentIndexCopyImages);
                    }
                }
            }
            ProgressText1 = null;

            return (copySuccess, currentIndexCopyImages);
        }

        /// <summary>
        /// Requires more than four characters that parse as an int. For example, "12345" passes,
        /// while "1234" and "12a45" fail. Numbers beyond the int range also fail. GetOrder then
        /// relies on the first four characters being present.
        /// </summary>
        private bool CanGetOrder()
        {
            return InvoiceNumberGetOrder?.Length > 4 && int.TryParse(InvoiceNumberGetOrder, out int invoiceNumber);
        }

        [RelayCommand(CanExecute = nameof(CanGetOrder), IncludeCancelCommand = true)]
        private async Task GetOrder(CancellationToken cancellationToken)
        {
            try
            {
                if (string.IsNullOrEmpty(_settingsService.PhotoStorageFolder))
                {
                    await _messageBoxService.ShowError("Settings Incomplete", "Photo storage folder is not set." +
                     "Please go to setttings to set the folder");
                    return;
                }

                if (string.IsNullOrEmpty(_settingsService.GraphicsWorkspaceFolder))
                {
                    await _messageBoxService.ShowError("Settings Incomplete", "Graphics workspace folder is not set." +
                     "Please go to setttings to set the folder");
                    return;
                }

                IsBusy = true;
                IsGetOrderResetState = false;
                // The text is captured here because ResetGetOrderUI clears the bound property in
                // the finally block.
                var orderNumber = InvoiceNumberGetOrder;
                var mainEventID = SelectedEvent?.MainEventID ?? string.Empty;
                var mainEventCode = SelectedEvent?.MainEventCode ?? string.Empty;
                // The first four characters of the invoice number are treated as the main event
                // code. When they differ from the selected event's code, or when no event is
                // selected and the code is empty, the event is looked up by that code. For
                // example, "123456789" looks up event "1234".
                var orderEventCode = orderNumber.Substring(0, 4);
                if (orderEventCode != mainEventCode)
                {
                    mainEventID = (await _gfapiClient.GetMainEvent(orderEventCode)).MainEventID;
                };
                // Passing false makes CopyInvoiceImages show its own success or HTTP error box.
                // Only other exceptions reach the catch below.
                await CopyInvoiceImages(orderNumber, mainEventID, false);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in GetOrder. " + ex.Message);
                IsBusy = false;
                ///exception may also happen when copying photo. alert message
                await _messageBoxService.ShowError("Error", "High res photo missing");
            }
            finally
            {
                IsBusy = false;
                // Clearing the invoice number disables the command until a new number is typed,
                // and it flags the reset state for the view.
                ResetGetOrderUI();
            }
        }

        /// <summary>
        /// Valid input is an invoice number of more than four digits, an event number of three or
        /// four digits, and a photo number of exactly four digits. For example, "12345", "123" and
        /// "0042" pass.
        /// </summary>
        private bool CanGetPhoto()
        {
            return InvoiceNumberGetPhoto?.Length > 4 && int.TryParse(InvoiceNumberGetPhoto, out int invoiceNumber) &&
                 (EventNumberGetPhoto?.Length == 3 || EventNumberGetPhoto?.Length == 4) && int.TryParse(EventNumberGetPhoto, out int EventNumber) &&
                 PhotoNumberGetPhoto?.Length == 4 && int.TryParse(PhotoNumberGetPhoto, out int PhotoNumber);
        }

        [RelayCommand(CanExecute = nameof(CanGetPhoto), IncludeCancelCommand = true)]
        private async Task GetPhoto(CancellationToken cancellationToken)
        {
            try
            {
                if (string.IsNullOrEmpty(_settingsService.PhotoStorageFolder))
                {
                    await _messageBoxService.ShowError("Settings Incomplete", "Photo storage folder is not set." +
                     "Please go to setttings to set the folder");
                    return;
                }

                if (string.IsNullOrEmpty(_settingsService.GraphicsWorkspaceFolder))
                {
                    await _messageBoxService.ShowError("Settings Incomplete", "Graphics workspace folder is not set." +
                     "Please go to setttings to set the folder");
                    return;
                }

                // No busy flag is set yet. CopyAdditionalImage sets it once the order has been
                // fetched.
                IsGetPhotoResetState = false;
                var orderNumber = InvoiceNumberGetPhoto;
                var eventNumber = EventNumberGetPhoto;
                var photoNumber = PhotoNumberGetPhoto;
                var mainEventID = SelectedEvent?.MainEventID ?? string.Empty;
                var mainEventCode = SelectedEvent?.MainEventCode ?? string.Empty;
                // Same event resolution as GetOrder: the first four invoice characters decide
                // which main event the order is fetched from.
                var orderEventCode = orderNumber.Substring(0, 4);
                if (orderEventCode != mainEventCode)
                {
                    mainEventID = (await _gfapiClient.GetMainEvent(orderEventCode)).MainEventID;
                };
                Order order = await _gfapiClient.GetOrder(mainEventID, orderNumber);
                await CopyAdditionalImage(order, eventNumber, photoNumber);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in GetPhoto. " + ex.Message);
                IsBusy = false;
                await _messageBoxService.ShowError("Error", "High res photo missing");
            }
            finally
            {
                IsBusy = false;
                ResetGetPhotoUI();
            }
        }

        /// <summary>
        /// Places one extra photo into the order's invoice folder, never into a package subfolder.
        /// The search pattern "*_&lt;event&gt;_&lt;photo&gt;.jpg" matches any prefix, so event 123
        /// and photo 0042 look for "*_123_0042.jpg". The local HiRes folder is searched when it
        /// exists, and the bucket is searched only when it does not.
        /// </summary>
        private async Task CopyAdditionalImage(Order order, string eventNumber, string photoNumber)
        {
            try
            {
                IsBusy = true;
                var basePath = _settingsService.GraphicsWorkspaceFolder;
                var baseSourcePath = _settingsService.PhotoStorageFolder; ///for getting from local drive
                var tenantID = Global.TenantID;
                string prSuffix = "";
                if (order.PhotoRelease == 1)
                {
                    prSuffix = "pr";
                }
                string mainEventFolder = order.MainEventCode + "_MainEvent";
                string orderConcat = order.InvoiceNumber + prSuffix;
                string destPath = Path.Combine(basePath, mainEventFolder, orderConcat);

                string localStorageBaseFolder = Path.Combine("Events", tenantID);

                string filename = "*_" + eventNumber + "_" + photoNumber + ".jpg";

                // The relative folder Events/<tenant>/<code>/<event>/HiRes serves both as the
                // local subpath and, with forward slashes, as the bucket search prefix.
                string lookForFolder = Path.Combine(localStorageBaseFolder, order.MainEventCode, eventNumber, "HiRes");
                string fullSource = Path.Combine(baseSourcePath, localStorageBaseFolder, order.MainEventCode,
                    eventNumber, "HiRes");
                string sourceImagePath = "";
                string imageFileName = "";
                string imageFullPath = "";

                if (Directory.Exists(fullSource))
                {

                    // The first match is taken. If the folder exists but nothing matches, indexing
                    // the empty result throws, and the catch below reports the photo as missing.
                    sourceImagePath = Path.GetFullPath(Directory.GetFiles(fullSource, filename)[0]);

                    imageFileName = Path.GetFileName(sourceImagePath);
                    imageFullPath = Path.Combine(destPath, imageFileName);

                    if (File.Exists(sourceImagePath))
                    {
                        CreateDirectory(destPath);
                        File.Copy(sourceImagePath, imageFullPath, true);
                    }
                }
                else
                {
                    // not on local drive, get from cloud
                    var searchkey = lookForFolder.Replace('\\', '/');
                    // Only the first key returned is downloaded. The local file is named after the
                    // key's last path segment.
                    IList<string> listobjects = await _s3Helper.SearchS3Bucket(Global.HiResAwsBucket, searchkey, filename);

                    if (listobjects.Count > 0)
                    {
                        CreateDirectory(destPath);
                        var returnKey = listobjects.FirstOrDefault();
                        imageFullPath = Path.Combine(destPath, Path.GetFileName(returnKey));
                        await _s3Helper.DownloadAsync(imageFullPath, Global.HiResAwsBucket, returnKey);
                        IsBusy = false;
                        await _messageBoxService.ShowSuccess("Copy Success", "One Photo Copied.");
                    }
                    else
                    {
                        // The message echoes the requested numbers, for example "Photo
                        // 123_0042.jpg could not be found."
                        var message = $"Photo {eventNumber}_{photoNumber}.jpg could not be found." +
                            $"{Environment.NewLine}Check your numbers and try again";
                        await _messageBoxService.ShowError("No photo Found", message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a missing local match, ends with the same generic
                // dialog. The finally block clears the busy flag.
                Serilog.Log.Error(ex, "Error in CopyAdditionalImage. " + ex.Message);
                ///exception may also happen when copying photo. alert message
                await _messageBoxService.ShowError("Error Copying", "High res photo missing");
            }
            finally
            {
                IsBusy = false;

            }

        }

        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent folders, so a new event and
        /// invoice path is built in one call.
        /// </summary>
        private static void CreateDirectory(string destPath)
        {
            if (!Directory.Exists(destPath))
            {
                Directory.CreateDirectory(destPath);
            }
        }

        /// <summary>
        /// Clears every progress value shown by the view. The command finally blocks call it after
        /// each run.
        /// </summary>
        void ResetProgressData()
        {
            Progress = 0;
            ProgressText1 = null;
            ProgressText2 = null;
            ProgressTextMain = null;
        }

        void ResetGetOrderUI()
        {
            ResetProgressData();
            InvoiceNumberGetOrder = null;
            IsGetOrderResetState = true;
        }

        /// <summary>
        /// Clearing all three fields disables GetPhotoCommand through their change notifications
        /// until new numbers are entered.
        /// </summary>
        void ResetGetPhotoUI()
        {
            ResetProgressData();
            InvoiceNumberGetPhoto = null;
            EventNumberGetPhoto = null;
            PhotoNumberGetPhoto = null;
            IsGetPhotoResetState = true;
        }
    }
}
