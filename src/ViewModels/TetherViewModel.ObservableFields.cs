/*
 * Declares the page's bindable state as private fields. CommunityToolkit.Mvvm's source generator
 * turns each field marked ObservableProperty into a public property that raises PropertyChanged
 * when its value changes. Fields that also carry NotifyPropertyChangedFor raise extra change
 * notifications for the named derived properties, so bindings to those names re-read their values.
 * The fields cover destination paths, webhook and Templified connection state, editable metadata
 * for a DataGrid row, photographer and photo counters, upload and tether-job counts, and station
 * identity.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveTro.Models;
using DalveTro.Services;
using DalveTro.Services.Configuration;
using DalveTro.Services.Notifications;
using Ursa.Controls;

namespace DalveTro.ViewModels
{
    /// <summary>
    /// ViewModel for the Tether Page - manages photo tethering and upload workflow.
    /// </summary>
    public partial class TetherViewModel : ViewModelBase
    {
        #region Observable Properties

        [ObservableProperty]
        private string? sortedDestinationPath;

        [ObservableProperty]
        private string? flattenedDestinationPath;

        [ObservableProperty]
        private string? fileNameExpression;

        [ObservableProperty]
        private string? webhookUrl;

        /// <summary>
        /// Starts true, so the webhook URL is treated as enabled until something sets this false.
        /// </summary>
        [ObservableProperty]
        private bool isWebhookUrlEnabled = true;

        [ObservableProperty]
        private bool isTemplifiedEnabled;

        /// <summary>
        /// Starts as Disconnected. Each change also raises notifications for
        /// IsTemplifiedConnectionReady, IsTemplifiedConnectionError and
        /// TemplifiedConnectionToolTip, so views bound to those three names refresh together.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsTemplifiedConnectionReady))]
        [NotifyPropertyChangedFor(nameof(IsTemplifiedConnectionError))]
        [NotifyPropertyChangedFor(nameof(TemplifiedConnectionToolTip))]
        private TemplifiedConnectionStatus templifiedStatus = TemplifiedConnectionStatus.Disconnected;

        /// <summary>
        /// Also re-notifies TemplifiedConnectionToolTip, so the tooltip binding updates when either
        /// the status or the organization name changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TemplifiedConnectionToolTip))]
        private string? templifiedOrganizationName;

        [ObservableProperty]
        private bool isSlateRequiredAsFirstPhoto;

        /// <summary>
        /// Starts true, unlike most other flags here, which default to false.
        /// </summary>
        [ObservableProperty]
        private bool isUploadToRawEventEnabled = true;

        // Row Index for DataGrid lookup (user-editable)
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSaveEnabled))]
        private int editRowNumber;

        // Editable metadata fields
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSaveEnabled))]
        private string? editLastName;

        /// <summary>
        /// Like the row number and last name, every edit field re-notifies IsSaveEnabled, so any
        /// binding to it is re-evaluated after each change to any of these fields.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSaveEnabled))]
        private string? editFirstName;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSaveEnabled))]
        private string? editAgeGroup;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSaveEnabled))]
        private string? editTeam;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSaveEnabled))]
        private string? editJerseyNumber;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSaveEnabled))]
        private string? editBarcode;

        [ObservableProperty]
        private int photoNumber;

        [ObservableProperty]
        private string? photographerNumber;

        [ObservableProperty]
        private bool isValidPhotographer;

        // Success feedback overlay
        [ObservableProperty]
        private bool isSuccessfullVisible;

        /// <summary>
        /// From the Auto-Advance group.
        /// </summary>
        [ObservableProperty]
        private bool isAutoAdvanceEnabled;

        // Upload queue tracking
        [ObservableProperty]
        private int uploadQueueCount;

        /// <summary>
        /// A change re-notifies both HasPausedTetherJobs and HasTetherJobsNeedingAttention.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasPausedTetherJobs))]
        [NotifyPropertyChangedFor(nameof(HasTetherJobsNeedingAttention))]
        private int pausedTetherJobCount;

        /// <summary>
        /// Re-notifies HasTetherJobsNeedingAttention as well, so that flag is re-read when either
        /// this count or the paused count changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasTetherJobsNeedingAttention))]
        private int pendingIntegrationFailureCount;

        // Station identification
        [ObservableProperty]
        private string? stationId;

        /// <summary>
        /// The generated setter only swaps the Bitmap reference and raises the change notification.
        /// </summary>
        [ObservableProperty]
        private Bitmap? stationIdQrCode;

        [ObservableProperty]
        private string? stationDisplayName;
        #endregion
    }
}
