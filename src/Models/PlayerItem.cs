/*
 * Holds one player's record as observable properties and keeps its look photos in two linked
 * forms: the PhotoUrl string and the LookPhotos list. Assigning PhotoUrl re-parses it into a new
 * LookPhotos list. UpsertLookPhoto and RemoveLookPhoto change the list and then write its JSON
 * back into PhotoUrl. Name and queue-label properties are computed and get change notifications
 * when their source fields change. Clone and UpdateFrom copy fields between instances, and
 * LookPhotos follows from PhotoUrl rather than being copied.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DalveTro.Models;

public partial class PlayerItem : ObservableObject
{
    [ObservableProperty] private int rowNumber;

    [ObservableProperty] private string barcode;

    /// <summary>
    /// Both computed name properties read this field, so they are re-announced whenever it changes.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(FullName))] [NotifyPropertyChangedFor(nameof(FullNameDisplay))]
    private string firstName = string.Empty;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(FullName))] [NotifyPropertyChangedFor(nameof(FullNameDisplay))]
    private string lastName = string.Empty;

    [ObservableProperty] private string jerseyNumber = string.Empty;

    /// <summary>
    /// Sort-style name: "Ana" and "Ruiz" give "Ruiz, Ana", while a whitespace-only part counts as
    /// missing and drops the comma.
    /// </summary>
    public string FullName
    {
        get
        {
            // Check if both LastName and FirstName have values and are not empty
            if (!string.IsNullOrWhiteSpace(LastName) && !string.IsNullOrWhiteSpace(FirstName))
            {
                return $"{LastName}, {FirstName}";
            }

            // Check if only LastName has a value and is not empty
            if (!string.IsNullOrWhiteSpace(LastName))
            {
                return LastName;
            }

            // Check if only FirstName has a value and is not empty
            if (!string.IsNullOrWhiteSpace(FirstName))
            {
                return FirstName;
            }

            // If both LastName and FirstName are empty or null
            return string.Empty;
        }
    }
    
    /// <summary>
    /// Display-order name: the same inputs give "Ana Ruiz".
    /// </summary>
    public string FullNameDisplay
    {
        get
        {
            // Check if both FirstName and LastName have values and are not empty
            if (!string.IsNullOrWhiteSpace(FirstName) && !string.IsNullOrWhiteSpace(LastName))
            {
                return $"{FirstName} {LastName}";
            }

            // Check if only FirstName has a value and is not empty
            if (!string.IsNullOrWhiteSpace(FirstName))
            {
                return FirstName;
            }

            // Check if only LastName has a value and is not empty
            if (!string.IsNullOrWhiteSpace(LastName))
            {
                return LastName;
            }

            // If both FirstName and LastName are empty or null
            return string.Empty; 
        }
    }

    [ObservableProperty] private string ageGroup;

    [ObservableProperty] private string team;

    [ObservableProperty] private string mainEventCode;

    [ObservableProperty] private string eventCode;

    [ObservableProperty] private string location;

    [ObservableProperty] private DateTimeOffset? updated;

    [ObservableProperty] private bool photographed;

    [ObservableProperty] private PlayerItemStatus status;

    [ObservableProperty] private string photoUrl;

    /// <summary>
    /// The camelCase policy writes entries as lookName and photoUrl, and case-insensitive matching
    /// also accepts other casings on read.
    /// </summary>
    private static readonly JsonSerializerOptions PlayerLookPhotoJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// This list is derived from PhotoUrl and is replaced, not edited, whenever PhotoUrl changes.
    /// </summary>
    [ObservableProperty] private List<PlayerLookPhoto> lookPhotos = new();

    [ObservableProperty] private string photoFileName;

    [ObservableProperty] private string photoSequence;

    /// <summary>
    /// Zero or a negative number means the player is not queued.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQueuedNext))]
    [NotifyPropertyChangedFor(nameof(QueueOrdinalLabel))]
    private int nextQueuePosition;

    public bool IsQueuedNext => NextQueuePosition > 0;

    public string QueueOrdinalLabel => FormatQueueLabel(NextQueuePosition);

    /// <summary>
    /// 1 gives "Next", 2 gives "2nd", 22 gives "22nd", and 12 gives "12th" because the 11–13 check
    /// runs before the last-digit suffix, so 111 also gives "111th".
    /// </summary>
    private static string FormatQueueLabel(int position)
    {
        if (position <= 0) return string.Empty;
        if (position == 1) return "Next";

        // English ordinals: 1st, 2nd, 3rd, 4th…
        int mod100 = position % 100;
        if (mod100 is >= 11 and <= 13) return $"{position}th";

        int mod10 = position % 10;
        string suffix = mod10 switch
        {
            1 => "st",
            2 => "nd",
            3 => "rd",
            _ => "th"
        };
        return $"{position}{suffix}";
    }

    public string? ParentPhone { get; set; }

    /// <summary>
    /// The generated setter calls this only when the new value differs from the old one, and it
    /// keeps LookPhotos in step with the stored string.
    /// </summary>
    partial void OnPhotoUrlChanged(string value)
    {
        LookPhotos = DeserializeLookPhotos(value);
    }

    /// <summary>
    /// Matches on the trimmed look name, ignoring case. A blank name does nothing, and a blank URL
    /// is still stored, so the entry exists but HasPhotoLook reports false for it.
    /// </summary>
    public void UpsertLookPhoto(string lookName, string signedUrl)
    {
        lookName = lookName?.Trim() ?? string.Empty;
        signedUrl = signedUrl?.Trim() ?? string.Empty;

        if (lookName.Length == 0)
        {
            return;
        }

        var existing = LookPhotos.FirstOrDefault(x => string.Equals(x.LookName, lookName, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            LookPhotos.Add(new PlayerLookPhoto
            {
                LookName = lookName,
                PhotoUrl = signedUrl
            });
        }
        else
        {
            existing.PhotoUrl = signedUrl;
        }

        // Writing PhotoUrl re-parses the JSON into a new list, so any references to the old list
        // or its items stop tracking this player.
        PhotoUrl = SerializeLookPhotos(LookPhotos);
    }

    public void RemoveLookPhoto(string lookName)
    {
        lookName = lookName?.Trim() ?? string.Empty;
        if (lookName.Length == 0 || LookPhotos is null || LookPhotos.Count == 0)
        {
            return;
        }

        // Removes every entry with that name, including duplicates.
        LookPhotos.RemoveAll(x => string.Equals(x.LookName, lookName, StringComparison.OrdinalIgnoreCase));
        PhotoUrl = SerializeLookPhotos(LookPhotos);
    }

    public string GetLookPhotoUrl(string lookName)
    {
        _ = PhotoUrl;

        lookName = lookName?.Trim() ?? string.Empty;
        if (lookName.Length == 0)
        {
            return string.Empty;
        }

        var matched = LookPhotos?.FirstOrDefault(x => string.Equals(x.LookName, lookName, StringComparison.OrdinalIgnoreCase));
        // Returns the trimmed URL, or an empty string when no look matches.
        return matched?.PhotoUrl?.Trim() ?? string.Empty;
    }

    public bool HasPhotoLook(string lookName)
    {
        return !string.IsNullOrWhiteSpace(GetLookPhotoUrl(lookName));
    }

    /// <summary>
    /// A blank value gives an empty list. A value not starting with "[" becomes a single look named
    /// "Photo" that holds the whole value. Otherwise it is parsed as a JSON array.
    /// </summary>
    private static List<PlayerLookPhoto> DeserializeLookPhotos(string? cellValue)
    {
        if (string.IsNullOrWhiteSpace(cellValue))
        {
            return new List<PlayerLookPhoto>();
        }

        var trimmed = cellValue.Trim();
        if (!trimmed.StartsWith("["))
        {
            return new List<PlayerLookPhoto>
            {
                new PlayerLookPhoto
                {
                    LookName = "Photo",
                    PhotoUrl = trimmed
                }
            };
        }

        try
        {
            // A literal null array or malformed JSON produces an empty list, so a bad value in the
            // cell never throws.
            return JsonSerializer.Deserialize<List<PlayerLookPhoto>>(trimmed, PlayerLookPhotoJsonOptions)
                   ?? new List<PlayerLookPhoto>();
        }
        catch
        {
            return new List<PlayerLookPhoto>();
        }
    }

    private static string SerializeLookPhotos(IEnumerable<PlayerLookPhoto> lookPhotos)
    {
        // Drops null entries and entries without a look name before saving.
        var normalized = lookPhotos
            .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.LookName))
            .ToList();

        // An empty set is stored as an empty string, which parses back to an empty list.
        return normalized.Count == 0
            ? string.Empty
            : JsonSerializer.Serialize(normalized, PlayerLookPhotoJsonOptions);
    }

    /// <summary>
    /// Name and jersey fields become empty strings instead of null, while the other fields may stay
    /// null. Trimming PhotoUrl to a different value triggers a re-parse.
    /// </summary>
    public void TrimStrings()
    {
        Barcode = Barcode?.Trim();
        FirstName = FirstName?.Trim() ?? string.Empty;
        LastName = LastName?.Trim() ?? string.Empty;
        JerseyNumber = JerseyNumber?.Trim() ?? string.Empty;
        AgeGroup = AgeGroup?.Trim();
        Team = Team?.Trim();
        MainEventCode = MainEventCode?.Trim();
        EventCode = EventCode?.Trim();
        Location = Location?.Trim();
        PhotoUrl = PhotoUrl?.Trim();
        PhotoFileName = PhotoFileName?.Trim();
        PhotoSequence = PhotoSequence?.Trim();
        ParentPhone = ParentPhone?.Trim();
    }

    public PlayerItem Clone()
    {
        // LookPhotos and NextQueuePosition are not copied. Setting PhotoUrl on the new instance
        // rebuilds its look list.
        return new PlayerItem
        {
            RowNumber = RowNumber,
            Barcode = Barcode,
            FirstName = FirstName,
            LastName = LastName,
            JerseyNumber = JerseyNumber,
            AgeGroup = AgeGroup,
            Team = Team,
            MainEventCode = MainEventCode,
            EventCode = EventCode,
            Location = Location,
            Updated = Updated,
            Photographed = Photographed,
            PhotoUrl = PhotoUrl,
            Status = Status,
            PhotoFileName = PhotoFileName,
            PhotoSequence = PhotoSequence,
            ParentPhone = ParentPhone
        };
    }

    /// <summary>
    /// RowNumber and NextQueuePosition stay unchanged. PhotoUrl, and so the look photos, is copied
    /// only when includeUrl is true.
    /// </summary>
    public void UpdateFrom(PlayerItem edited, bool includeUrl = false)
    {
        Barcode = edited.Barcode;
        FirstName = edited.FirstName;
        LastName = edited.LastName;
        JerseyNumber = edited.JerseyNumber;
        AgeGroup = edited.AgeGroup;
        Team = edited.Team;
        MainEventCode = edited.MainEventCode;
        EventCode = edited.EventCode;
        Location = edited.Location;
        Updated = edited.Updated;
        Photographed = edited.Photographed;
        if (includeUrl) PhotoUrl = edited.PhotoUrl;
        Status = edited.Status;
        PhotoFileName = edited.PhotoFileName;
        PhotoSequence = edited.PhotoSequence;
        ParentPhone = edited.ParentPhone;
    }
}
