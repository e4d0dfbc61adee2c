/*
 * Maps one print order from the Templified API's JSON, with snake_case field names set by
 * attribute on each property.
 */
using System.Text.Json.Serialization;

namespace DalveTro.Models.Templified;

/// <summary>One print order of the Templified API: a picture to print through the package its name matches.</summary>
public sealed class TemplifiedPrintOrder
{
    /// <summary>
    /// Left as an empty string, never null, when the JSON has no print_id.
    /// </summary>
    [JsonPropertyName("print_id")] public string PrintId { get; set; } = string.Empty;
    [JsonPropertyName("order_number")] public string? OrderNumber { get; set; }
    [JsonPropertyName("package_name")] public string? PackageName { get; set; }
    /// <summary>
    /// One copy when the JSON has no quantity field, since deserialising keeps the initial value.
    /// </summary>
    [JsonPropertyName("quantity")] public int Quantity { get; set; } = 1;
    [JsonPropertyName("image_url")] public string? ImageUrl { get; set; }
    [JsonPropertyName("file_name")] public string? FileName { get; set; }
    [JsonPropertyName("customer_name")] public string? CustomerName { get; set; }
    [JsonPropertyName("main_event_id")] public string? MainEventId { get; set; }
    [JsonPropertyName("routing_code")] public string? RoutingCode { get; set; }
    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; set; }
}
