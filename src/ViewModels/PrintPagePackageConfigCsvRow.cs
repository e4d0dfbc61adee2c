/*
 * Holds one print package's settings as a flat row of strings and booleans, so that option choices
 * are kept as enum member names rather than typed values.
 */
using System.Text.Json;
using CsvHelper.Configuration.Attributes;

namespace DalveTro.ViewModels
{
    public class PrintPagePackageConfigCsvRow
    {
        public bool IsEnabled { get; set; }
        public string PackageName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to the enum member's name text, so a new row reads "NoText" and any other value
        /// must parse back to that enum's names.
        /// </summary>
        public string SelectedFileNameOption { get; set; } = FileNameOption.NoText.ToString();
        public string DestinationPath { get; set; } = string.Empty;
        public bool AddAdditionalStrip { get; set; }
        public bool IsWatermarkEnabled { get; set; }
        public string WatermarkFilePath { get; set; } = string.Empty;
        public string SelectedOutputOption { get; set; } = OutputOption.DefaultPrinter.ToString();
        public string SelectedPrinterName { get; set; } = string.Empty;
        public string PrinterSettingsJson { get; set; } = string.Empty;
    }

}
