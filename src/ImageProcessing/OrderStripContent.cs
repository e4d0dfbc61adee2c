/*
 * Holds the text values and one boolean flag for a single order strip, set only through object
 * initializers.
 */
namespace DalveTro.ImageProcessing;

/// <summary>
/// As a sealed record, two instances compare equal when every property matches, and
/// with-expressions produce altered copies.
/// </summary>
public sealed record OrderStripContent
{
    public string EventName { get; init; }
    public string OrderDate { get; init; }
    public string CustomerName { get; init; }
    public string Phone { get; init; }
    public string OrderNumber { get; init; }
    public string CopyLabel { get; init; }
    public string PackageName { get; init; }
    public string PackageQuantity { get; init; }
    public string PhotoCode { get; init; }
    public string PhotoTag { get; init; }
    public string OtherPackages { get; init; }
    public string QrText { get; init; }
    public bool IsShip { get; init; }
}
