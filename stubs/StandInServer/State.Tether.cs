// Stand-in data for tethered shooting: the rosters of GF main events, Google Sheets' cell values,
// the Google sign-in's issued tokens, and what the Templified API was sent. Seeded in code below.
namespace StandInServer;

/// <summary>A roster row of a main event, as the GF API sends it.</summary>
public sealed class TetherPlayer
{
    public int RowNumber { get; set; }
    public string Barcode { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string JerseyNumber { get; set; } = "";
    public string AgeGroup { get; set; } = "";
    public string Team { get; set; } = "";
    public string MainEventCode { get; set; } = "";
    public string EventCode { get; set; } = "";
    public string Location { get; set; } = "";
    public DateTimeOffset? Updated { get; set; }
    public bool Photographed { get; set; }
    public string PhotoUrl { get; set; } = "";
    public string PhotoFileName { get; set; } = "";
    public string PhotoSequence { get; set; } = "";
    public string? ParentPhone { get; set; }
}

public sealed partial class State
{
    /// <summary>Main event id → roster.</summary>
    public Dictionary<string, List<TetherPlayer>> MainEventPlayers { get; set; } = new()
    {
        ["501"] =
        [
            new() { RowNumber = 1, Barcode = "0001", FirstName = "Ana", LastName = "Lee", JerseyNumber = "7", AgeGroup = "U10", Team = "Red Hawks", MainEventCode = "SPRING25", EventCode = "1001", Location = "Riverside Park" },
            new() { RowNumber = 2, Barcode = "0002", FirstName = "Ben", LastName = "Ortiz", JerseyNumber = "9", AgeGroup = "U10", Team = "Red Hawks", MainEventCode = "SPRING25", EventCode = "1001", Location = "Riverside Park" },
            new() { RowNumber = 3, Barcode = "0003", FirstName = "Cleo", LastName = "Park", JerseyNumber = "4", AgeGroup = "U8", Team = "Blue Sharks", MainEventCode = "SPRING25", EventCode = "1002", Location = "Riverside Park" },
        ],
    };

    /// <summary>Spreadsheet id → rows of cells (row 0 is the header). Sheet "standin-roster-1" is the seed roster.</summary>
    public Dictionary<string, List<List<string>>> Sheets { get; set; } = new()
    {
        ["standin-roster-1"] =
        [
            ["Barcode", "First Name", "Last Name", "Jersey", "Age Group", "Team", "Main Event Code", "Event Code", "Location", "Updated", "Photographed", "Photo URL", "File Name", "Sequence"],
            ["10001", "Dana", "Quinn", "11", "U12", "Green Foxes", "SPRING25", "1001", "Riverside Park", "", "No", "", "", ""],
            ["10002", "Eli", "Ross", "5", "U8", "Blue Sharks", "SPRING25", "1002", "Riverside Park", "", "Yes", "", "Ross_5.jpg", "3"],
            ["10003", "Fay", "Stone", "2", "U10", "Red Hawks", "SPRING25", "1001", "Riverside Park"],
        ],
    };

    /// <summary>Access tokens the sign-in stand-in has handed out.</summary>
    public HashSet<string> GoogleAccessTokens { get; set; } = new();

    /// <summary>Photos posted to the Templified flow ingress, as JSON text.</summary>
    public List<string> TemplifiedIngests { get; set; } = new();
}
