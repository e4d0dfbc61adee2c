/*
 * Builds one row of printer option settings from a PPD option. Its choices are wrapped for
 * display, and the Include flag and selected choice start from a saved selection, the printer's
 * current code or the PPD default.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveTro.Models;
using DalveTro.Platforms.MacOS.Printing;

namespace DalveTro.ViewModels;

public sealed class PrinterChoiceItem
{
    public PrinterChoiceItem(PpdChoice choice)
    {
        Code = choice.Code;
        DisplayName = choice.DisplayName;
    }

    public string Code { get; }
    public string DisplayName { get; }
}

public partial class PrinterOptionRowViewModel : ObservableObject
{
    public PrinterOptionRowViewModel(
        string keyword,
        string label,
        PpdOption option,
        MacPrinterOptionSelection? saved,
        string? currentCode)
    {
        Keyword = keyword;
        Label = label;
        Choices = new ObservableCollection<PrinterChoiceItem>(option.Choices.Select(x => new PrinterChoiceItem(x)));

        // Nothing is included unless a saved selection says so.
        Include = saved?.Include ?? false;

        // The saved choice code wins, then the current code, then the PPD default.
        string? code = saved?.ChoiceCode ?? currentCode ?? option.DefaultChoice;
        // A code not among the choices selects the first choice only when nothing was saved; with
        // a saved selection, such as a saved code no longer offered, the selection stays null.
        SelectedChoice = Choices.FirstOrDefault(x => x.Code == code) ?? (saved is null ? Choices.FirstOrDefault() : null);
    }

    public string Keyword { get; }
    public string Label { get; }
    public ObservableCollection<PrinterChoiceItem> Choices { get; }

    [ObservableProperty]
    private bool include;

    [ObservableProperty]
    private PrinterChoiceItem? selectedChoice;
}
