// Stand-in for the outside servers' data: the in-memory store behind the stand-in GF web API,
// colour-correction API, webhook receiver and update feed. Seeded from seed.json at start;
// everything sent to the server is kept here (never written to disk).
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StandInServer;

public sealed class Partner
{
    public string TenantID { get; set; } = "";
    public string TenantInitials { get; set; } = "";
    public string TenantName { get; set; } = "";
    public string ZALDEVIAKey { get; set; } = "";
    public string Type { get; set; } = "";
    public int Event { get; set; }
    [JsonPropertyName("Season Pass")]
    public int SeasonPass { get; set; }
    public List<string> Pages { get; set; } = new();
}

public sealed class MainEvent
{
    public string MainEventName { get; set; } = "";
    public string MainEventID { get; set; } = "";
    public string MainEventLocation { get; set; } = "";
    public string MainEventCode { get; set; } = "";
    public string MainEventDisplayName { get; set; } = "";
}

public sealed class Event
{
    public int EventID { get; set; }
    public string EventCode { get; set; } = "";
    public string AgeGroup { get; set; } = "";
    public int ImageCount { get; set; }
    public string TeamName1 { get; set; } = "";
    public string TeamName2 { get; set; } = "";
    /// <summary>"Y" or "N": a string on purpose, as the real API sends it.</summary>
    public string IsVersus { get; set; } = "N";
    public string PG { get; set; } = "";
    public string MainEventCode { get; set; } = "";
    public int SavePhotoCount { get; set; }
    public bool Active { get; set; }
    public string ZALDEVIAStatus { get; set; } = "";
    public int StatusCode { get; set; }
    public string? ImagesFirstUploadedAt { get; set; }
    public bool? SeasonPass { get; set; }
}

public sealed class Correction
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("updated_at")] public long UpdatedAt { get; set; }
    [JsonPropertyName("event_path")] public string EventPath { get; set; } = "";
}

public sealed class ReceivedHook
{
    public string Path { get; set; } = "";
    public DateTimeOffset ReceivedAt { get; set; }
    public string? ContentType { get; set; }
    public string Body { get; set; } = "";
}

/// <summary>A main event as stored: which tenant owns it, and its events.</summary>
public sealed class StoredMainEvent
{
    public string TenantID { get; set; } = "";
    public MainEvent Info { get; set; } = new();
    public List<Event> Events { get; set; } = new();
}

/// <summary>Shape of seed.json.</summary>
public sealed class Seed
{
    public string UpdateLatestVersion { get; set; } = "1.0.0";
    public List<Partner> Partners { get; set; } = new();
    public List<SeedMainEvent> MainEvents { get; set; } = new();
}

public sealed class SeedMainEvent
{
    public string TenantID { get; set; } = "";
    public string MainEventName { get; set; } = "";
    public string MainEventID { get; set; } = "";
    public string MainEventLocation { get; set; } = "";
    public string MainEventCode { get; set; } = "";
    public string MainEventDisplayName { get; set; } = "";
    public List<Event> Events { get; set; } = new();
}

public sealed partial class State
{
    /// <summary>Take this lock around every read or write of the fields below.</summary>
    public readonly object Gate = new();

    public string UpdateLatestVersion { get; set; } = "1.0.0";
    public List<Partner> Partners { get; set; } = new();
    public List<StoredMainEvent> MainEvents { get; set; } = new();
    public Dictionary<string, Correction> Corrections { get; set; } = new();
    public List<ReceivedHook> Hooks { get; set; } = new();

    public static readonly Dictionary<int, string> StatusTexts = new()
    {
        [-3] = "uploading", [-2] = "queued", [-1] = "ingesting", [1] = "lowres uploaded",
        [2] = "highres uploaded", [3] = "reingesting", [4] = "requeued", [5] = "reuploading",
    };

    public static int StatusCodeOf(string? text)
    {
        var t = (text ?? "").Trim().ToLowerInvariant();
        foreach (var (code, name) in StatusTexts)
            if (name == t) return code;
        return 0;
    }

    public static State Load(string seedPath)
    {
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath))
                   ?? throw new InvalidDataException($"empty seed file {seedPath}");
        var state = new State { UpdateLatestVersion = seed.UpdateLatestVersion, Partners = seed.Partners };
        foreach (var m in seed.MainEvents)
        {
            foreach (var e in m.Events)
            {
                if (string.IsNullOrEmpty(e.MainEventCode)) e.MainEventCode = m.MainEventCode;
                e.StatusCode = StatusCodeOf(e.ZALDEVIAStatus);
            }
            state.MainEvents.Add(new StoredMainEvent
            {
                TenantID = m.TenantID,
                Info = new MainEvent
                {
                    MainEventName = m.MainEventName, MainEventID = m.MainEventID,
                    MainEventLocation = m.MainEventLocation, MainEventCode = m.MainEventCode,
                    MainEventDisplayName = m.MainEventDisplayName,
                },
                Events = m.Events,
            });
        }
        return state;
    }
}
