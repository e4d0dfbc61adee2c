/*
 * Two order strip layouts, minimal or full order, serialized by name.
 */
using System.Text.Json.Serialization;

namespace DalveTro.ViewModels
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum OrderStripLayout
    {
        Minimal,
        FullOrder
    }
}
