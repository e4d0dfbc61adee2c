/*
 * Five text and graphic options for output, serialized by name through JsonStringEnumConverter.
 * Each Description attribute carries a display label that can differ from the member name; for
 * example, GraphicsOnly shows as "Graphic Only".
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalveTro.ViewModels
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum FileNameOption
    {
        [Description("No Text")]
        NoText,
        [Description("Add File Name")]
        AddFileName,
        [Description("Add Path & File Name")]
        AddPathAndFileName,
        [Description("Graphic Only")]
        GraphicsOnly,
        [Description("Graphic & File Name")]
        GraphicsAndFileName
    }
}
