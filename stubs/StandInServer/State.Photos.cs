// Stand-in for the GF web API's orders (Get Orders): the orders of a main event with their
// packages and images, and each order's fulfilment. Seeded in code below; kept in memory only.
namespace StandInServer;

public sealed class Order
{
    public int OrderId { get; set; }
    public string InvoiceNumber { get; set; } = "";
    public string MainEventID { get; set; } = "";
    public string MainEventCode { get; set; } = "";
    public string MainEventName { get; set; } = "";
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
    /// <summary>Null or 0: not fulfilled yet.</summary>
    public int? Fulfillment { get; set; }
    public int PhotoRelease { get; set; }
    public List<OrderPackage>? Packages { get; set; }
}

public sealed class OrderPackage
{
    public string? Name { get; set; }
    public int Quantity { get; set; }
    public int PackageID { get; set; }
    public string? PlayerName { get; set; }
    public string? PlayerJersey { get; set; }
    public List<OrderImage>? Images { get; set; }
}

public sealed class OrderImage
{
    public string? ImageName { get; set; }
    /// <summary>S3 key (and local path under the photo storage folder) of the thumbnail.</summary>
    public string? ImagePath { get; set; }
    public string? DisplayLocation { get; set; }
}

public sealed partial class State
{
    public List<Order> Orders { get; set; } = new();

    /// <summary>
    /// Seeds main event 503 of tenant T100, whose code "5030" is the first 4 digits of its invoice
    /// numbers (as Get Order expects), with three orders: 50300101 (one package, two images),
    /// 50300102 (two packages, photo release) and 50300103 (already fulfilled). Image keys are
    /// Events/T100/5030/&lt;event&gt;/Thumbs/DT_&lt;event&gt;_&lt;photo&gt;.jpg; start-standins.sh puts a
    /// JPEG at each one's HiRes key.
    /// </summary>
    public void SeedPhotos()
    {
        if (MainEvents.Any(m => m.Info.MainEventID == "503")) return;
        const string id = "503", code = "5030", name = "Summer Showcase 2025";
        MainEvents.Add(new StoredMainEvent
        {
            TenantID = "T100",
            Info = new MainEvent
            {
                MainEventID = id, MainEventCode = code, MainEventName = name, MainEventLocation = "Lakeside Fields",
                MainEventDisplayName = name + " - Lakeside Fields",
            },
            Events =
            [
                new Event { EventID = 5031, EventCode = "5031", AgeGroup = "U12", ImageCount = 12, TeamName1 = "Gold Lions",
                    PG = "PG2", MainEventCode = code, Active = true, ZALDEVIAStatus = "highres uploaded", StatusCode = 2 },
                new Event { EventID = 5032, EventCode = "5032", AgeGroup = "U14", ImageCount = 8, TeamName1 = "Teal Tigers",
                    TeamName2 = "Navy Knights", IsVersus = "Y", PG = "PG2", MainEventCode = code, Active = true,
                    ZALDEVIAStatus = "highres uploaded", StatusCode = 2 },
            ],
        });

        static OrderImage Img(string ev, string photo) => new()
        {
            ImageName = $"DT_{ev}_{photo}.jpg", ImagePath = $"Events/T100/5030/{ev}/Thumbs/DT_{ev}_{photo}.jpg", DisplayLocation = "1",
        };
        Order NewOrder(int orderId, string invoice, string first, string last, int? fulfillment, int photoRelease, List<OrderPackage> packages) => new()
        {
            OrderId = orderId, InvoiceNumber = invoice, MainEventID = id, MainEventCode = code, MainEventName = name,
            TransactionDate = new DateTime(2025, 6, 14, 10, 30, 0), EmailAddress = $"{first.ToLowerInvariant()}@example.com",
            Phone = "555-0100", FirstName = first, LastName = last, Status = "Paid", OrderStatusID = 2,
            Fulfillment = fulfillment, PhotoRelease = photoRelease, Packages = packages,
        };
        Orders.AddRange(
        [
            NewOrder(9101, "50300101", "Ava", "Stone", null, 0,
                [new() { Name = "Digital Pack", Quantity = 1, PackageID = 7, PlayerName = "Ava Stone", PlayerJersey = "12",
                    Images = [Img("5031", "0001"), Img("5031", "0002")] }]),
            NewOrder(9102, "50300102", "Ben", "Ortiz", 0, 1,
                [new() { Name = "Print 5x7", Quantity = 2, PackageID = 8, PlayerName = "Ben Ortiz", PlayerJersey = "4",
                    Images = [Img("5032", "0003")] },
                 new() { Name = "Team Print", Quantity = 1, PackageID = 9, PlayerName = "", Images = [Img("5032", "0004")] }]),
            NewOrder(9103, "50300103", "Cleo", "Park", 1, 0,
                [new() { Name = "Digital Pack", Quantity = 1, PackageID = 7, PlayerName = "Cleo Park", PlayerJersey = "9",
                    Images = [Img("5031", "0005")] }]),
        ]);
    }
}
