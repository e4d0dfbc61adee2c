/*
 * Declares a settings contract covering photo staging and storage locations with network share
 * credentials, upload queue switches and concurrency limits, team photo and tether options,
 * on-site printing and auto-print configuration, update-check deferral and station identity.
 * Nearly every member is a get/set property, so the interface sets no rules about ranges or
 * defaults. The only methods are EnsureStationId and a get/set pair for including shipped orders,
 * keyed by main event id.
 */
using DalveTro.Enums;
using DalveTro.Models;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using static System.Net.WebRequestMethods;

namespace DalveTro.Interfaces
{
    public interface ISettingsService
    {
        void EnsureStationId();
        string ProcessPhotoStagingFolder { get; set; }
        string PhotoStorageFolder { get; set; }

        PhotoStorageMode SelectedPhotoStorageMode { get; set; }
        string PhotoStorageServer { get; set; }
        string PhotoStorageShareName { get; set; }
        string PhotoStorageShareFolder { get; set; }
        string PhotoStorageUsername { get; set; }
        string PhotoStoragePassword { get; set; }

        string GraphicsWorkspaceFolder { get; set; }
        bool IsAiTagging { get; set; }
        bool IsColorCorrect { get; set; }

        bool IsEnableEvent { get; set; }
        bool IsQueueLowRes { get; set; }
        bool IsQueueHiRes { get; set; }

        /// <summary>
        /// An explicit public on an interface member changes nothing, since interface members are
        /// public by default.
        /// </summary>
        public int MaxConcurrentHiResUploadJobs { get; set; }
        public int MaxConcurrentLowResUploadJobs { get; set; }

        int MaxConcurrentHiResUploadPhotos { get; set; }
        int MaxConcurrentLowResUploadPhotos { get; set; }

        bool PrependEventNumberTeamPhotos { get; set; }
        bool CropToSubjectTeamPhotos { get; set; }
        string SelectedPhotoSizeTeamPhotos { get; set; }
        string SelectedProcessPriorityTeamPhotos { get; set; }
        bool IngestQrcodePhotos { get; set; }
        bool DetectEventcodeInPhotos { get; set; }

        /// <summary>
        /// Being a non-nullable DateTime, a "no deferral" state must still be some DateTime value
        /// rather than null.
        /// </summary>
        public DateTime SkipUpdateCheckUntil { get; set; }

        bool WebHookIsLowRes { get; set; }
        bool WebHookIsHiRes { get; set; }
        string WebHookUrl { get; set; }
        string TetherSelectedGoogleFolderId { get; set; }

        DataSourceMode TetherDataSourceMode { get; set; }
        string TetherHotFolderPath { get; set; }
        string TetherSortedDestinationPath { get; set; }
        string TetherFlattenedDestinationPath { get; set; }
        string TetherFileNameExpression { get; set; }
        string TetherWebHookUrl { get; set; }
        bool TetherIsWebHookUrlEnabled { get; set; }
        bool TetherIsTemplifiedEnabled { get; set; }
        bool TetherIsUploadToRawEventEnabled { get; set; }
        bool TetherIsAutoAdvanceEnabled { get; set; }
        /// <summary>
        /// A mutable List with a setter, so callers can replace the whole list or change its
        /// contents in place.
        /// </summary>
        List<PhotoLook> PhotoLookList { get; set; }
        public bool TetherIsSlateRequiredAsFirstPhoto { get; set; }

        public string OnSitePrintingRootFolder { get; set; }
        /// <summary>
        /// The six package slots are fixed, separate properties, each holding its settings as a
        /// JSON string, so adding a slot means adding a member.
        /// </summary>
        public string OnSitePrintingFirstPackageSettingsJson { get; set; }
        public string OnSitePrintingSecondPackageSettingsJson { get; set; }
        public string OnSitePrintingThirdPackageSettingsJson { get; set; }
        public string OnSitePrintingFourthPackageSettingsJson { get; set; }
        public string OnSitePrintingFifthPackageSettingsJson { get; set; }
        public string OnSitePrintingSixthPackageSettingsJson { get; set; }
        /// <summary>
        /// These rule sets are held as serialized JSON text and the interface does no parsing, so
        /// writer and reader must agree on the string's shape.
        /// </summary>
        public string GetOrdersAutoPrintRulesJson { get; set; }
        public string GetOrdersHotFolderRulesJson { get; set; }
        public string AutoPrintPackageRulesJson { get; set; }
        public string AutoPrintHotFolderRulesJson { get; set; }
        bool AutoPrintResumePending { get; set; }
        string AutoPrintResumeStateJson { get; set; }
        /// <summary>
        /// Keyed by main event id, so unlike the flat properties this choice can differ per event,
        /// which is why it is a method pair rather than a property.
        /// </summary>
        bool GetOrdersIncludeShippedOrdersForMainEvent(
            string mainEventId);

        void SetOrdersIncludeShippedOrdersForMainEvent(
            string mainEventId,
            bool includeShippedOrders);
        /// <summary>
        /// A pending flag, then the main event and print location details, each stored as a
        /// separate string.
        /// </summary>
        bool GetOrdersAutoPrintResumePending { get; set; }
        string GetOrdersAutoPrintResumeMainEventId { get; set; }
        string GetOrdersAutoPrintResumeMainEventCode { get; set; }
        string GetOrdersAutoPrintResumeMainEventName { get; set; }
        string GetOrdersAutoPrintResumeTemplifiedSource { get; set; }
        string GetOrdersAutoPrintResumePrintLocationRoutingCode { get; set; }
        string GetOrdersAutoPrintResumePrintLocationName { get; set; }
        string StationId { get; set; }
        string StationDisplayName { get; set; }


    }
}
