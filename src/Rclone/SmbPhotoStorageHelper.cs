/*
 * Filters SMB listing entries down to processed photos and sorts them into the HiRes, Thumbs and
 * Preview folders of one event, or turns their paths into flat lowercase names for S3 comparison.
 * Every entry point first applies IsValidProcessedPhoto, and paths are compared only after
 * NormalizePath, so backslashes, padding and leading or trailing slashes do not affect matching.
 * The records below it carry connection settings and the results of connection tests, listings and
 * transfers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalveTro.Rclone;

public static class SmbPhotoStorageHelper
{
    /// <summary>
    /// Files whose names are shorter than this many characters are never counted as processed
    /// photos.
    /// </summary>
    private const int MinimumProcessedPhotoNameLength = 30;
    private const string EventsFolder = "Events";
    private const string HiResFolder = "HiRes";
    private const string ThumbsFolder = "Thumbs";
    private const string PreviewFolder = "Preview";

    public static SmbPhotoGroups GroupPhotos(IEnumerable<SmbRemoteFile> remoteFiles, string eventRelativePath)
    {
        ArgumentNullException.ThrowIfNull(remoteFiles);
        var normalizedEventFolder = NormalizePath(eventRelativePath);
        // Filtering happens once here, so each of the three folder lookups below only scans photos
        // that already passed.
        var eventFiles = remoteFiles.Where(IsValidProcessedPhoto).ToArray();

        return new SmbPhotoGroups(
            GetFolderPhotos(eventFiles, normalizedEventFolder, HiResFolder),
            GetFolderPhotos(eventFiles, normalizedEventFolder, ThumbsFolder),
            GetFolderPhotos(eventFiles, normalizedEventFolder, PreviewFolder));
    }

    public static int CountValidPhotos(IEnumerable<SmbRemoteFile> remoteFiles)
    {
        ArgumentNullException.ThrowIfNull(remoteFiles);
        return remoteFiles.Count(IsValidProcessedPhoto);
    }

    public static IReadOnlyList<string> CreateS3VerificationNames(IEnumerable<SmbRemoteFile> remoteFiles, string eventRelativePath)
    {
        ArgumentNullException.ThrowIfNull(remoteFiles);
        var normalizedEventPath = NormalizePath(eventRelativePath);
        // An empty event path yields an empty prefix, which the filter below treats as matching
        // every photo.
        var prefix = normalizedEventPath.Length == 0 ? string.Empty : normalizedEventPath + "/";

        return remoteFiles
            .Where(IsValidProcessedPhoto)
            .Select(file => NormalizePath(file.RemotePath))
            .Where(path => prefix.Length == 0 || path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(CreateS3VerificationName)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();
    }

    public static string CreateS3VerificationName(string remotePath)
    {
        var normalizedPath = NormalizePath(remotePath);
        const string eventsMarker = EventsFolder + "/";
        // The last "Events/" is used, so "Share/Events/Wedding/HiRes/a.jpg" becomes
        // "Wedding/HiRes/a.jpg" and then "wedding#hires#a.jpg"; a path with no marker keeps its
        // full normalized form.
        var eventsIndex = normalizedPath.LastIndexOf(eventsMarker, StringComparison.OrdinalIgnoreCase);
        if (eventsIndex >= 0)
            normalizedPath = normalizedPath[(eventsIndex + eventsMarker.Length)..];

        return normalizedPath.Replace('/', '#').ToLowerInvariant();
    }

    public static bool IsValidProcessedPhoto(SmbRemoteFile? file)
    {
        // Null entries, directories, names starting with a dot and names under the minimum length
        // are rejected before the extension is checked.
        if (file is null || file.IsDirectory || file.FileName.Length < MinimumProcessedPhotoNameLength || file.FileName.StartsWith('.')) return false;
        var extension = System.IO.Path.GetExtension(file.FileName);
        return extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<SmbRemoteFile> GetFolderPhotos(IEnumerable<SmbRemoteFile> remoteFiles, string eventRelativePath, string folderName)
    {
        // With an empty event path, "HiRes" is looked for at the root of the listing.
        var folderPath = string.IsNullOrEmpty(eventRelativePath) ? folderName : eventRelativePath + "/" + folderName;
        var folderPrefix = folderPath + "/";

        return remoteFiles
            .Where(file =>
            {
                var path = NormalizePath(file.RemotePath);
                if (!path.StartsWith(folderPrefix, StringComparison.OrdinalIgnoreCase)) return false;
                var relativePath = path[folderPrefix.Length..];
                // Only direct children count, so "Ev/HiRes/x.jpg" matches while
                // "Ev/HiRes/old/x.jpg" does not.
                return !relativePath.Contains('/');
            })
            .OrderBy(file => file.FileName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Null becomes empty, and " \\Ev\\HiRes\\ " becomes "Ev/HiRes".
    /// </summary>
    private static string NormalizePath(string? value) => (value ?? string.Empty).Trim().Replace('\\', '/').Trim('/');
}

public sealed record SmbConnectionOptions(
    string Server,
    string ShareName,
    string ShareFolder,
    string Username,
    string Password)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would otherwise print every member,
    /// including Username and Password.
    /// </summary>
    public override string ToString() => "SMB connection options (credentials redacted)";
}

public sealed record SmbConnectionTestResult(
    bool IsSuccessful,
    string Message,
    SmbConnectionFailureKind FailureKind = SmbConnectionFailureKind.None);

public sealed record SmbRemoteFile(string RemotePath, string FileName, long Size, bool IsDirectory);

public sealed record SmbDirectoryListingResult(
    bool IsSuccessful,
    bool DirectoryExists,
    IReadOnlyList<SmbRemoteFile> Files,
    int ExitCode,
    string SanitizedError);

public sealed record SmbTransferResult(
    bool IsSuccessful,
    bool IsCancelled,
    long BytesTransferred,
    int ExitCode,
    string SanitizedError);
