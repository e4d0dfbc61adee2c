/*
 * Builds the state for a printer settings dialog from a PPD document, the queue's current choices
 * and any saved settings. Each selection prefers the saved code, then the queue's current choice,
 * then the PPD default. Every change to the defaults flag, either selection or an option row
 * reruns UpdatePreview. It flags saved values the printer no longer offers, validates through
 * MacPrinterJobOptions.TryBuild, sets the message that gates Apply, and renders an lp command
 * preview. CreateSettings turns the selections back into settings, keeping saved codes where
 * nothing is selected. Apply closes the dialog with this view model, and Cancel closes it with
 * null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveTro.Models;
using DalveTro.Platforms.MacOS.Printing;
using DalveTro.Services;

namespace DalveTro.ViewModels
{
    public partial class PrinterSettingsModalViewModel : ViewModelBase
    {
        private readonly MacPrinterQueueSettings _saved;
        private readonly List<string> _missingIncludedKeys = new();

        [ObservableProperty] private bool usePrinterDefaults;
        [ObservableProperty] private PrinterChoiceItem  selectedPaperSize;
        [ObservableProperty] private PrinterChoiceItem  selectedPaperType;
        [ObservableProperty] private string              previewCommand = string.Empty;
        [ObservableProperty] private string              validationMessage = string.Empty;

        public PrinterSettingsModalViewModel(string printerName, PpdDocument document, IReadOnlyDictionary<string, string> currentChoices, MacPrinterQueueSettings saved)
        {
            // Returns the queue's current value for the key, otherwise the option's DefaultChoice,
            // or null when the option is absent.
            string Current(string key, PpdOption option) => currentChoices.TryGetValue(key, out var value) ? value : option?.DefaultChoice;

            PrinterName = printerName;
            _saved = saved?.Clone();
            // With no saved settings, printer defaults start switched on.
            UsePrinterDefaults = _saved?.UsePrinterDefaults ?? true;

            var paperSizeOption = document.GetOption("PageSize");
            var mediaTypeOption = document.GetOption("MediaType");
            PaperSizes = new ObservableCollection<PrinterChoiceItem>(paperSizeOption?.Choices.Select(x => new PrinterChoiceItem(x)) ?? Array.Empty<PrinterChoiceItem>());
            PaperTypes = new ObservableCollection<PrinterChoiceItem>(mediaTypeOption?.Choices.Select(x => new PrinterChoiceItem(x)) ?? Array.Empty<PrinterChoiceItem>());
            // Select returns null when a saved code is not among the choices. For example, a saved
            // "A4" that is missing from PaperSizes leaves the selection empty, which UpdatePreview
            // then treats as unresolved.
            SelectedPaperSize = Select(PaperSizes, _saved?.PaperSizeCode ?? Current("PageSize", paperSizeOption));
            SelectedPaperType = Select(PaperTypes, _saved?.PaperTypeCode ?? Current("MediaType", mediaTypeOption));

            // Each key in OtherOptionKeys takes its display group from the same position in this
            // array.
            var groups = new[] { "Page setup", "Printer paper size", "Printer paper type", "Borderless" };
            for (var i = 0; i < MacPrinterJobOptions.OtherOptionKeys.Count; i++)
            {
                var key = MacPrinterJobOptions.OtherOptionKeys[i];
                var option = document.GetOption(key);
                // No row is made for an absent or empty option. If the saved settings had included
                // it, the key is recorded so the preview stays unresolved.
                if (option == null || option.Choices.Count == 0)
                {
                    if (_saved?.OtherOptions?.GetValueOrDefault(key)?.Include == true)
                        _missingIncludedKeys.Add(key);
                    continue;
                }

                var row = new PrinterOptionRowViewModel(key, groups[i], option, _saved?.OtherOptions?.GetValueOrDefault(key), Current(key, option));
                row.PropertyChanged += (_, _) => UpdatePreview();
                OtherOptions.Add(row);
            }

            // Builds the first preview once every row is in place.
            UpdatePreview();
        }

        public string PrinterName { get; }
        public ObservableCollection<PrinterChoiceItem> PaperSizes { get; }
        public ObservableCollection<PrinterChoiceItem> PaperTypes { get; }
        public ObservableCollection<PrinterOptionRowViewModel> OtherOptions { get; } = new();

        partial void OnUsePrinterDefaultsChanged(bool value) => UpdatePreview();

        partial void OnSelectedPaperSizeChanged(PrinterChoiceItem value) => UpdatePreview();

        partial void OnSelectedPaperTypeChanged(PrinterChoiceItem value) => UpdatePreview();

        private static PrinterChoiceItem Select(IEnumerable<PrinterChoiceItem> choices, string code)
        {
            var selected = choices.FirstOrDefault(x => x.Code == code);
            if (selected == null && code != null) return null;
            return selected ?? choices.FirstOrDefault();
        }

        private void UpdatePreview()
        {
            // Setting UsePrinterDefaults above triggers this method before the collections are
            // assigned, so it returns early then.
            if (PaperSizes == null || PaperTypes == null) return;
            // Unresolved values only matter when printer defaults are off. They are an empty
            // selection with choices available, an included row with no choice, or a saved key the
            // printer lacks.
            var unresolved = !UsePrinterDefaults &&
                (PaperSizes.Count > 0 && SelectedPaperSize == null ||
                 PaperTypes.Count > 0 && SelectedPaperType == null ||
                 OtherOptions.Any(x => x.Include && x.SelectedChoice == null) ||
                 _missingIncludedKeys.Count > 0);
            IReadOnlyList<KeyValuePair<string, string>> options = Array.Empty<KeyValuePair<string, string>>();
            string error = null;
            // TryBuild is skipped when values are unresolved, so options stays empty.
            var ok = !unresolved && MacPrinterJobOptions.TryBuild(CreateSettings(), out options, out error);
            ValidationMessage = unresolved ? "A saved option is unavailable for this printer. Select valid values or use printer defaults." : error ?? string.Empty;
            // CanApply reads ValidationMessage, so the command must re-query after it changes.
            ApplyCommand.NotifyCanExecuteChanged();

            var parts = new List<string> { "lp", "-d", Quote(PrinterName) };
            // On failure, the preview is just lp -d 'printer' <FILE>.
            foreach (var option in ok ? options : Array.Empty<KeyValuePair<string, string>>())
            {
                parts.Add("-o");
                parts.Add(Quote(option.Key + "=" + option.Value));
            }
            parts.Add("<FILE>");
            PreviewCommand = string.Join(" ", parts);
        }

        /// <summary>
        /// Uses POSIX shell single quoting: it's becomes 'it'\''s'.
        /// </summary>
        private static string Quote(string value) => "'" + value.Replace("'", "'\\''") + "'";

        public MacPrinterQueueSettings CreateSettings()
        {
            var settings = _saved?.Clone() ?? new MacPrinterQueueSettings();
            settings.UsePrinterDefaults = UsePrinterDefaults;
            // When using defaults with nothing selected, the saved code is kept. Otherwise an
            // empty selection clears it.
            settings.PaperSizeCode = SelectedPaperSize?.Code ?? (UsePrinterDefaults ? _saved?.PaperSizeCode : null);
            settings.PaperTypeCode = SelectedPaperType?.Code ?? (UsePrinterDefaults ? _saved?.PaperTypeCode : null);
            // Rows with no choice fall back to the saved choice code for that keyword.
            foreach (var option in OtherOptions)
                settings.OtherOptions[option.Keyword] = new MacPrinterOptionSelection { Include = option.Include, ChoiceCode = option.SelectedChoice?.Code ?? _saved?.OtherOptions?.GetValueOrDefault(option.Keyword)?.ChoiceCode };
            return settings;
        }

        /// <summary>
        /// With printer defaults on, Apply stays enabled even when a validation message is shown.
        /// </summary>
        private bool CanApply() => UsePrinterDefaults || string.IsNullOrEmpty(ValidationMessage);

        [RelayCommand(CanExecute = nameof(CanApply))]
        private void Apply() => DialogHost.Instance.Close(this);

        [RelayCommand]
        private void Cancel() => DialogHost.Instance.Close<PrinterSettingsModalViewModel>(null);
    }
}
