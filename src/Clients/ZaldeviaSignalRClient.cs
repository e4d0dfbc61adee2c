/*
 * Receives station queue messages from a SignalR hub, parses each JSON payload, routes it by its
 * messageType to subscriber events, and acks it back to the hub. StartAsync stores the queue id,
 * display name and client type, connects, joins the queue and drains pending messages with
 * GetNext. The Reconnected handler repeats that join-and-drain under a semaphore, so only one
 * drain runs at a time. Pushed and replayed messages share one delivery path and one bounded set
 * of processed keys that suppresses duplicates. Separately, a lock-guarded map tracks peers whose
 * client type is "web" and raises a sorted peer list only when that list actually changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using DalveTro.Models;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Serilog;

namespace DalveTro.Clients;

public class ZaldeviaSignalRClient : IAsyncDisposable
{
 readonly HubConnection _connection;
 readonly ILogger<ZaldeviaSignalRClient> _logger;
 /// <summary>
 /// A single-permit semaphore serializes join-and-drain runs; unlike lock, it can be held across
 /// awaits.
 /// </summary>
 readonly SemaphoreSlim _queueSyncLock = new(1, 1);
 readonly object _processedMessagesLock = new();
 /// <summary>
 /// This set and the queue below form a bounded FIFO set of "queueId|messageId" keys: the set
 /// answers lookups and the queue records insertion order for eviction.
 /// </summary>
 readonly HashSet<string> _processedMessages = new(StringComparer.Ordinal);
 readonly Queue<string> _processedMessageOrder = new();
 readonly object _webPeersLock = new();
 /// <summary>
 /// Keyed by trimmed connection id, and only members whose client type is "web" are stored.
 /// </summary>
 readonly Dictionary<string, QueueMemberInfo> _webPeersByConnection = new(StringComparer.Ordinal);
 /// <summary>
 /// This is the list last raised through OnWebPeersChanged, compared against each new snapshot to
 /// suppress repeats; it starts empty, so clearing when nothing was ever reported raises nothing.
 /// </summary>
 IReadOnlyList<QueueMemberInfo> _lastWebPeersSnapshot = Array.Empty<QueueMemberInfo>();

 /// <summary>
 /// Case-insensitive matching lets camelCase JSON bind to PascalCase properties.
 /// </summary>
 private static readonly JsonSerializerOptions PayloadJson = new()
 {
  PropertyNameCaseInsensitive = true
 };

 /// <summary>
 /// Once more than 5000 keys are held, the oldest is evicted, and a later redelivery of an evicted
 /// message runs its handlers again.
 /// </summary>
 const int ProcessedMessageLimit = 5000;

 /// <summary>
 /// The three fields below are set by StartAsync; the queue id is the fallback for ResolveQueueId,
 /// and the name and type are resent on every JoinQueue, including rejoins after a reconnect.
 /// </summary>
 string? _queueId;
 string? _displayName;
 string? _clientType;

 public ZaldeviaSignalRClient(string hubUrl, string apiKey, ILogger<ZaldeviaSignalRClient> logger)
 {
  _logger = logger;

  _connection = new HubConnectionBuilder()
   .WithUrl(hubUrl, http =>
   {
    http.Headers.Add("X-API-Key", apiKey);
   })
   .ConfigureLogging(logging =>
   {
    // Route SignalR client internal logs into Serilog.
    logging.ClearProviders();
    // A null logger makes Serilog use its static Log.Logger, and dispose: false leaves that global
    // logger open when the factory is disposed.
    logging.AddSerilog(logger: null, dispose: false);
    logging.SetMinimumLevel(LogLevel.Information);
   })
   .WithAutomaticReconnect()
   .Build();

  // Exceptions are caught here, so a message whose delivery fails is logged and left
  // unacknowledged instead of faulting the connection.
  _connection.On<QueueMessage>("MessageAvailable", async msg =>
  {
   try
   {
    await DeliverParseRouteAndAckAsync(msg);
   }
   catch (Exception e)
   {
    _logger.LogError(e, "Failed handling MessageAvailable; not acking. messageId={MessageId} {@Message}", msg.MessageId, msg);
   }
  });

  _connection.On<string>("PlayerDataRequested", requestingConnectionId =>
  {
   try
   {
    OnPlayerDataRequested?.Invoke(requestingConnectionId);
   }
   catch (Exception ex)
   {
    _logger.LogError(ex, "OnPlayerDataRequested handler failed");
   }
  });

  _connection.On<List<QueueMemberInfo>>("QueueMembers", members =>
  {
   try
   {
    ApplyQueueMembersSnapshot(members);
   }
   catch (Exception ex)
   {
    _logger.LogError(ex, "QueueMembers handler failed");
   }
  });

  _connection.On<QueueMemberInfo>("PeerJoined", member =>
  {
   try
   {
    // Non-web members are ignored, so OnPeerJoined fires only for web clients.
    if (!IsWebClient(member))
    {
     return;
    }

    var normalized = NormalizeMember(member);
    if (normalized is null)
    {
     return;
    }

    // OnPeerJoined fires only when the entry is new or differs from the stored one; a repeated
    // join carrying identical data raises nothing.
    if (UpsertWebPeerAndNotify(normalized))
    {
     OnPeerJoined?.Invoke(normalized);
    }
   }
   catch (Exception ex)
   {
    _logger.LogError(ex, "OnPeerJoined handler failed");
   }
  });

  _connection.On<QueueMemberInfo>("PeerLeft", member =>
  {
   try
   {
    if (!IsWebClient(member))
    {
     return;
    }

    var connectionId = (member.ConnectionId ?? string.Empty).Trim();
    if (connectionId.Length == 0)
    {
     return;
    }

    if (RemoveWebPeerAndNotify(connectionId))
    {
     // Subscribers receive the member as sent by the hub, not a trimmed copy, and only if it was
     // being tracked.
     OnPeerLeft?.Invoke(member);
    }
   }
   catch (Exception ex)
   {
    _logger.LogError(ex, "OnPeerLeft handler failed");
   }
  });

  _connection.Reconnecting += error =>
  {
   _logger.LogWarning(error, "SignalR reconnecting...");
   return Task.CompletedTask;
  };

  // After an automatic reconnect, the new connection must join the queue again, and the drain
  // picks up messages queued while it was away.
  _connection.Reconnected += async connectionId =>
  {
   _logger.LogInformation("SignalR reconnected. connectionId={ConnectionId}", connectionId);
   try
   {
    await JoinQueueAndReplayMissedMessagesAsync();
   }
   catch (Exception ex)
   {
    _logger.LogError(ex, "SignalR rejoin/drain failed");
   }
  };

  _connection.Closed += error =>
  {
   _logger.LogWarning(error, "SignalR closed");
   return Task.CompletedTask;
  };
 }

 /// <summary>
 /// The steps run in this order: duplicate check, base parse, routing, marking as processed, then
 /// ack. A message without an id has no key and skips deduplication. If a handler throws, the
 /// message is neither marked nor acked.
 /// </summary>
 async Task DeliverParseRouteAndAckAsync(QueueMessage msg, CancellationToken ct = default)
 {
  var messageKey = BuildMessageKey(msg);
  if (messageKey is not null && IsProcessedMessage(messageKey))
  {
   _logger.LogInformation(
    "Skipping duplicate message. QueueId={QueueId} MessageId={MessageId}",
    msg.QueueId, msg.MessageId);

   // Duplicates are still acked, but their handlers are not run again.
   await AckAsync(msg, ct: ct);
   return;
  }

  try
  {
   if (!TryParsePayload<BasePayload>(msg, out var @base) || @base is null)
   {
    _logger.LogWarning("Payload missing/invalid base. messageId={MessageId}", msg.MessageId);
    // A message with no usable base payload is dropped: it is marked and acked so it is not
    // handled again.
    if (messageKey is not null)
     MarkProcessedMessage(messageKey);
    await AckAsync(msg, ct: ct);
    return;
   }

   // For example, " Update " becomes "update" before the switch.
   var messageType = (@base.MessageType ?? string.Empty).Trim().ToLowerInvariant();
   switch (messageType)
   {
    case "existing" or "new" or "update":
     {
      // If the specific payload fails to parse, the break falls through to mark and ack, so the
      // message is consumed without any handler running.
      if (!TryParsePayload<PlayerUpdateRequest>(msg, out var player) || player is null)
       break;
      // An update whose CustomerStationId equals this client's own queue id is skipped but still
      // acked.
      if (IsSelfStationUpdate(player))
       break;

      await InvokePlayerUpdateHandlersAsync(msg, player);
     }
     break;

    case "pair":
     {
      if (!TryParsePayload<PairMessage>(msg, out var pair) || pair is null)
       break;
      OnPair?.Invoke(msg, pair);
     }
     break;

    default:
     _logger.LogWarning("Unknown messageType={MessageType}. messageId={MessageId}", messageType, msg.MessageId);
     break;
   }

   if (messageKey is not null)
    MarkProcessedMessage(messageKey);

   await AckAsync(msg, ct: ct);
  }
  catch (Exception e)
  {
   _logger.LogError(e, "Failed processing incoming message; not acking. messageId={MessageId} {@Message}", msg.MessageId, msg);
   // Rethrowing lets the MessageAvailable handler log the failure and stops the replay loop.
   throw;
  }
 }

 /// <summary>
 /// The station id must be non-blank and is trimmed. A blank clientType falls back to "zaldevia".
 /// The connection is started only if it is disconnected, but the join-and-drain runs either way.
 /// </summary>
 public async Task StartAsync(string zaldeviaStationId, string? displayName = null, string clientType = "zaldevia", CancellationToken ct = default)
 {
  _queueId = zaldeviaStationId?.Trim();
  if (string.IsNullOrWhiteSpace(_queueId))
   throw new ArgumentException("zaldeviaStationId is required", nameof(zaldeviaStationId));
  _displayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim();
  _clientType = string.IsNullOrWhiteSpace(clientType) ? "zaldevia" : clientType.Trim();

  if (_connection.State == HubConnectionState.Disconnected)
  {
   await _connection.StartAsync(ct);
  }
  await JoinQueueAndReplayMissedMessagesAsync(ct);
  _logger.LogInformation("SignalR connected. Joined queueId={QueueId}", _queueId);
 }

 public async Task StopAsync(CancellationToken ct = default)
 {
  if (_connection.State != HubConnectionState.Disconnected)
  {
   await _connection.StopAsync(ct);
  }
  // Clearing the peers makes subscribers see an empty list after stopping.
  ClearWebPeersAndNotify();
 }

 public async ValueTask DisposeAsync()
 {
  try
  {
   // Stopping is bounded to two seconds, and failures are swallowed so that peer clearing and
   // semaphore disposal still run.
   using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
   if (_connection.State != HubConnectionState.Disconnected)
   {
    await _connection.StopAsync(cts.Token);
   }
   await _connection.DisposeAsync();
  }
  catch { }
  ClearWebPeersAndNotify();
  _queueSyncLock.Dispose();
 }

public Task AckAsync(QueueMessage msg, string? queueId = null, CancellationToken ct = default)
{
 if (msg is null) throw new ArgumentNullException(nameof(msg));
 if (string.IsNullOrWhiteSpace(msg.MessageId)) throw new ArgumentException("MessageId is required", nameof(msg));

 // The queue id is chosen in this order: the explicit argument, then msg.QueueId, then the id
 // stored by StartAsync.
 var resolvedQueueId = ResolveQueueId(queueId ?? msg.QueueId);
 return _connection.InvokeAsync(
  "Ack",
  msg.MessageId,
  msg.CreatedAtEpochMs,
  resolvedQueueId,
  ct
 );
}

 public async Task AckAsync(string messageId, long createdAtEpochMs, string? queueId = null, CancellationToken ct = default)
 {
  var resolvedQueueId = ResolveQueueId(queueId);
  await _connection.InvokeAsync("Ack", messageId, createdAtEpochMs, resolvedQueueId, ct);
 }

 public async Task<QueueMessage?> GetNextAsync(string? queueId = null, CancellationToken ct = default)
 {
  var resolvedQueueId = ResolveQueueId(queueId);
  return await _connection.InvokeAsync<QueueMessage?>("GetNext", resolvedQueueId, ct);
 }

 public async Task JoinQueueAsync(string? queueId = null, CancellationToken ct = default)
 {
  var resolvedQueueId = ResolveQueueId(queueId);
  await _connection.InvokeAsync("JoinQueue", resolvedQueueId, _displayName, _clientType, ct);
 }

 public async Task LeaveQueueAsync(string? queueId = null, CancellationToken ct = default)
 {
  var resolvedQueueId = ResolveQueueId(queueId);
  await _connection.InvokeAsync("LeaveQueue", resolvedQueueId, ct);
 }

 public async Task SendPlayerDataAsync(PlayerDataChunk chunk, string? queueId = null, CancellationToken ct = default)
 {
  if (chunk is null) throw new ArgumentNullException(nameof(chunk));
  // While disconnected or reconnecting, the call returns quietly instead of throwing.
  if (_connection.State != HubConnectionState.Connected)
  {
   _logger.LogDebug("SendPlayerDataAsync: skipped (not connected). state={State}", _connection.State);
   return;
  }
  var resolvedQueueId = ResolveQueueId(queueId);
  await _connection.InvokeAsync("SendPlayerData", chunk, resolvedQueueId, ct);
 }

public async Task EnqueuePlayerUpdateAsync(PlayerUpdateRequest request, string? queueId = null, CancellationToken ct = default)
{
 if (request is null) throw new ArgumentNullException(nameof(request));
 // As with SendPlayerDataAsync, updates are dropped silently unless the connection is Connected.
 if (_connection.State != HubConnectionState.Connected)
 {
  _logger.LogDebug("EnqueuePlayerUpdateAsync: skipped (not connected). state={State}", _connection.State);
  return;
 }
 var resolvedQueueId = ResolveQueueId(queueId);
 await _connection.InvokeAsync("Enqueue", request, resolvedQueueId, ct).ConfigureAwait(false);
}

 /// <summary>
 /// Rejoins the queue and replays all pending messages. Serialized with a lock so that
 /// only one rejoin/drain operation runs at a time (prevents duplicate processing
 /// from overlapping Reconnected handlers).
 /// </summary>
 async Task JoinQueueAndReplayMissedMessagesAsync(CancellationToken ct = default)
 {
  await _queueSyncLock.WaitAsync(ct);
  try
  {
   await JoinQueueAsync(ct: ct);
   await ReplayPendingMessagesAsync(ct);
  }
  finally
  {
   _queueSyncLock.Release();
  }
 }

 /// <summary>
 /// The loop stops on a null from GetNext, on cancellation, or at the first failing message;
 /// anything left waits for the next drain.
 /// </summary>
 async Task ReplayPendingMessagesAsync(CancellationToken ct)
 {
  while (!ct.IsCancellationRequested)
  {
   var msg = await GetNextAsync(ct: ct);
   if (msg is null)
    break;

   try
   {
    ct.ThrowIfCancellationRequested();
    await DeliverParseRouteAndAckAsync(msg, ct);
   }
   catch (OperationCanceledException) when (ct.IsCancellationRequested)
   {
    _logger.LogInformation("Replay cancelled for queueId={QueueId}", _queueId);
    break;
   }
   catch (Exception e)
   {
    _logger.LogError(e, "Failed processing message during replay. MessageId={MessageId} {@Message}", msg.MessageId, msg);
    break;
   }
  }
 }

 async Task InvokePlayerUpdateHandlersAsync(QueueMessage msg, PlayerUpdateRequest player)
 {
  if (OnPlayerUpdate is null)
   return;

  // Await each subscriber in turn.
  foreach (var handler in OnPlayerUpdate.GetInvocationList())
  {
   await ((Func<QueueMessage, PlayerUpdateRequest, Task>)handler)(msg, player);
  }
 }

 static string? BuildMessageKey(QueueMessage msg)
 {
  if (string.IsNullOrWhiteSpace(msg.MessageId))
   return null;

  var queueId = msg.QueueId?.Trim() ?? string.Empty;
  var messageId = msg.MessageId.Trim();
  // For example, QueueId " st1 " and MessageId "m7 " give "st1|m7", and a null QueueId gives
  // "|m7".
  return queueId + "|" + messageId;
 }

 /// <summary>
 /// "Web" and " web " both match.
 /// </summary>
 static bool IsWebClient(QueueMemberInfo? member) =>
  member is not null &&
  string.Equals(member.ClientType?.Trim(), "web", StringComparison.OrdinalIgnoreCase);

 /// <summary>
 /// The method returns a trimmed copy, or null when there is no connection id; null names and types
 /// become empty strings, so later comparisons see consistent values.
 /// </summary>
 static QueueMemberInfo? NormalizeMember(QueueMemberInfo? member)
 {
  if (member is null)
   return null;

  var connectionId = (member.ConnectionId ?? string.Empty).Trim();
  if (connectionId.Length == 0)
   return null;

  return new QueueMemberInfo(
   connectionId,
   (member.DisplayName ?? string.Empty).Trim(),
   (member.ClientType ?? string.Empty).Trim());
 }

 /// <summary>
 /// The snapshot replaces every tracked peer and raises only OnWebPeersChanged, never per-peer join
 /// or leave events.
 /// </summary>
 void ApplyQueueMembersSnapshot(IReadOnlyList<QueueMemberInfo>? members)
 {
  IReadOnlyList<QueueMemberInfo>? peersToNotify = null;

  lock (_webPeersLock)
  {
   _webPeersByConnection.Clear();

   if (members is not null)
   {
    foreach (var member in members)
    {
     if (!IsWebClient(member))
      continue;

     var normalized = NormalizeMember(member);
     if (normalized is null)
      continue;

     _webPeersByConnection[normalized.ConnectionId] = normalized;
    }
   }

   var snapshot = BuildWebPeersSnapshot_NoLock();
   if (!AreSameWebPeerLists(_lastWebPeersSnapshot, snapshot))
   {
    _lastWebPeersSnapshot = snapshot;
    peersToNotify = snapshot;
   }
  }

  // The event is raised after the lock is released, so subscriber code never runs while
  // _webPeersLock is held.
  if (peersToNotify is not null)
   OnWebPeersChanged?.Invoke(peersToNotify);
 }

 bool UpsertWebPeerAndNotify(QueueMemberInfo member)
 {
  IReadOnlyList<QueueMemberInfo>? peersToNotify = null;
  var changed = false;

  lock (_webPeersLock)
  {
   // The stored member is compared with the default equality of QueueMemberInfo.
   if (_webPeersByConnection.TryGetValue(member.ConnectionId, out var existing) && EqualityComparer<QueueMemberInfo>.Default.Equals(existing, member))
    return false;

   _webPeersByConnection[member.ConnectionId] = member;
   changed = true;

   var snapshot = BuildWebPeersSnapshot_NoLock();
   if (!AreSameWebPeerLists(_lastWebPeersSnapshot, snapshot))
   {
    _lastWebPeersSnapshot = snapshot;
    peersToNotify = snapshot;
   }
  }

  if (peersToNotify is not null)
   OnWebPeersChanged?.Invoke(peersToNotify);

  // This can be true while no list event fires: changing the type from "web" to "Web" alters the
  // entry, but AreSameWebPeerLists treats the lists as equal.
  return changed;
 }

 bool RemoveWebPeerAndNotify(string connectionId)
 {
  IReadOnlyList<QueueMemberInfo>? peersToNotify = null;

  lock (_webPeersLock)
  {
   if (!_webPeersByConnection.Remove(connectionId))
    return false;

   var snapshot = BuildWebPeersSnapshot_NoLock();
   if (!AreSameWebPeerLists(_lastWebPeersSnapshot, snapshot))
   {
    _lastWebPeersSnapshot = snapshot;
    peersToNotify = snapshot;
   }
  }

  if (peersToNotify is not null)
   OnWebPeersChanged?.Invoke(peersToNotify);

  return true;
 }

 void ClearWebPeersAndNotify()
 {
  IReadOnlyList<QueueMemberInfo>? peersToNotify = null;

  lock (_webPeersLock)
  {
   // The early return avoids raising an empty list twice.
   if (_webPeersByConnection.Count == 0 && _lastWebPeersSnapshot.Count == 0)
    return;

   _webPeersByConnection.Clear();
   var snapshot = BuildWebPeersSnapshot_NoLock();
   if (!AreSameWebPeerLists(_lastWebPeersSnapshot, snapshot))
   {
    _lastWebPeersSnapshot = snapshot;
    peersToNotify = snapshot;
   }
  }

  if (peersToNotify is not null)
   OnWebPeersChanged?.Invoke(peersToNotify);
 }

 /// <summary>
 /// The caller must hold _webPeersLock. Peers are sorted by display name, ignoring case, then by
 /// connection id: "bob"/c2, "Alice"/c9 and "alice"/c1 sort as alice/c1, Alice/c9, bob/c2. Each
 /// call builds a new list, so only the shared empty array can be reference-equal.
 /// </summary>
 IReadOnlyList<QueueMemberInfo> BuildWebPeersSnapshot_NoLock()
 {
  if (_webPeersByConnection.Count == 0)
   return Array.Empty<QueueMemberInfo>();

  return _webPeersByConnection.Values
   .OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
   .ThenBy(x => x.ConnectionId, StringComparer.Ordinal)
   .ToList()
   .AsReadOnly();
 }

 /// <summary>
 /// The lists are compared position by position, which relies on both being sorted the same way. A
 /// rename that changes only letter case counts as a change, while client type case does not.
 /// </summary>
 static bool AreSameWebPeerLists(IReadOnlyList<QueueMemberInfo> left, IReadOnlyList<QueueMemberInfo> right)
 {
  if (ReferenceEquals(left, right))
   return true;

  if (left.Count != right.Count)
   return false;

  for (var i = 0; i < left.Count; i++)
  {
   var a = left[i];
   var b = right[i];
   if (!string.Equals(a.ConnectionId, b.ConnectionId, StringComparison.Ordinal) ||
       !string.Equals(a.DisplayName, b.DisplayName, StringComparison.Ordinal) ||
       !string.Equals(a.ClientType, b.ClientType, StringComparison.OrdinalIgnoreCase))
   {
    return false;
   }
  }

  return true;
 }

 bool IsProcessedMessage(string messageKey)
 {
  lock (_processedMessagesLock)
  {
   return _processedMessages.Contains(messageKey);
  }
 }

 void MarkProcessedMessage(string messageKey)
 {
  lock (_processedMessagesLock)
  {
   // A repeated key returns early, so the order queue never holds duplicates. When the 5001st
   // distinct key arrives, the first-added key is dequeued and removed from the set.
   if (!_processedMessages.Add(messageKey))
    return;

   _processedMessageOrder.Enqueue(messageKey);

   while (_processedMessageOrder.Count > ProcessedMessageLimit)
   {
    var oldest = _processedMessageOrder.Dequeue();
    _processedMessages.Remove(oldest);
   }
  }
 }

 /// <summary>
 /// A non-blank explicit id wins after trimming; otherwise the id stored by StartAsync is used.
 /// </summary>
 string ResolveQueueId(string? queueId)
 {
  if (!string.IsNullOrWhiteSpace(queueId))
   return queueId.Trim();
  return _queueId!;
 }

 bool IsSelfStationUpdate(PlayerUpdateRequest player)
 {
  var configuredStationId = _queueId; // trimmed in StartAsync
  var incomingStationId = player.CustomerStationId?.Trim();
  // The ids are matched ignoring case, and a blank id on either side never counts as self.
  return !string.IsNullOrEmpty(incomingStationId) &&
   !string.IsNullOrEmpty(configuredStationId) &&
   string.Equals(incomingStationId, configuredStationId, StringComparison.OrdinalIgnoreCase);
 }

 /// <summary>
 /// The method returns false for a blank payload, JSON null, or a deserialization error; errors are
 /// logged with the raw payload. The same JSON is parsed once as BasePayload and again as the
 /// routed type.
 /// </summary>
 bool TryParsePayload<T>(QueueMessage msg, out T? payload)
 {
  payload = default;
  if (string.IsNullOrWhiteSpace(msg.Payload))
   return false;

  try
  {
   payload = JsonSerializer.Deserialize<T>(msg.Payload, PayloadJson);
   return payload is not null;
  }
  catch (Exception e)
  {
   _logger.LogError(e, "Failed to deserialize payload as {Type}. messageId={MessageId} payload={Payload}", typeof(T).Name, msg.MessageId, msg.Payload);
   return false;
  }
 }

 /// <summary>
 /// Handlers are awaited one after another inside delivery, before the message is marked and acked.
 /// </summary>
 public event Func<QueueMessage, PlayerUpdateRequest, Task>? OnPlayerUpdate;
 /// <summary>
 /// Handlers run synchronously during delivery, and an exception prevents the ack.
 /// </summary>
 public event Action<QueueMessage, PairMessage>? OnPair;
 /// <summary>Raised when the hub asks this client to send current player data (serving mode). Subscriber should send player data.</summary>
 public event Action<string>? OnPlayerDataRequested;
 /// <summary>Raised when another web client joins the shared queue.</summary>
 public event Action<QueueMemberInfo>? OnPeerJoined;
 /// <summary>Raised when another web client leaves the shared queue.</summary>
 public event Action<QueueMemberInfo>? OnPeerLeft;
 /// <summary>Raised whenever the full peer snapshot changes (join/leave/reconnect replay).</summary>
 public event Action<IReadOnlyList<QueueMemberInfo>>? OnWebPeersChanged;
}

/// <summary>
/// Only messageType is read, to choose a route; other JSON properties are ignored by this type.
/// </summary>
public sealed record BasePayload(
 [property: JsonPropertyName("messageType")] string MessageType
);
