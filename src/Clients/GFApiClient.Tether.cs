using DalveTro.Models;

namespace DalveTro.Clients;

/// <summary>Tethered shooting: the roster (players) of a main event.</summary>
public partial class GFApiClient
{
    public async Task<List<PlayerItem>> GetMainEventPlayers(string mainEventId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var reply = await SendAsync<ApiResponse<List<MainEventPlayer>>>(HttpMethod.Get, PlayersPath(mainEventId));
        return reply?.Data?.Select(p => p.ToPlayerItem()).ToList() ?? [];
    }

    /// <summary>Adds a player; the server numbers the row (and so the barcode) and returns it.</summary>
    public async Task<int> AddMainEventPlayer(string mainEventId, PlayerItem player)
    {
        var reply = await SendAsync<MainEventPlayer>(HttpMethod.Post, PlayersPath(mainEventId), MainEventPlayer.From(player));
        return reply?.RowNumber ?? 0;
    }

    public Task UpdateMainEventPlayer(string mainEventId, PlayerItem player) =>
        SendAsync<MainEventPlayer>(HttpMethod.Put, $"{PlayersPath(mainEventId)}/{player.RowNumber}", MainEventPlayer.From(player));

    public Task UpdateMainEventTeamName(string mainEventId, IEnumerable<int> rowNumbers, string newTeamName) =>
        SendAsync<System.Text.Json.JsonElement>(HttpMethod.Put, $"{PlayersPath(mainEventId)}/team",
            new Dictionary<string, object?> { ["RowNumbers"] = rowNumbers.ToList(), ["Team"] = newTeamName });

    private static string PlayersPath(string mainEventId) => $"main-events/{Uri.EscapeDataString(mainEventId)}/players";

    /// <summary>A roster row as the GF API sends it.</summary>
    public sealed class MainEventPlayer
    {
        public int RowNumber { get; set; }
        public string? Barcode { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? JerseyNumber { get; set; }
        public string? AgeGroup { get; set; }
        public string? Team { get; set; }
        public string? MainEventCode { get; set; }
        public string? EventCode { get; set; }
        public string? Location { get; set; }
        public DateTimeOffset? Updated { get; set; }
        public bool Photographed { get; set; }
        public string? PhotoUrl { get; set; }
        public string? PhotoFileName { get; set; }
        public string? PhotoSequence { get; set; }
        public string? ParentPhone { get; set; }

        public static MainEventPlayer From(PlayerItem p) => new()
        {
            RowNumber = p.RowNumber, Barcode = p.Barcode, FirstName = p.FirstName, LastName = p.LastName,
            JerseyNumber = p.JerseyNumber, AgeGroup = p.AgeGroup, Team = p.Team, MainEventCode = p.MainEventCode,
            EventCode = p.EventCode, Location = p.Location, Updated = p.Updated, Photographed = p.Photographed,
            PhotoUrl = p.PhotoUrl, PhotoFileName = p.PhotoFileName, PhotoSequence = p.PhotoSequence, ParentPhone = p.ParentPhone,
        };

        public PlayerItem ToPlayerItem()
        {
            var item = new PlayerItem
            {
                RowNumber = RowNumber, Barcode = Barcode ?? string.Empty, FirstName = FirstName ?? string.Empty,
                LastName = LastName ?? string.Empty, JerseyNumber = JerseyNumber ?? string.Empty, AgeGroup = AgeGroup ?? string.Empty,
                Team = Team ?? string.Empty, MainEventCode = MainEventCode ?? string.Empty, EventCode = EventCode ?? string.Empty,
                Location = Location ?? string.Empty, Updated = Updated, Photographed = Photographed, PhotoUrl = PhotoUrl ?? string.Empty,
                Status = Photographed ? PlayerItemStatus.AlreadyPhotographed : PlayerItemStatus.NotCompleted,
                PhotoFileName = PhotoFileName ?? string.Empty, PhotoSequence = PhotoSequence ?? string.Empty, ParentPhone = ParentPhone,
            };
            item.TrimStrings();
            return item;
        }
    }
}
