/*
 * Two auto-print rule sources. The JsonStringEnumConverter attribute makes System.Text.Json write
 * and read them by name, such as "Templified", not as 0 or 1.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Collections;
using Avalonia.Media.Imaging;
using MetadataExtractor;
using System.Net.Http;
using System.Runtime.Intrinsics.X86;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalveTro.ViewModels
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum AutoPrintRuleSource
    {
        AlroVik,
        Templified
    }
}
