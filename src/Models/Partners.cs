using System.Text.Json.Serialization;

namespace DalveTro.Models;

public class Partners
{
    public string? TenantID { get; set; }
    public string? TenantInitials { get; set; }
    public string? TenantName { get; set; }
    public string? ZALDEVIAKey { get; set; }
    public string? Type { get; set; }
    public int? Event { get; set; }
    /// <summary>
    /// The JSON key contains a space, "Season Pass"; other properties map by their own names.
    /// </summary>
    [JsonPropertyName("Season Pass")]

    public int? SeasonPass { get; set; }

    /// <summary>The pages this partner may open, by name (Tether, GetOrders, AutoPrint, ...).</summary>
    public List<string>? Pages { get; set; }
}
