/*
 * Lists the printers on offer and prints either a photo file or encoded image bytes with their
 * MIME type, reporting success as a bool.
 */
using DalveTro.Models;

namespace DalveTro.Interfaces;

public interface IPhotoPrintService
{
    Task<IReadOnlyList<PrinterInfo>> GetAvailablePrintersAsync(CancellationToken cancellationToken = default);
    bool Print(string photoFilePath, string? printerName = null, IReadOnlyList<KeyValuePair<string, string>>? jobOptions = null);
    bool Print(byte[] imageBytes, string mimeType, string? documentName = null, string? printerName = null, IReadOnlyList<KeyValuePair<string, string>>? jobOptions = null);
}
