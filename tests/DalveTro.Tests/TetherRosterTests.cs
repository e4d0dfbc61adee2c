using DalveTro.Clients;
using DalveTro.Enums;
using DalveTro.Exceptions;
using DalveTro.Extensions;
using DalveTro.Helpers;
using DalveTro.Interfaces;
using DalveTro.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace DalveTro.Tests;

/// <summary>The tether roster through the program's IPlayerPersistanceService: CSV, GF main event (stand-in), errors.</summary>
[Collection("Preferences")]
public class TetherRosterTests
{
    internal const string Header = "Barcode,First,Last,Jersey,Age,Team,MainEvent,Event,Location,Updated,Photographed,PhotoUrl,FileName,Sequence";

    /// <summary>
    /// A roster service made from the program's parts, its GF client signed in with the seed key;
    /// its own instance, so the roster source it is set to is not the tether page's.
    /// </summary>
    internal static async Task<IPlayerPersistanceService> SignedInRoster()
    {
        await TestApp.Get<GFApiClient>().GetPartner("demo-key-0001");
        return ActivatorUtilities.CreateInstance<PlayerPersistanceService>(TestApp.Services);
    }

    /// <summary>A GF client whose every request goes to a closed port (9) of this machine: the server is not there.</summary>
    private sealed class NoServer : IHttpClientFactory
    {
        private sealed class ToPort9() : DelegatingHandler(new SocketsHttpHandler())
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                request.RequestUri = new UriBuilder(request.RequestUri!) { Host = "127.0.0.1", Port = 9 }.Uri;
                return base.SendAsync(request, cancellationToken);
            }
        }

        public HttpClient CreateClient(string name) => new(new ToPort9());
    }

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
        var service = await SignedInRoster();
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
        var service = await SignedInRoster();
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
        var service = await SignedInRoster();
        var mainEvent = new Models.MainEvents { MainEventID = "501", MainEventCode = "SPRING25" };
        service.SetDataSourceMode(DataSourceMode.MainEvent);
        service.SetSelectedMainEvent(mainEvent);
        var player = new Models.PlayerItem { RowNumber = 9999, LastName = "Nobody" };

        // A row the server does not have: a permanent error, not one to queue for later.
        var notFound = await Assert.ThrowsAsync<PlayerPersistenceException>(() => service.SavePlayerAsync(player, TimeSpan.FromSeconds(5)));
        Assert.Equal(ErrorKind.NotFound, notFound.Classification.Kind);
        Assert.False(TetherPhotoUploadJobProcessor.IsTransient(notFound.Classification.Kind));

        // No server at all: a network error, which the page queues and then works offline. The service is made
        // by hand here, as the container would, but with a GF client that reaches no server.
        var offlineService = new PlayerPersistanceService(TestApp.Get<CsvFileClient>(), TestApp.Get<GoogleSheetsClient>(),
            new GFApiClient(new NoServer()), NullLogger<PlayerPersistanceService>.Instance);
        offlineService.SetDataSourceMode(DataSourceMode.MainEvent);
        offlineService.SetSelectedMainEvent(mainEvent);
        var offline = await Assert.ThrowsAsync<PlayerPersistenceException>(() => offlineService.SavePlayerAsync(player, TimeSpan.FromSeconds(5)));
        Assert.Equal(ErrorKind.NetworkConnection, offline.Classification.Kind);
        Assert.True(TetherPhotoUploadJobProcessor.IsTransient(offline.Classification.Kind));
    }

    [Fact]
    public void AgeGroupsSortNaturally() =>
        Assert.Equal(["Adults", "U8", "u9", "U10", "U12"], new[] { "U10", "U8", "Adults", "U12", "u9" }.NaturalSort());
}
