namespace DalveTro.Services.AutoPrint;

/// <summary>A step of one order's processing; Status is the text the queue row shows.</summary>
public sealed record AutoPrintOrderProgress(string OrderKey, string Status, string? Detail = null);
