/*
 * Three output targets, serialized by name. Description labels differ from member names, so
 * DefaultPrinter shows as "Selected Printer" and DefaultPreviewApp as "Preview App".
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalveTro.ViewModels
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum OutputOption
    {
        [Description("Selected Printer")]
        DefaultPrinter,
        [Description("Preview App")]
        DefaultPreviewApp,
        [Description("Folder")]
        Folder

    }
}
