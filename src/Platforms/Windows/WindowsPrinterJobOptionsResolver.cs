/*
 * Resolves printer job options on Windows by always succeeding with an empty list, whatever
 * package or printer is given.
 */
using System.Collections.Generic;
using DalveTro.Interfaces;
using DalveTro.ViewModels;

namespace DalveTro.Platforms.Windows;

public sealed class WindowsPrinterJobOptionsResolver : IPrinterJobOptionsResolver
{
    public bool TryResolve(PrintPagePackageConfigViewModel package, string? printerName, out IReadOnlyList<KeyValuePair<string, string>> options)
    {
        options = [];
        return true;
    }
}
