using System.Collections.Concurrent;

namespace DalveTro.Models;

/// <summary>Tagging-page photos by path, so reopening the page within their lifetime skips making thumbnails again.</summary>
public static class TagPhotoCache
{
    private static readonly ConcurrentDictionary<string, (TagPhoto Photo, DateTime ExpiresAt)> Entries = new();

    /// <summary>The cached photo, or null when there is none or it has expired.</summary>
    public static TagPhoto? Get(string path)
    {
        if (!Entries.TryGetValue(path, out var entry)) return null;
        if (entry.ExpiresAt > DateTime.UtcNow) return entry.Photo;
        Entries.TryRemove(path, out _);
        return null;
    }

    public static void AddOrUpdate(string path, TagPhoto photo, TimeSpan timeToLive) =>
        Entries[path] = (photo, DateTime.UtcNow + timeToLive);
}
