// Stand-in for the SignalR queue hub that pairs a tether station with the web check-in page
// (/hubs/queue, header X-API-Key: any non-empty key). Each station id is a queue: web pages and
// the station join it, Enqueue adds a message for the queue (kept until acked, GetNext returns
// the oldest unacked one), SendPlayerData forwards roster chunks to the web pages, and
// RequestPlayerData (a web page's call) asks the station for its roster.
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.SignalR;

namespace StandInServer;

public sealed record QueueMember(string ConnectionId, string DisplayName, string ClientType);

public sealed record HubQueueMessage(string QueueId, string MessageId, string Payload, long CreatedAtEpochMs);

public sealed partial class State
{
    /// <summary>Queue id → its unacked messages, oldest first.</summary>
    public Dictionary<string, List<HubQueueMessage>> QueueMessages { get; set; } = new();
    /// <summary>Queue id → connection id → member.</summary>
    public Dictionary<string, Dictionary<string, QueueMember>> QueueMembers { get; set; } = new();
}

public sealed class QueueHub(State state) : Hub
{
    public override Task OnConnectedAsync()
    {
        var key = Context.GetHttpContext()?.Request.Headers["X-API-Key"].ToString();
        if (string.IsNullOrEmpty(key)) Context.Abort();
        return base.OnConnectedAsync();
    }

    public async Task JoinQueue(string queueId, string? displayName, string? clientType)
    {
        var member = new QueueMember(Context.ConnectionId, displayName ?? "", clientType ?? "zaldevia");
        List<QueueMember> members;
        lock (state.Gate)
        {
            if (!state.QueueMembers.TryGetValue(queueId, out var byConnection))
                state.QueueMembers[queueId] = byConnection = new();
            byConnection[Context.ConnectionId] = member;
            members = byConnection.Values.ToList();
        }

        await Groups.AddToGroupAsync(Context.ConnectionId, queueId);
        await Clients.Caller.SendAsync("QueueMembers", members);
        await Clients.OthersInGroup(queueId).SendAsync("PeerJoined", member);
    }

    public async Task LeaveQueue(string queueId)
    {
        var member = Remove(queueId);
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, queueId);
        if (member is not null) await Clients.Group(queueId).SendAsync("PeerLeft", member);
    }

    public HubQueueMessage? GetNext(string queueId)
    {
        lock (state.Gate)
            return state.QueueMessages.TryGetValue(queueId, out var list) ? list.FirstOrDefault() : null;
    }

    public void Ack(string messageId, long createdAtEpochMs, string queueId)
    {
        lock (state.Gate)
            if (state.QueueMessages.TryGetValue(queueId, out var list))
                list.RemoveAll(m => m.MessageId == messageId);
    }

    public async Task Enqueue(JsonElement request, string queueId)
    {
        var message = new HubQueueMessage(queueId, Guid.NewGuid().ToString("N"), request.GetRawText(),
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        lock (state.Gate)
        {
            if (!state.QueueMessages.TryGetValue(queueId, out var list))
                state.QueueMessages[queueId] = list = new();
            list.Add(message);
        }

        await Clients.OthersInGroup(queueId).SendAsync("MessageAvailable", message);
    }

    public Task SendPlayerData(JsonElement chunk, string queueId) =>
        Clients.OthersInGroup(queueId).SendAsync("PlayerData", chunk);

    public Task RequestPlayerData(string queueId) =>
        Clients.OthersInGroup(queueId).SendAsync("PlayerDataRequested", Context.ConnectionId);

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        List<(string QueueId, QueueMember Member)> left = new();
        lock (state.Gate)
        {
            foreach (var (queueId, byConnection) in state.QueueMembers)
                if (byConnection.Remove(Context.ConnectionId, out var member))
                    left.Add((queueId, member));
        }

        foreach (var (queueId, member) in left)
            await Clients.Group(queueId).SendAsync("PeerLeft", member);
        await base.OnDisconnectedAsync(exception);
    }

    private QueueMember? Remove(string queueId)
    {
        lock (state.Gate)
            return state.QueueMembers.TryGetValue(queueId, out var byConnection) && byConnection.Remove(Context.ConnectionId, out var member)
                ? member : null;
    }
}
