/*
 * Data shape for an order: buyer contact and event fields, status values, and a list of packages.
 * Each package has a quantity, a player name and jersey, and its images, each with a name, path
 * and display location. The lists and most fields are nullable, so readers must check for null
 * before walking from an order to its images.
 */
namespace DalveTro.Models;

public class Order
{
    public int OrderId { get; set; }
    public string? InvoiceNumber { get; set; }
    public string? MainEventID { get; set; }
    public string? MainEventCode { get; set; }
    public string? MainEventName { get; set; }
    public DateTime? TransactionDate { get; set; }
    public string? EmailAddress { get; set; }
    public string? Phone { get; set; }
    public string? SecondaryPhone { get; set; }
    public string? LastName { get; set; }
    public string? FirstName { get; set; }
    public bool Flag { get; set; }
    public string? Status { get; set; }
    public bool IsShip { get; set; }
    public int OrderStatusID { get; set; }
    public int? Fulfillment { get; set; }
    public int PhotoRelease { get; set; }
    /// <summary>
    /// Null here is distinct from an empty list; both can mean the order has no packages.
    /// </summary>
    public List<Package>? Packages { get; set; }
}

public class Package
{
    public string? Name { get; set; }
    public int Quantity { get; set; }
    public int PackageID { get; set; }
    public string? PlayerName { get; set; }
    public string? PlayerJersey { get; set; }
    public List<Image>? Images { get; set; }
}

public class Image
{
    public string? ImageName { get; set; }
    public string? ImagePath { get; set; }
    public string? DisplayLocation { get; set; }
}
