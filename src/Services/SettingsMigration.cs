/*
 * Copies a fixed subset of the application settings between an ISettingsService and an indented
 * JSON file. ExportToJsonFile reads each setting into a private SettingsSnapshot and serializes
 * it. ImportFromJsonFile deserializes a snapshot and writes every field back through the same
 * service, so the two round-trip each other through the snapshot's property names. Both use
 * default JsonSerializer options, so the snapshot's property names are matched case-sensitively.
 * Photo storage server and credential settings, the station id and the on-site printing settings
 * are not part of the snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using DalveTro.Interfaces;
using DalveTro.Models;

namespace DalveTro.Services;

/// <summary>
/// Holds no state beyond the injected service, so each export reads, and each import writes, the
/// live settings at the moment of the call.
/// </summary>
public class SettingsMigration
{
    private readonly ISettingsService _settings;

    public SettingsMigration(ISettingsService settings)
    {
        // A null service is rejected at construction, so neither method has to check it.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public void ExportToJsonFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("filePath cannot be null or empty.", nameof(filePath));
        }

        // Resolving to an absolute path first means a relative path is taken against the current
        // working directory, and the .tmp file below is placed beside the target.
        var fullPath = Path.GetFullPath(filePath);
        var directory = Path.GetDirectoryName(fullPath);
        // GetDirectoryName yields null for a root path, so a directory is only created when there
        // is one; CreateDirectory does nothing if the directory already exists.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Values are read one at a time from the service at call time. TetherUseOnlineCSV is never
        // set here, so exports write it as null and carry the mode only in TetherDataSourceMode.
        var snapshot = new SettingsSnapshot
        {
            ProcessPhotoStagingFolder = _settings.ProcessPhotoStagingFolder,
            PhotoStorageFolder = _settings.PhotoStorageFolder,
            GraphicsWorkspaceFolder = _settings.GraphicsWorkspaceFolder,
            IsAiTagging = _settings.IsAiTagging,
            IsEnableEvent = _settings.IsEnableEvent,
            IsQueueLowRes = _settings.IsQueueLowRes,
            IsQueueHiRes = _settings.IsQueueHiRes,
            MaxConcurrentHiResUploadJobs = _settings.MaxConcurrentHiResUploadJobs,
            MaxConcurrentLowResUploadJobs = _settings.MaxConcurrentLowResUploadJobs,
            MaxConcurrentHiResUploadPhotos = _settings.MaxConcurrentHiResUploadPhotos,
            MaxConcurrentLowResUploadPhotos = _settings.MaxConcurrentLowResUploadPhotos,
            PrependEventNumberTeamPhotos = _settings.PrependEventNumberTeamPhotos,
            CropToSubjectTeamPhotos = _settings.CropToSubjectTeamPhotos,
            SelectedPhotoSizeTeamPhotos = _settings.SelectedPhotoSizeTeamPhotos,
            SelectedProcessPriorityTeamPhotos = _settings.SelectedProcessPriorityTeamPhotos,
            IngestQrcodePhotos = _settings.IngestQrcodePhotos,
            DetectEventcodeInPhotos = _settings.DetectEventcodeInPhotos,
            SkipUpdateCheckUntil = _settings.SkipUpdateCheckUntil,
            WebHookIsLowRes = _settings.WebHookIsLowRes,
            WebHookIsHiRes = _settings.WebHookIsHiRes,
            WebHookUrl = _settings.WebHookUrl,
            TetherSelectedGoogleFolderId = _settings.TetherSelectedGoogleFolderId,
            TetherDataSourceMode = _settings.TetherDataSourceMode,
            TetherHotFolderPath = _settings.TetherHotFolderPath,
            TetherSortedDestinationPath = _settings.TetherSortedDestinationPath,
            TetherFlattenedDestinationPath = _settings.TetherFlattenedDestinationPath,
            TetherFileNameExpression = _settings.TetherFileNameExpression,
            TetherWebHookUrl = _settings.TetherWebHookUrl,
            TetherIsWebHookUrlEnabled = _settings.TetherIsWebHookUrlEnabled,
            TetherIsUploadToRawEventEnabled = _settings.TetherIsUploadToRawEventEnabled,
            TetherIsAutoAdvanceEnabled = _settings.TetherIsAutoAdvanceEnabled,
            TetherIsSlateRequiredAsFirstPhoto = _settings.TetherIsSlateRequiredAsFirstPhoto,
            PhotoLookList = _settings.PhotoLookList
        };

        var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true });
        // The JSON goes to a sibling .tmp file first, so if that write throws, any existing
        // settings file at the target is left as it was.
        var tempFile = fullPath + ".tmp";
        File.WriteAllText(tempFile, json);
        // File.Move without an overwrite flag throws when the destination exists, so the old file
        // has to be deleted before the move.
        if (File.Exists(fullPath))
        {
            File.Delete(fullPath);
        }
        File.Move(tempFile, fullPath);
    }

    public void ImportFromJsonFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("filePath cannot be null or empty.", nameof(filePath));
        }

        var fullPath = Path.GetFullPath(filePath);
        // A missing file throws FileNotFoundException carrying the resolved path, before any
        // setting has been changed.
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("Settings JSON file not found.", fullPath);
        }

        var json = File.ReadAllText(fullPath);
        // Malformed JSON throws JsonException from Deserialize. A document that is only the
        // literal null deserializes to null and becomes InvalidOperationException. In both cases
        // no setting has been written yet.
        var snapshot = JsonSerializer.Deserialize<SettingsSnapshot>(json)
                       ?? throw new InvalidOperationException("Unable to deserialize settings JSON.");

        // From here every field is assigned unconditionally. A key absent from the file keeps the
        // snapshot's default (null for strings, false, 0, DateTime.MinValue), and that default
        // replaces the current setting; for example, a file without MaxConcurrentHiResUploadJobs
        // sets it to 0.
        _settings.ProcessPhotoStagingFolder = snapshot.ProcessPhotoStagingFolder;
        _settings.PhotoStorageFolder = snapshot.PhotoStorageFolder;
        _settings.GraphicsWorkspaceFolder = snapshot.GraphicsWorkspaceFolder;
        _settings.IsAiTagging = snapshot.IsAiTagging;
        _settings.IsEnableEvent = snapshot.IsEnableEvent;
        _settings.IsQueueLowRes = snapshot.IsQueueLowRes;
        _settings.IsQueueHiRes = snapshot.IsQueueHiRes;
        _settings.MaxConcurrentHiResUploadJobs = snapshot.MaxConcurrentHiResUploadJobs;
        _settings.MaxConcurrentLowResUploadJobs = snapshot.MaxConcurrentLowResUploadJobs;
        _settings.MaxConcurrentHiResUploadPhotos = snapshot.MaxConcurrentHiResUploadPhotos;
        _settings.MaxConcurrentLowResUploadPhotos = snapshot.MaxConcurrentLowResUploadPhotos;
        _settings.PrependEventNumberTeamPhotos = snapshot.PrependEventNumberTeamPhotos;
        _settings.CropToSubjectTeamPhotos = snapshot.CropToSubjectTeamPhotos;
        _settings.SelectedPhotoSizeTeamPhotos = snapshot.SelectedPhotoSizeTeamPhotos;
        _settings.SelectedProcessPriorityTeamPhotos = snapshot.SelectedProcessPriorityTeamPhotos;
        _settings.IngestQrcodePhotos = snapshot.IngestQrcodePhotos;
        _settings.DetectEventcodeInPhotos = snapshot.DetectEventcodeInPhotos;
        _settings.SkipUpdateCheckUntil = snapshot.SkipUpdateCheckUntil;
        _settings.WebHookIsLowRes = snapshot.WebHookIsLowRes;
        _settings.WebHookIsHiRes = snapshot.WebHookIsHiRes;
        _settings.WebHookUrl = snapshot.WebHookUrl;
        _settings.TetherSelectedGoogleFolderId = snapshot.TetherSelectedGoogleFolderId;
        // TetherDataSourceMode wins when present. When it is missing or null, TetherUseOnlineCSV
        // decides, with absent or null read as false. A file with only TetherUseOnlineCSV true
        // gives OnlineDatabase; a file with neither gives LocalCsv.
        _settings.TetherDataSourceMode = snapshot.TetherDataSourceMode
            ?? (snapshot.TetherUseOnlineCSV.GetValueOrDefault()
                ? DalveTro.Enums.DataSourceMode.OnlineDatabase
                : DalveTro.Enums.DataSourceMode.LocalCsv);
        _settings.TetherHotFolderPath = snapshot.TetherHotFolderPath;
        _settings.TetherSortedDestinationPath = snapshot.TetherSortedDestinationPath;
        _settings.TetherFlattenedDestinationPath = snapshot.TetherFlattenedDestinationPath;
        _settings.TetherFileNameExpression = snapshot.TetherFileNameExpression;
        _settings.TetherWebHookUrl = snapshot.TetherWebHookUrl;
        _settings.TetherIsWebHookUrlEnabled = snapshot.TetherIsWebHookUrlEnabled;
        _settings.TetherIsUploadToRawEventEnabled = snapshot.TetherIsUploadToRawEventEnabled;
        _settings.TetherIsAutoAdvanceEnabled = snapshot.TetherIsAutoAdvanceEnabled;
        // A missing or null PhotoLookList becomes an empty list instead of being passed on as
        // null.
        _settings.PhotoLookList = snapshot.PhotoLookList ?? new List<PhotoLook>();
        _settings.TetherIsSlateRequiredAsFirstPhoto = snapshot.TetherIsSlateRequiredAsFirstPhoto;
    }

    /// <summary>
    /// Private DTO whose property names and types alone define the JSON shape used by both export
    /// and import.
    /// </summary>
    private sealed class SettingsSnapshot
    {
        public string? ProcessPhotoStagingFolder { get; set; }
        public string? PhotoStorageFolder { get; set; }
        public string? GraphicsWorkspaceFolder { get; set; }
        public bool IsAiTagging { get; set; }
        public bool IsEnableEvent { get; set; }
        public bool IsQueueLowRes { get; set; }
        public bool IsQueueHiRes { get; set; }
        public int MaxConcurrentHiResUploadJobs { get; set; }
        public int MaxConcurrentLowResUploadJobs { get; set; }
        public int MaxConcurrentHiResUploadPhotos { get; set; }
        public int MaxConcurrentLowResUploadPhotos { get; set; }
        public bool PrependEventNumberTeamPhotos { get; set; }
        public bool CropToSubjectTeamPhotos { get; set; }
        public string? SelectedPhotoSizeTeamPhotos { get; set; }
        public string? SelectedProcessPriorityTeamPhotos { get; set; }
        public bool IngestQrcodePhotos { get; set; }
        public bool DetectEventcodeInPhotos { get; set; }
        public DateTime SkipUpdateCheckUntil { get; set; }
        public bool WebHookIsLowRes { get; set; }
        public bool WebHookIsHiRes { get; set; }
        public string? WebHookUrl { get; set; }
        public string? TetherSelectedGoogleFolderId { get; set; }
        /// <summary>
        /// Nullable so the import can detect an absent mode and fall back to TetherUseOnlineCSV.
        /// </summary>
        public DalveTro.Enums.DataSourceMode? TetherDataSourceMode { get; set; }
        /// <summary>
        /// Only read on import, as the fallback for TetherDataSourceMode; export always leaves it
        /// null.
        /// </summary>
        public bool? TetherUseOnlineCSV { get; set; }
        public string? TetherHotFolderPath { get; set; }
        public string? TetherSortedDestinationPath { get; set; }
        public string? TetherFlattenedDestinationPath { get; set; }
        public string? TetherFileNameExpression { get; set; }
        public string? TetherWebHookUrl { get; set; }
        public bool TetherIsWebHookUrlEnabled { get; set; }
        public bool TetherIsUploadToRawEventEnabled { get; set; }
        public bool TetherIsAutoAdvanceEnabled { get; set; }
        /// <summary>
        /// Nullable so a file without the list can be detected and replaced with an empty list on
        /// import.
        /// </summary>
        public List<PhotoLook>? PhotoLookList { get; set; }
        public bool TetherIsSlateRequiredAsFirstPhoto { get; set; }
    }
}
