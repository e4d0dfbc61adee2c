/*
 * Checks that the station's hub client receives a player the check-in desk enqueued before the
 * station joined. The desk connects, joins a fresh queue and enqueues; the station then starts on
 * that queue id. The update arrives through OnPlayerUpdate, and afterwards GetNextAsync has
 * nothing left to return.
 */
using DalveTro.Clients;
using Microsoft.AspNetCore.SignalR.Client;

namespace DalveTro.Tests;

/// <summary>The station's queue hub client: what the check-in desk queued while the station was away.</summary>
[Collection("Preferences")] // starts and stops the program's hub client
public class TetherQueueHubTests
{
    [Fact]
    public async Task PlayerQueuedWhileTheStationWasAwayIsReplayedWhenItJoinsThenAcked()
    {
        // A new id on each run keeps messages queued by earlier runs out of this one.
        var queueId = $"ST-{Guid.NewGuid():N}";
        var station = TestApp.Get<ZaldeviaSignalRClient>();
        var updates = new List<PlayerUpdateRequest>();
        // The handler runs on a hub thread while the test polls, so the list is locked.
        Func<QueueMessage, PlayerUpdateRequest, Task> onUpdate = (_, p) => { lock (updates) updates.Add(p); return Task.CompletedTask; };
        station.OnPlayerUpdate += onUpdate;

        await using var web = new HubConnectionBuilder()
            .WithUrl(Global.QueueHubUrl, o => o.Headers.Add("X-API-Key", Global.QueueHubKey)).Build();
        try
        {
            await web.StartAsync();
            await web.InvokeAsync("JoinQueue", queueId, "Check-in desk", "web");
            await web.InvokeAsync("Enqueue", new PlayerUpdateRequest(4, "0004", "Gus", "Tate", "31", "U12", "Green Foxes", "SPRING25", "1001",
                false, false, "", "", "new", "web-desk"), queueId);

            await station.StartAsync(queueId, "Station 1");
            await TestWait.Until(() => updates.Count == 1);
            Assert.Equal(("Tate", "new"), (updates[0].LastName, updates[0].MessageType));
            Assert.Null(await station.GetNextAsync());
        }
        finally
        {
            await station.StopAsync();
            // The handler comes off only after stopping, so the shared client from the container
            // never calls into this test again.
            station.OnPlayerUpdate -= onUpdate;
        }
    }
}
