namespace DalveTro.Models;

/// <summary>
/// A printer the system offers. Name is the queue name passed to the print service; a null Name
/// stands for the system's default printer.
/// </summary>
public class PrinterInfo(string? name, string displayName, string? location, bool isOffline, bool isDefault)
{
    public string? Name { get; } = name;
    public string DisplayName { get; } = displayName;
    public string? Location { get; } = location;
    public bool IsOffline { get; } = isOffline;
    public bool IsDefault { get; } = isDefault;

    public string StatusText => string.Join(" · ", new[]
    {
        IsOffline ? "Offline" : "Ready",
        IsDefault ? "System default" : null,
        Location
    }.Where(part => !string.IsNullOrWhiteSpace(part)));

    public static PrinterInfo CreateDefaultPrinterOption() => new(null, "Default System Printer", null, false, false);

    public override string ToString() => DisplayName;
}
