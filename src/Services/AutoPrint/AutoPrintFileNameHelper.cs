/*
 * Finds a path that no existing file occupies by adding a counter before any trailing "_Front" or
 * "_Back" marker. For example, if "scan_Front.png" exists, it tries "scan-1_Front.png", then
 * "scan-2_Front.png", and so on.
 */
namespace DalveTro.Services.AutoPrint;

internal static class AutoPrintFileNameHelper
{
    private const string FrontSuffix = "_Front";
    private const string BackSuffix = "_Back";

    public static string GetNextFileName(string filePath)
    {
        string extension = Path.GetExtension(filePath);
        string directory = Path.GetDirectoryName(filePath) ?? string.Empty;
        string fileNameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
        // The suffix is sliced from the real name, so its original casing is kept in every
        // candidate.
        string duplexSuffix = GetDuplexSuffix(fileNameWithoutExt);
        string baseName = duplexSuffix.Length > 0
            ? fileNameWithoutExt[..^duplexSuffix.Length]
            : fileNameWithoutExt;
        string prefix = Path.Combine(directory, baseName);
        int count = 0;
        var newPath = filePath;
        // A path that does not exist yet is returned unchanged, with no counter.
        while (File.Exists(newPath))
        {
            count++;
            newPath = $"{prefix}-{count}{duplexSuffix}{extension}";
        }

        return newPath;
    }

    private static string GetDuplexSuffix(string baseName)
    {
        if (baseName.EndsWith(FrontSuffix, StringComparison.OrdinalIgnoreCase))
        {
            return baseName[^FrontSuffix.Length..];
        }

        if (baseName.EndsWith(BackSuffix, StringComparison.OrdinalIgnoreCase))
        {
            return baseName[^BackSuffix.Length..];
        }

        return string.Empty;
    }
}
