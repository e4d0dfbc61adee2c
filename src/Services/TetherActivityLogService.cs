/*
 * Appends records as single-line camelCase JSON to .txt files in Global.LogFolderPath, one record
 * per line. The typed LogAsync builds a TetherActivityLogEntry and hands it to the generic
 * LogAsync; Log is the synchronous counterpart. Both writers resolve the file through GetFullPath,
 * and every failure is swallowed so logging never throws to the caller.
 */
using DalveTro.Helpers;
using DalveTro.Models;
using System.IO;
using System.Text.Json;

namespace DalveTro.Services;

public class TetherActivityLogService
{
    private readonly string _logDirectory;
    private readonly JsonSerializerOptions _jsonOptions;

    public TetherActivityLogService()
    {
        _logDirectory = Global.LogFolderPath;
        try
        {
            // If this fails, later writes fail too and are swallowed by their own catch.
            Directory.CreateDirectory(_logDirectory);
        }
        catch
        {
            // ignore if cannot create
        }


        // No indentation keeps each serialized record on one line, which the line-per-record
        // format depends on.
        _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }

    public async Task LogAsync(
        PlayerItem player,
        string action,
        string originalPath,
        string sortedDestination,
        string flattenDestination,
        string logFileName)
    {
        try
        {
            // Null strings become empty, and the timestamp is local time while default file names
            // use the UTC date.
            var entry = new TetherActivityLogEntry
            {
                Player = player,
                Action = action ?? string.Empty,
                OriginalPath = originalPath ?? string.Empty,
                SortedDestination = sortedDestination ?? string.Empty,
                FlattenDestination = flattenDestination ?? string.Empty,
                Timestamp = DateTime.Now
            };

            await LogAsync(entry, logFileName).ConfigureAwait(false);
        }
        catch
        {
            // swallow errors
        }
    }


    public async Task LogAsync<T>(T entry, string logFileName)
    {
        try
        {
            // Null entries are ignored; for value types this check never matches.
            if (entry == null)
            {
                return;
            }

            var jsonPath = GetFullPath(logFileName);
            var line = JsonSerializer.Serialize(entry, _jsonOptions);
            // The file is opened, appended to and closed on every call, and created if absent.
            await File.AppendAllTextAsync(jsonPath, line + Environment.NewLine).ConfigureAwait(false);
        }
        catch
        {
            // swallow
        }
    }

    public void Log<T>(T entry, string logFileName)
    {
        try
        {
            if (entry == null)
            {
                return;
            }

            var jsonPath = GetFullPath(logFileName);
            var line = JsonSerializer.Serialize(entry, _jsonOptions);
            File.AppendAllText(jsonPath, line + Environment.NewLine);
        }
        catch
        {
            // swallow
        }
    }

    /// <summary>
    /// Build full path from only the filename, sanitize and ensure .txt extension.
    /// </summary>
    private string GetFullPath(string logFileName)
    {
        if (string.IsNullOrWhiteSpace(logFileName))
        {
            // A blank name becomes tether_log_ plus the UTC date as yyyy-MM-dd, giving one default
            // file per UTC day.
            logFileName = $"tether_log_{DateTime.UtcNow:yyyy-MM-dd}.txt";
        }

        var sanitized = DirectoryHelper.RemoveInvalidFileChars(logFileName);

        // "session" becomes "session.txt", "Run.TXT" is kept as is, and "data.json" becomes
        // "data.json.txt".
        if (!sanitized.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
        {
            sanitized += ".txt";
        }

        return Path.Combine(_logDirectory, sanitized);
    }
}

/// <summary>
/// Serialized with camelCase names, so SortedDestination is written as "sortedDestination".
/// </summary>
public class TetherActivityLogEntry
{
    public PlayerItem Player { get; set; }
    /// <summary>
    /// The typed LogAsync always sets this explicitly, so the default applies only to entries built
    /// elsewhere.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string Action { get; set; } = string.Empty;
    public string OriginalPath { get; set; } = string.Empty;
    public string SortedDestination { get; set; } = string.Empty;
    public string FlattenDestination { get; set; } = string.Empty;
}
