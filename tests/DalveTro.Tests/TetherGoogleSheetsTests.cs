using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Clients;
using DalveTro.Enums;
using DalveTro.Interfaces;
using DalveTro.Messages;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;

namespace DalveTro.Tests;

/// <summary>A Google Sheet roster from the Sheets stand-in, signed in with a stored (stale) token that is refreshed.</summary>
[Collection("Preferences")]
public class TetherGoogleSheetsTests
{
    [Fact]
    public async Task SheetRosterLoadsAndSavesWithARefreshedSignIn()
    {
        var messenger = TestApp.Get<IMessenger>();
        bool? signedIn = null;
        messenger.Register<GoogleAuthStateChangedMessage>(this, (_, m) => signedIn = m.IsSignedIn);
        var client = TestApp.Get<GoogleSheetsClient>();
        await new FileDataStore(Global.GoogleCredentialDir, true).StoreAsync("user", new TokenResponse
        {
            AccessToken = "expired", RefreshToken = "standin-refresh", ExpiresInSeconds = 60, IssuedUtc = DateTime.UtcNow.AddHours(-2),
        });
        Assert.True(client.CredentialFileExists());
        var service = TestApp.Get<IPlayerPersistanceService>();
        var mode = service.CreateContextSnapshot().DataSourceMode;

        try
        {
            var players = await client.GetPlayersAsync("standin-roster-1");
            Assert.True(signedIn);
            var eli = players.Single(p => p.Barcode == "10002");
            Assert.Equal((2, "U8", true, "Ross_5.jpg"), (eli.RowNumber, eli.AgeGroup, eli.Photographed, eli.PhotoFileName));
            // A row whose trailing cells the API leaves out still reads as a full row.
            Assert.Equal((3, "", ""), players.Where(p => p.LastName == "Stone").Select(p => (p.RowNumber, p.PhotoUrl, p.PhotoSequence)).Single());

            service.SetDataSourceMode(DataSourceMode.GoogleSheets);
            service.SetSelectedGoogleSheet(new Models.PickItem { Id = "standin-roster-1", Name = "Roster" });
            var dana = (await service.LoadPlayersAsync()).Single(p => p.Barcode == "10001");
            var jersey = Random.Shared.Next(10, 99).ToString();
            dana.JerseyNumber = jersey;
            await service.SavePlayerAsync(dana, TimeSpan.FromSeconds(10));
            Assert.Equal(jersey, (await client.GetPlayersAsync("standin-roster-1")).Single(p => p.Barcode == "10001").JerseyNumber);

            // A team rename writes the Team cell alone; the row's other cells stay.
            await service.UpdateTeamNameAsync([dana], "Gold Stars", TimeSpan.FromSeconds(10));
            var renamed = (await client.GetPlayersAsync("standin-roster-1")).Single(p => p.Barcode == "10001");
            Assert.Equal(("Gold Stars", jersey, dana.LastName), (renamed.Team, renamed.JerseyNumber, renamed.LastName));
            await service.UpdateTeamNameAsync([dana], dana.Team, TimeSpan.FromSeconds(10));
        }
        finally
        {
            // The tether page's own source is put back: the service is the page's.
            service.SetSelectedGoogleSheet(null);
            service.SetDataSourceMode(mode);
            await client.SignoutFromGoogle();
            messenger.UnregisterAll(this);
        }

        Assert.False(client.CredentialFileExists());
        Assert.False(signedIn);
    }
}
