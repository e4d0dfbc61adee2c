using DalveTro.ViewModels;

namespace DalveTro.Interfaces;

/// <summary>Turns a print package's stored driver options into the job options of one printer.</summary>
public interface IPrinterJobOptionsResolver
{
    bool TryResolve(PrintPagePackageConfigViewModel package, string? printerName, out IReadOnlyList<KeyValuePair<string, string>> options);
}
