using DalveTro.Clients;
using DalveTro.Enums;
using DalveTro.Exceptions;
using DalveTro.Extensions;
using DalveTro.Helpers;
using DalveTro.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace DalveTro.Tests;

/// <summary>The tether roster through PlayerPersistanceService: CSV, GF main event (stand-in), errors.</summary>
[Collection("Preferences")]
public class TetherRosterTests
{
    internal const string Header = "Barcode,First,Last,Jersey,Age,Team,MainEvent,Event,Location,Updated,Photographed,PhotoUrl,FileName,Sequence";

    internal static IHttpClientFactory Http() =>
        new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

    internal static async Task<GFApiClient> SignedInGf()
    {
        var gf = new GFApiClient(Http());
        await gf.GetPartner("demo-key-0001");
        return gf;
    }

    internal static PlayerPersistanceService Service(GFApiClient gf) =>
        new(new CsvFileClient(NullLogger<CsvFileClient>.Instance), new GoogleSheetsClient(Http(), new CommunityToolkit.Mvvm.Messaging.StrongReferenceMessenger()),
            gf, NullLogger<PlayerPersistanceService>.Instance);

    internal static string TempCsv()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "roster.csv");
        File.WriteAllLines(path,
        [
            Header,
            "0001,Ana,Lee,7,U10,Red Hawks,SPRING25,1001,Riverside Park,,No,,,",
            "0002,Ben,Ortiz,9,U8,Blue Sharks,SPRING25,1002,Riverside Park,,Yes,,Ortiz_9.jpg,2",
        ]);
        return path;
    }

    [Fact]
    public async Task CsvRosterEditIsSaved()
    {
        var csv = TempCsv();
        var service = Service(await SignedInGf());
        service.SetDataSourceMode(DataSourceMode.LocalCsv);
        service.SetLocalCsvFile(csv);

        var ben = (await service.LoadPlayersAsync()).Single(p => p.LastName == "Ortiz");
        ben.JerseyNumber = "23";
        ben.Team = "Green Foxes";
        await service.SavePlayerAsync(ben, TimeSpan.FromSeconds(5));

        var reloaded = await service.LoadPlayersAsync();
        Assert.Equal(("23", "Green Foxes", true), reloaded.Where(p => p.Barcode == "0002").Select(p => (p.JerseyNumber, p.Team, p.Photographed)).Single());
        Assert.Equal("7", reloaded.Single(p => p.Barcode == "0001").JerseyNumber);
        Assert.Equal("0002", await service.GetLastBarcodeAsync());
    }

    [Fact]
    public async Task MainEventRosterLoadsAndSavesThroughTheGfApi()
    {
        var gf = await SignedInGf();
        var service = Service(gf);
        service.SetDataSourceMode(DataSourceMode.MainEvent);
        service.SetSelectedMainEvent((await service.RefreshMainEventsAsync()).Single(m => m.MainEventCode == "SPRING25"));

        var added = new Models.PlayerItem { FirstName = "Gus", LastName = "Tate", AgeGroup = "U12", Team = "Green Foxes", MainEventCode = "SPRING25", EventCode = "1001" };
        var row = await service.AddNewPlayerAsync(added);
        // The server numbers the row and derives the barcode from it.
        var stored = (await service.LoadPlayersAsync()).Single(p => p.RowNumber == row);
        Assert.Equal((row.ToString("D4"), "Tate"), (stored.Barcode, stored.LastName));

        stored.JerseyNumber = "31";
        await service.SavePlayerAsync(stored, TimeSpan.FromSeconds(5));
        Assert.Equal("31", (await service.LoadPlayersAsync()).Single(p => p.RowNumber == row).JerseyNumber);
    }

    [Fact]
    public async Task TransientSaveErrorIsClassifiedForTheOfflineQueue()
    {
        var gf = await SignedInGf();
        var service = Service(gf);
        service.SetDataSourceMode(DataSourceMode.MainEvent);
        service.SetSelectedMainEvent(new Models.MainEvents { MainEventID = "501", MainEventCode = "SPRING25" });
        var player = new Models.PlayerItem { RowNumber = 9999, LastName = "Nobody" };

        // A row the server does not have: a permanent error, not one to queue for later.
        var notFound = await Assert.ThrowsAsync<PlayerPersistenceException>(() => service.SavePlayerAsync(player, TimeSpan.FromSeconds(5)));
        Assert.Equal(ErrorKind.NotFound, notFound.Classification.Kind);
        Assert.False(TetherPhotoUploadJobProcessor.IsTransient(notFound.Classification.Kind));

        // No server at all: a network error, which the page queues and then works offline.
        var url = Environment.GetEnvironmentVariable("DALVETRO_GF_API_URL");
        Environment.SetEnvironmentVariable("DALVETRO_GF_API_URL", "http://127.0.0.1:9/gf/api/");
        try
        {
            var offline = await Assert.ThrowsAsync<PlayerPersistenceException>(() => service.SavePlayerAsync(player, TimeSpan.FromSeconds(5)));
            Assert.Equal(ErrorKind.NetworkConnection, offline.Classification.Kind);
            Assert.True(TetherPhotoUploadJobProcessor.IsTransient(offline.Classification.Kind));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DALVETRO_GF_API_URL", url);
        }
    }

    [Fact]
    public void AgeGroupsSortNaturally() =>
        Assert.Equal(["Adults", "U8", "u9", "U10", "U12"], new[] { "U10", "U8", "Adults", "U12", "u9" }.NaturalSort());
}
