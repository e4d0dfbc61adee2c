/*
 * Exposes application settings as properties that go straight to the Preferences key-value store.
 * Each property uses its own name as the key and has its own default for when nothing is stored.
 * Only the photo storage mode is cached, so every other get is a fresh read and every set is
 * written at once. Enums are stored by name, and the look list and the per-event shipped-orders
 * map are stored as JSON strings. Printing rules and resume state are kept as raw JSON text that
 * this class never parses. A little logic sits on top: generating a random station id, and reading
 * and writing the per-main-event shipped-orders map.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DalveTro.Enums;
using DalveTro.Interfaces;
using DalveTro.Models;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace DalveTro.Services
{
    public class SettingsService : ISettingsService
    {
        /// <summary>
        /// Default for PhotoLookList when nothing is stored: a single look with Id 1 named Photo,
        /// with Sorted and Upload on and Flat off.
        /// </summary>
        public const string DefaultPhotoLookJson =
            "[{\"Id\":1,\"PhotoLookName\":\"Photo\",\"Sorted\":true,\"Upload\":true,\"Flat\":false}]";
        /// <summary>
        /// Result of GetOrdersIncludeShippedOrdersForMainEvent for a blank id or for an event with
        /// no stored entry.
        /// </summary>
        private const bool DefaultGetOrdersIncludeShippedOrders = true;
        /// <summary>
        /// One preference key under which the whole per-event map is stored as a single JSON
        /// object.
        /// </summary>
        private const string GetOrdersIncludeShippedOrdersByMainEventKey = "GetOrdersIncludeShippedOrdersByMainEventKey";
        /// <summary>
        /// Cache for SelectedPhotoStorageMode. It is null until the first read or write; after
        /// that, this instance no longer reads the store for the mode.
        /// </summary>
        private PhotoStorageMode? _selectedPhotoStorageMode;

        /// <summary>
        /// Produces ids such as GF- followed by six characters. The characters are drawn with the
        /// cryptographic RandomNumberGenerator from a 32-symbol set that leaves out I, O, 0 and 1.
        /// The result is always nine characters long, with 32^6 (1,073,741,824) possible suffixes.
        /// </summary>
        private static string GenerateStationId()
        {
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var suffix = System.Security.Cryptography.RandomNumberGenerator.GetString(alphabet, 6);
            return $"GF-{suffix}";
        }

        /// <summary>
        /// Calling this repeatedly is harmless: a stored id is kept, and only an empty or
        /// whitespace StationId is replaced. The new id is persisted through the StationId setter.
        /// </summary>
        public void EnsureStationId()
        {
            if (string.IsNullOrWhiteSpace(StationId))
            {
                StationId = GenerateStationId();
            }
        }

        /// <summary>
        /// The getter yields string.Empty when the key has never been written.
        /// </summary>
        public string ProcessPhotoStagingFolder
        {
            get => Preferences.Get<string>("ProcessPhotoStagingFolder", string.Empty);
            set => Preferences.Set("ProcessPhotoStagingFolder", value);
        }

        public string PhotoStorageFolder
        {
            get => Preferences.Get<string>("PhotoStorageFolder", string.Empty);
            set => Preferences.Set("PhotoStorageFolder", value);
        }

        public PhotoStorageMode SelectedPhotoStorageMode
        {
            get
            {
                // Once cached, reads skip the store, so a value written to the same key by other
                // code is not seen by this instance.
                if (_selectedPhotoStorageMode.HasValue)
                {
                    return _selectedPhotoStorageMode.Value;
                }

                // The mode is stored by name and parsed ignoring case; for example, a stored
                // "localfolder" reads as LocalFolder. Unrecognized text falls back to LocalFolder.
                // Enum.TryParse also accepts a numeric string and returns it even when it matches
                // no named member.
                var rawValue = Preferences.Get<string>("SelectedPhotoStorageMode", PhotoStorageMode.LocalFolder.ToString());
                _selectedPhotoStorageMode = Enum.TryParse<PhotoStorageMode>(rawValue, ignoreCase: true, out var parsedMode)
                    ? parsedMode
                    : PhotoStorageMode.LocalFolder;
                return _selectedPhotoStorageMode.Value;
            }
            set
            {
                // The cache is updated together with the store, so later reads return the new
                // value without parsing it again.
                _selectedPhotoStorageMode = value;
                Preferences.Set("SelectedPhotoStorageMode", value.ToString());
            }
        }

        public string PhotoStorageServer
        {
            get => Preferences.Get<string>("PhotoStorageServer", string.Empty);
            set => Preferences.Set("PhotoStorageServer", value);
        }

        public string PhotoStorageShareName
        {
            get => Preferences.Get<string>("PhotoStorageShareName", string.Empty);
            set => Preferences.Set("PhotoStorageShareName", value);
        }

        public string PhotoStorageShareFolder
        {
            get => Preferences.Get<string>("PhotoStorageShareFolder", string.Empty);
            set => Preferences.Set("PhotoStorageShareFolder", value);
        }

        public string PhotoStorageUsername
        {
            get => Preferences.Get<string>("PhotoStorageUsername", string.Empty);
            set => Preferences.Set("PhotoStorageUsername", value);
        }

        public string PhotoStoragePassword
        {
            get => Preferences.Get<string>("PhotoStoragePassword", string.Empty);
            set => Preferences.Set("PhotoStoragePassword", value);
        }

        public string GraphicsWorkspaceFolder
        {
            get => Preferences.Get<string>("GraphicsWorkspaceFolder", string.Empty);
            set => Preferences.Set("GraphicsWorkspaceFolder", value);
        }

        public bool IsAiTagging
        {
            get => Preferences.Get<bool>("IsAiTagging", false);
            set => Preferences.Set("IsAiTagging", value);
        }

        public bool IsColorCorrect
        {
            get => Preferences.Get<bool>("IsColorCorrect", false);
            set => Preferences.Set("IsColorCorrect", value);
        }

        /// <summary>
        /// Defaults to true when unset, as do IsQueueLowRes, IngestQrcodePhotos,
        /// DetectEventcodeInPhotos and TetherIsUploadToRawEventEnabled; the other boolean settings
        /// default to false.
        /// </summary>
        public bool IsEnableEvent
        {
            get => Preferences.Get<bool>("IsEnableEvent", true);
            set => Preferences.Set("IsEnableEvent", value);
        }

        public bool IsQueueLowRes
        {
            get => Preferences.Get<bool>("IsQueueLowRes", true);
            set => Preferences.Set("IsQueueLowRes", value);
        }

        public bool IsQueueHiRes
        {
            get => Preferences.Get<bool>("IsQueueHiRes", false);
            set => Preferences.Set("IsQueueHiRes", value);
        }

        /// <summary>
        /// Each of the four concurrency limits defaults to 2. No range is enforced here, so 0 or
        /// negative values are stored and returned as given.
        /// </summary>
        public int MaxConcurrentHiResUploadJobs
        {
            get => Preferences.Get<int>("MaxConcurrentHiResUploadJobs", 2);
            set => Preferences.Set("MaxConcurrentHiResUploadJobs", value);
        }

        public int MaxConcurrentLowResUploadJobs
        {
            get => Preferences.Get<int>("MaxConcurrentLowResUploadJobs", 2);
            set => Preferences.Set("MaxConcurrentLowResUploadJobs", value);
        }

        public int MaxConcurrentHiResUploadPhotos
        {
            get => Preferences.Get<int>("MaxConcurrentHiResUploadPhotos", 2);
            set => Preferences.Set("MaxConcurrentHiResUploadPhotos", value);
        }

        public int MaxConcurrentLowResUploadPhotos
        {
            get => Preferences.Get<int>("MaxConcurrentLowResUploadPhotos", 2);
            set => Preferences.Set("MaxConcurrentLowResUploadPhotos", value);
        }

        public bool PrependEventNumberTeamPhotos
        {
            get => Preferences.Get<bool>("PrependEventNumberTeamPhotos", false);
            set => Preferences.Set("PrependEventNumberTeamPhotos", value);
        }

        public bool CropToSubjectTeamPhotos
        {
            get => Preferences.Get<bool>("CropToSubjectTeamPhotos", false);
            set => Preferences.Set("CropToSubjectTeamPhotos", value);
        }

        /// <summary>
        /// Free-form strings that default to Auto and Local; they are not checked against any fixed
        /// set here.
        /// </summary>
        public string SelectedPhotoSizeTeamPhotos
        {
            get => Preferences.Get<string>("SelectedPhotoSizeTeamPhotos", "Auto");
            set => Preferences.Set("SelectedPhotoSizeTeamPhotos", value);
        }

        public string SelectedProcessPriorityTeamPhotos
        {
            get => Preferences.Get<string>("SelectedProcessPriorityTeamPhotos", "Local");
            set => Preferences.Set("SelectedProcessPriorityTeamPhotos", value);
        }

        public bool IngestQrcodePhotos
        {
            get => Preferences.Get<bool>("IngestQrcodePhotos", true);
            set => Preferences.Set("IngestQrcodePhotos", value);
        }

        public bool DetectEventcodeInPhotos
        {
            get => Preferences.Get<bool>("DetectEventcodeInPhotos", true);
            set => Preferences.Set("DetectEventcodeInPhotos", value);
        }

        /// <summary>
        /// DateTime.MinValue when unset, so an unset value is earlier than any real date.
        /// </summary>
        public DateTime SkipUpdateCheckUntil
        {
            get => Preferences.Get<DateTime>("SkipUpdateCheckUntil", DateTime.MinValue);
            set => Preferences.Set("SkipUpdateCheckUntil", value);
        }

        // Web hook sender settings
        public bool WebHookIsLowRes
        {
            get => Preferences.Get<bool>("WebHookIsLowRes", false);
            set => Preferences.Set("WebHookIsLowRes", value);
        }

        public bool WebHookIsHiRes
        {
            get => Preferences.Get<bool>("WebHookIsHiRes", false);
            set => Preferences.Set("WebHookIsHiRes", value);
        }

        public string WebHookUrl
        {
            get => Preferences.Get<string>("WebHookUrl", "https://hooks.zapier.com/hooks/catch/000000/PLACEHOLDER/");
            set => Preferences.Set("WebHookUrl", value);
        }

        public string TetherSelectedGoogleFolderId
        {
            get => Preferences.Get<string>("TetherSelectedGoogleFolderId", string.Empty);
            set => Preferences.Set("TetherSelectedGoogleFolderId", value);
        }

        public DalveTro.Enums.DataSourceMode TetherDataSourceMode
        {
            get
            {
                // Stored by name but parsed case-sensitively, unlike SelectedPhotoStorageMode. An
                // empty, whitespace or unparseable value reads as LocalCsv, and nothing is cached,
                // so each get parses again.
                var stored = Preferences.Get<string>("TetherDataSourceMode", string.Empty);
                if (!string.IsNullOrWhiteSpace(stored) && Enum.TryParse<DalveTro.Enums.DataSourceMode>(stored, out var parsed))
                    return parsed;
                return DalveTro.Enums.DataSourceMode.LocalCsv;
            }
            // Written as the enum name so that the getter can parse it back.
            set => Preferences.Set("TetherDataSourceMode", value.ToString());
        }

        // Tether Photo settings
        public string TetherHotFolderPath
        {
            get => Preferences.Get<string>("TetherHotFolderPath", string.Empty);
            set => Preferences.Set("TetherHotFolderPath", value);
        }
        public string TetherSortedDestinationPath
        {
            get => Preferences.Get<string>("TetherSortedDestinationPath", string.Empty);
            set => Preferences.Set("TetherSortedDestinationPath", value);
        }
        public string TetherFlattenedDestinationPath
        {
            get => Preferences.Get<string>("TetherFlattenedDestinationPath", string.Empty);
            set => Preferences.Set("TetherFlattenedDestinationPath", value);
        }
        public string TetherFileNameExpression
        {
            // Returned as stored; this class does not interpret the bracket tokens.
            get => Preferences.Get<string>("TetherFileNameExpression", "[S]_[L]-[J].jpg");
            set => Preferences.Set("TetherFileNameExpression", value);
        }
        public string TetherWebHookUrl
        {
            get => Preferences.Get<string>("TetherWebHookUrl", string.Empty);
            set => Preferences.Set("TetherWebHookUrl", value);
        }
        public bool TetherIsWebHookUrlEnabled
        {
            get => Preferences.Get<bool>("TetherIsWebHookUrlEnabled", false);
            set => Preferences.Set("TetherIsWebHookUrlEnabled", value);
        }
        public bool TetherIsTemplifiedEnabled
        {
            get => Preferences.Get<bool>("TetherIsTemplifiedEnabled", false);
            set => Preferences.Set("TetherIsTemplifiedEnabled", value);
        }
        public bool TetherIsUploadToRawEventEnabled
        {
            get => Preferences.Get<bool>("TetherIsUploadToRawEventEnabled", true);
            set => Preferences.Set("TetherIsUploadToRawEventEnabled", value);
        }
        public bool TetherIsAutoAdvanceEnabled
        {
            get => Preferences.Get<bool>("TetherIsAutoAdvanceEnabled", false);
            set => Preferences.Set("TetherIsAutoAdvanceEnabled", value);
        }

        public List<PhotoLook> PhotoLookList
        {
            get
            {
                // Each get deserializes afresh and returns a new list, so changes to a returned
                // list are lost unless it is assigned back. With nothing stored, the default JSON
                // yields one Photo look; a stored whitespace string yields an empty list.
                // Malformed JSON throws JsonException from this getter with no fallback.
                var json = Preferences.Get<string>("PhotoLookList", DefaultPhotoLookJson);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    return JsonSerializer.Deserialize<List<PhotoLook>>(json)!;
                }
                return new List<PhotoLook>();
            }
            // Serializes the whole list, replacing any previously stored one.
            set => Preferences.Set("PhotoLookList", JsonSerializer.Serialize(value));
        }

        public bool TetherIsSlateRequiredAsFirstPhoto
        {
            get => Preferences.Get<bool>("TetherIsSlateRequiredAsFirstPhoto", false);
            set => Preferences.Set("TetherIsSlateRequiredAsFirstPhoto", value);
        }

        // ───── OnSitePrinting ─────
        public string OnSitePrintingRootFolder
        {
            // The printing root folder and the six package settings are strings stored and
            // returned as they are, empty when unset.
            get => Preferences.Get<string>("OnSitePrintingRootFolder", string.Empty);
            set => Preferences.Set("OnSitePrintingRootFolder", value);
        }

        public string OnSitePrintingFirstPackageSettingsJson
        {
            get => Preferences.Get<string>("OnSitePrintingFirstPackageSettingsJson", string.Empty);
            set => Preferences.Set("OnSitePrintingFirstPackageSettingsJson", value);
        }

        public string OnSitePrintingSecondPackageSettingsJson
        {
            get => Preferences.Get<string>("OnSitePrintingSecondPackageSettingsJson", string.Empty);
            set => Preferences.Set("OnSitePrintingSecondPackageSettingsJson", value);
        }

        public string OnSitePrintingThirdPackageSettingsJson
        {
            get => Preferences.Get<string>("OnSitePrintingThirdPackageSettingsJson", string.Empty);
            set => Preferences.Set("OnSitePrintingThirdPackageSettingsJson", value);
        }

        public string OnSitePrintingFourthPackageSettingsJson
        {
            get => Preferences.Get<string>("OnSitePrintingFourthPackageSettingsJson", string.Empty);
            set => Preferences.Set("OnSitePrintingFourthPackageSettingsJson", value);
        }

        public string OnSitePrintingFifthPackageSettingsJson
        {
            get => Preferences.Get<string>("OnSitePrintingFifthPackageSettingsJson", string.Empty);
            set => Preferences.Set("OnSitePrintingFifthPackageSettingsJson", value);
        }

        public string OnSitePrintingSixthPackageSettingsJson
        {
            get => Preferences.Get<string>("OnSitePrintingSixthPackageSettingsJson", string.Empty);
            set => Preferences.Set("OnSitePrintingSixthPackageSettingsJson", value);
        }

        /// <summary>
        /// The auto-print and hot-folder rule sets are likewise stored as raw JSON text, empty when
        /// unset.
        /// </summary>
        public string GetOrdersAutoPrintRulesJson
        {
            get => Preferences.Get<string>("GetOrdersAutoPrintRulesJson", string.Empty);
            set => Preferences.Set("GetOrdersAutoPrintRulesJson", value);
        }

        public string GetOrdersHotFolderRulesJson
        {
            get => Preferences.Get<string>("GetOrdersHotFolderRulesJson", string.Empty);
            set => Preferences.Set("GetOrdersHotFolderRulesJson", value);
        }
        public string AutoPrintPackageRulesJson
        {
            get => Preferences.Get<string>("AutoPrintPackageRulesJson", string.Empty);
            set => Preferences.Set("AutoPrintPackageRulesJson", value);
        }

        public string AutoPrintHotFolderRulesJson
        {
            get => Preferences.Get<string>("AutoPrintHotFolderRulesJson", string.Empty);
            set => Preferences.Set("AutoPrintHotFolderRulesJson", value);
        }

        /// <summary>
        /// Looks up the trimmed id, so " E1 " and "E1" share one entry; blank ids and ids with no
        /// entry give true. Keys read back from JSON are compared case-sensitively, because the
        /// deserialized dictionary does not keep the OrdinalIgnoreCase comparer of the empty maps.
        /// </summary>
        public bool GetOrdersIncludeShippedOrdersForMainEvent(string mainEventId)
        {
            if (string.IsNullOrWhiteSpace(mainEventId))
            {
                return DefaultGetOrdersIncludeShippedOrders;
            }

            var preferences = GetOrdersIncludeShippedOrdersByMainEvent();
            return preferences.TryGetValue(mainEventId.Trim(), out var includeShippedOrders)
                ? includeShippedOrders
                : DefaultGetOrdersIncludeShippedOrders;
        }

        /// <summary>
        /// Loads the whole map, sets this entry and rewrites the JSON, so other events' entries are
        /// preserved; blank ids are ignored without error. For example, Set(" E1 ", false) on an
        /// empty store writes {"E1":false}, after which Get("E1") returns false and Get("e1")
        /// returns true.
        /// </summary>
        public void SetOrdersIncludeShippedOrdersForMainEvent(string mainEventId, bool includeShippedOrders)
        {
            if (string.IsNullOrWhiteSpace(mainEventId))
            {
                return;
            }

            var preferences = GetOrdersIncludeShippedOrdersByMainEvent();
            preferences[mainEventId.Trim()] = includeShippedOrders;
            Preferences.Set(GetOrdersIncludeShippedOrdersByMainEventKey, JsonSerializer.Serialize(preferences));
        }

        /// <summary>
        /// The resume flag and its JSON state are separate keys, each written on its own.
        /// </summary>
        public bool AutoPrintResumePending
        {
            get => Preferences.Get<bool>("AutoPrintResumePending", false);
            set => Preferences.Set("AutoPrintResumePending", value);
        }

        public string AutoPrintResumeStateJson
        {
            get => Preferences.Get<string>("AutoPrintResumeStateJson", string.Empty);
            set => Preferences.Set("AutoPrintResumeStateJson", value);
        }

        private Dictionary<string, bool> GetOrdersIncludeShippedOrdersByMainEvent()
        {
            // Returns a fresh mutable map on every call. A missing or blank value, or a null
            // result, gives an empty case-insensitive map. Any exception while parsing is
            // swallowed and also gives an empty map, so a following Set rewrites the key with only
            // the new entry.
            var json = Preferences.Get<string>(GetOrdersIncludeShippedOrdersByMainEventKey, string.Empty);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            }

            try
            {
                return JsonSerializer.Deserialize<Dictionary<string, bool>>(json)
                       ?? new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Resume details for order auto-printing are a flag plus the main event id, code and name,
        /// the template source and the print location, each under its own key and read as empty or
        /// false when unset.
        /// </summary>
        public bool GetOrdersAutoPrintResumePending
        {
            get => Preferences.Get<bool>("GetOrdersAutoPrintResumePending", false);
            set => Preferences.Set("GetOrdersAutoPrintResumePending", value);
        }

        public string GetOrdersAutoPrintResumeMainEventId
        {
            get => Preferences.Get<string>("GetOrdersAutoPrintResumeMainEventId", string.Empty);
            set => Preferences.Set("GetOrdersAutoPrintResumeMainEventId", value);
        }

        public string GetOrdersAutoPrintResumeMainEventCode
        {
            get => Preferences.Get<string>("GetOrdersAutoPrintResumeMainEventCode", string.Empty);
            set => Preferences.Set("GetOrdersAutoPrintResumeMainEventCode", value);
        }

        public string GetOrdersAutoPrintResumeMainEventName
        {
            get => Preferences.Get<string>("GetOrdersAutoPrintResumeMainEventName", string.Empty);
            set => Preferences.Set("GetOrdersAutoPrintResumeMainEventName", value);
        }

        public string GetOrdersAutoPrintResumeTemplifiedSource
        {
            get => Preferences.Get<string>("GetOrdersAutoPrintResumeTemplifiedSource", string.Empty);
            set => Preferences.Set("GetOrdersAutoPrintResumeTemplifiedSource", value);
        }

        public string GetOrdersAutoPrintResumePrintLocationRoutingCode
        {
            get => Preferences.Get<string>("GetOrdersAutoPrintResumePrintLocationRoutingCode", string.Empty);
            set => Preferences.Set("GetOrdersAutoPrintResumePrintLocationRoutingCode", value);
        }

        public string GetOrdersAutoPrintResumePrintLocationName
        {
            get => Preferences.Get<string>("GetOrdersAutoPrintResumePrintLocationName", string.Empty);
            set => Preferences.Set("GetOrdersAutoPrintResumePrintLocationName", value);
        }

        /// <summary>
        /// Empty until EnsureStationId or a caller assigns it; EnsureStationId treats empty and
        /// whitespace alike.
        /// </summary>
        public string StationId
        {
            get => Preferences.Get<string>("StationId", string.Empty);
            set => Preferences.Set("StationId", value);
        }

        /// <summary>
        /// Kept separate from StationId and has no generated default.
        /// </summary>
        public string StationDisplayName
        {
            get => Preferences.Get<string>("StationDisplayName", string.Empty);
            set => Preferences.Set("StationDisplayName", value);
        }
    }
}
