/*
 * Immutable record types that System.Text.Json maps to and from JSON, with each property's wire
 * key fixed by its JsonPropertyName attribute, so renaming a C# property leaves the JSON key
 * unchanged.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalveTro.Clients
{
    public sealed record PairMessage(
     [property: JsonPropertyName("messageType")] string MessageType,
     [property: JsonPropertyName("barcode")] string Barcode,
     [property: JsonPropertyName("customerStationId")] string CustomerStationId
 );

    public sealed record QueueMemberInfo(
     [property: JsonPropertyName("connectionId")] string ConnectionId,
     [property: JsonPropertyName("displayName")] string DisplayName,
     [property: JsonPropertyName("clientType")] string ClientType
 );

    /// <summary>
    /// Unlike the sealed records here, QueueMessage and PlayerDataChunk can be derived from.
    /// </summary>
    public record QueueMessage(
     [property: JsonPropertyName("queueId")] string QueueId,
     [property: JsonPropertyName("messageId")] string MessageId,
     [property: JsonPropertyName("payload")] string Payload,
     [property: JsonPropertyName("createdAtEpochMs")] long CreatedAtEpochMs
 );

    /// <summary>
    /// Each chunk carries a SyncId, its ChunkIndex and TotalChunks alongside one batch of player
    /// rows.
    /// </summary>
    public record PlayerDataChunk(
     [property: JsonPropertyName("syncId")] string SyncId,
     [property: JsonPropertyName("chunkIndex")] int ChunkIndex,
     [property: JsonPropertyName("totalChunks")] int TotalChunks,
     [property: JsonPropertyName("players")] List<PlayerUpdateRequest> Players
 );

    public sealed record PlayerUpdateRequest(
     [property: JsonPropertyName("rowNumber")] int? RowNumber,
     [property: JsonPropertyName("barcode")] string Barcode,
     [property: JsonPropertyName("firstName")] string FirstName,
     [property: JsonPropertyName("lastName")] string LastName,
     [property: JsonPropertyName("jerseyNumber")] string JerseyNumber,
     [property: JsonPropertyName("ageGroup")] string AgeGroup,
     [property: JsonPropertyName("team")] string Team,
     [property: JsonPropertyName("mainEventCode")] string MainEventCode,
     [property: JsonPropertyName("eventCode")] string EventCode,
     [property: JsonPropertyName("updated")] bool Updated,
     [property: JsonPropertyName("photographed")] bool Photographed,
     [property: JsonPropertyName("parentPhone")] string ParentPhone,
     [property: JsonPropertyName("stationId")] string StationId,
     [property: JsonPropertyName("messageType")] string MessageType,
     [property: JsonPropertyName("customerStationID")] string CustomerStationId
 );
}
