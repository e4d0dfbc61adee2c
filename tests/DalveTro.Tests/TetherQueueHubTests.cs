using System.Text.Json;
using DalveTro.Clients;
using Microsoft.AspNetCore.SignalR.Client;

namespace DalveTro.Tests;

/// <summary>Pairing a station with the web check-in page through the queue hub stand-in.</summary>
[Collection("Preferences")] // starts and stops the program's hub client
public class TetherQueueHubTests
{
    private static PlayerUpdateRequest Player(string messageType, string lastName) =>
        new(4, "0004", "Gus", lastName, "31", "U12", "Green Foxes", "SPRING25", "1001", false, false, "", "", messageType, "web-desk");

    [Fact]
    public async Task StationGetsQueuedPlayersPeersAndRosterRequests()
    {
        var queueId = $"ST-{Guid.NewGuid():N}";
        var station = TestApp.Get<ZaldeviaSignalRClient>();
        var updates = new List<PlayerUpdateRequest>();
        IReadOnlyList<QueueMemberInfo> peers = [];
        string? requestedBy = null;
        Func<QueueMessage, PlayerUpdateRequest, Task> onUpdate = (_, p) => { lock (updates) updates.Add(p); return Task.CompletedTask; };
        Action<IReadOnlyList<QueueMemberInfo>> onPeers = p => peers = p;
        Action<string> onRequest = id => requestedBy = id;
        station.OnPlayerUpdate += onUpdate;
        station.OnWebPeersChanged += onPeers;
        station.OnPlayerDataRequested += onRequest;

        await using var web = new HubConnectionBuilder()
            .WithUrl(Global.QueueHubUrl, o => o.Headers.Add("X-API-Key", Global.QueueHubKey)).Build();
        var chunks = new List<JsonElement>();
        web.On<JsonElement>("PlayerData", c => { lock (chunks) chunks.Add(c); });
        try
        {
            await web.StartAsync();
            await web.InvokeAsync("JoinQueue", queueId, "Check-in desk", "web");

            // Sent while the station was away: replayed when it joins, then acked.
            await web.InvokeAsync("Enqueue", Player("new", "Tate"), queueId);
            await station.StartAsync(queueId, "Station 1");
            await TestWait.Until(() => updates.Count == 1 && peers.Count == 1);
            Assert.Equal(("Tate", "new"), (updates[0].LastName, updates[0].MessageType));
            Assert.Equal(("Check-in desk", "web"), (peers[0].DisplayName, peers[0].ClientType));
            Assert.Null(await station.GetNextAsync());

            // Sent while connected: delivered at once.
            await web.InvokeAsync("Enqueue", Player("update", "Tate-Ross"), queueId);
            await TestWait.Until(() => updates.Count == 2);
            Assert.Equal("Tate-Ross", updates[1].LastName);

            await web.InvokeAsync("RequestPlayerData", queueId);
            await TestWait.Until(() => requestedBy == web.ConnectionId);
            await station.SendPlayerDataAsync(new PlayerDataChunk("sync-1", 0, 1, [Player("existing", "Tate")]));
            await TestWait.Until(() => chunks.Count == 1);
            Assert.Equal("Tate", chunks[0].GetProperty("players")[0].GetProperty("lastName").GetString());

            await web.StopAsync();
            await TestWait.Until(() => peers.Count == 0);
        }
        finally
        {
            await station.StopAsync();
            station.OnPlayerUpdate -= onUpdate;
            station.OnWebPeersChanged -= onPeers;
            station.OnPlayerDataRequested -= onRequest;
        }
    }
}
