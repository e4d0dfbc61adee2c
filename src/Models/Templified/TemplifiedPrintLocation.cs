using System.Text.Json.Serialization;

namespace DalveTro.Models.Templified;

/// <summary>A Templified print location; its routing code selects the print orders sent there.</summary>
public sealed class TemplifiedPrintLocation
{
    [JsonPropertyName("routing_code")] public string RoutingCode { get; set; } = string.Empty;
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;

    public override string ToString() => Name;
}
