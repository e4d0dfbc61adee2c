/*
 * Three text-matching modes, stored by name in JSON, with Description labels such as "Doesn't
 * Contain" for DoesNotContain.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalveTro.ViewModels
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MatchType
    {
        [Description("Contains")]
        Contains,
        [Description("Doesn't Contain")]
        DoesNotContain,
        [Description("Exactly Matches")]
        ExactlyMatches
    }
}
