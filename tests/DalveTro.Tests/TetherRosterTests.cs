/*
 * Tests roster changes on the tether page and in the persistence service. TempCsv writes the
 * two-player CSV that TetherPage loads; OpenRedHawksAsync narrows the page to Ana's team, and
 * RunWithDialog starts a command, answers its dialog and waits for it to finish. The first two
 * tests check the page and the CSV file after Add Player and Edit Team Name. The last one works
 * directly on IPlayerPersistanceService with the main-event source and restores the previous mode
 * afterwards.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using CommunityToolkit.Mvvm.Input;
using DalveTro.Clients;
using DalveTro.Enums;
using DalveTro.Exceptions;
using DalveTro.Helpers;
using DalveTro.Interfaces;
using DalveTro.Models;
using DalveTro.Services;
using DalveTro.ViewModels;

namespace DalveTro.Tests;

/// <summary>
/// The tether roster: the page's Add Player and Edit Team Name on a CSV roster, and the program's
/// roster service on a GF main event (stand-in).
/// </summary>
[Collection("Preferences")]
public class TetherRosterTests
{
    internal static string TempCsv()
    {
        // Each call gets its own temp directory; TetherPage's dispose deletes that whole
        // directory.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "roster.csv");
        // A header and two players in different age groups and teams: Ana (U10, Red Hawks, not
        // photographed) and Ben (U8, Blue Sharks, photographed, file Ortiz_9.jpg, sequence 2).
        File.WriteAllLines(path,
        [
            "Barcode,First,Last,Jersey,Age,Team,MainEvent,Event,Location,Updated,Photographed,PhotoUrl,FileName,Sequence",
            "0001,Ana,Lee,7,U10,Red Hawks,SPRING25,1001,Riverside Park,,No,,,",
            "0002,Ben,Ortiz,9,U8,Blue Sharks,SPRING25,1002,Riverside Park,,Yes,,Ortiz_9.jpg,2",
        ]);
        return path;
    }

    /// <summary>The page grouped by team, Ana's team (U10, Red Hawks) chosen.</summary>
    private static async Task<TetherPage> OpenRedHawksAsync()
    {
        var page = await TetherPage.OpenAsync();
        // In the grouped view, choosing U10 and Red Hawks leaves Ana as the only player shown,
        // which is the count of 1 that is waited for.
        page.Vm.FlattenPlayerList = false;
        page.Vm.SelectedAgeGroup = "U10";
        page.Vm.SelectedTeam = "Red Hawks";
        await TetherPage.Until(() => page.Vm.PlayerItemsCollection.Count == 1 && !page.Vm.IsBusy);
        return page;
    }

    /// <summary>Runs a page command that asks in the program's dialog host; <paramref name="answer"/> answers the dialog's view model.</summary>
    private static async Task RunWithDialog<T>(IAsyncRelayCommand command, Action<T> answer)
    {
        // Not awaited yet: the command stays pending until its dialog is answered.
        var run = command.ExecuteAsync(null);
        await TestWait.Until(() => DialogHost.Instance.IsDialogOpen);
        // The dialog's view model is taken from the DataContext of the first control under the
        // dialog host that carries a T.
        answer(DialogHost.Instance.GetLogicalDescendants().OfType<Control>().Select(c => c.DataContext).OfType<T>().First());
        // Waiting through TetherPage.Until fails on an error box opened after saving; the await
        // then rethrows anything the command threw.
        await TetherPage.Until(() => run.IsCompleted);
        await run;
    }

    [AvaloniaFact]
    public async Task AddPlayerPutsTheNewPlayerInTheTeamAndTheCsvWithTheNextBarcode()
    {
        await using var page = await OpenRedHawksAsync();
        var vm = page.Vm;

        await RunWithDialog<AddNewPlayerViewModel>(vm.AddNewPlayerCommand, dialog =>
        {
            // The dialog is prefilled from the selected team and Ana's main event and event.
            Assert.Equal(("U10", "Red Hawks", "SPRING25", "1001"), (dialog.AgeGroup, dialog.Team, dialog.MainEventCode, dialog.EventCode));
            (dialog.FirstName, dialog.LastName, dialog.Jersey) = ("Cal", "Moss", "12");
            dialog.SaveCommand.Execute(null);
        });

        // The new player appears in the team's list and becomes the selected player.
        var cal = Assert.Single(vm.PlayerItemsCollection, p => p.LastName == "Moss");
        Assert.Same(cal, vm.SelectedPlayer);
        // The next barcode after 0001 and 0002 is 0003.
        var stored = (await TestApp.Get<CsvFileClient>().GetAllPlayersDataAsync(page.Csv)).Single(p => p.Barcode == "0003");
        Assert.Equal((cal.RowNumber, cal.Barcode, "Cal", "Moss", "12", "Red Hawks", "1001"),
            (stored.RowNumber, stored.Barcode, stored.FirstName, stored.LastName, stored.JerseyNumber, stored.Team, stored.EventCode));
    }

    [AvaloniaFact]
    public async Task EditTeamNameRenamesTheTeamOnThePageAndInTheCsv()
    {
        await using var page = await OpenRedHawksAsync();
        var vm = page.Vm;

        await RunWithDialog<EditTeamNameViewModel>(vm.EditTeamNameCommand, dialog =>
        {
            Assert.Equal("Red Hawks", dialog.TeamName);
            // The trailing space is trimmed before the new name shows on the page.
            dialog.TeamName = "Red Falcons ";
            dialog.SaveCommand.Execute(null);
        });

        Assert.Equal("Red Falcons", vm.SelectedTeam);
        // Only one team remains listed; Blue Sharks, in U8, is not in this list.
        Assert.Equal(["Red Falcons"], vm.TeamCollection);
        Assert.Equal("Red Falcons", vm.PlayerItemsCollection.Single().Team);
        // The CSV keeps its row order, and Ben's row is unchanged.
        Assert.Equal(["Red Falcons", "Blue Sharks"], (await TestApp.Get<CsvFileClient>().GetAllPlayersDataAsync(page.Csv)).Select(p => p.Team));

        // A search that hides the team's players: the rename still reaches the whole team.
        vm.SearchText = "Zz";
        await TetherPage.Until(() => vm.PlayerItemsCollection.Count == 0);
        await RunWithDialog<EditTeamNameViewModel>(vm.EditTeamNameCommand, dialog =>
        {
            dialog.TeamName = "Red Hawks";
            dialog.SaveCommand.Execute(null);
        });
        // Ana's row is renamed even though the search showed no players.
        Assert.Equal(["Red Hawks", "Blue Sharks"], (await TestApp.Get<CsvFileClient>().GetAllPlayersDataAsync(page.Csv)).Select(p => p.Team));
    }

    [Fact]
    public async Task MainEventRosterAddsAndSavesThroughTheGfApiAndAnUnknownRowIsAPermanentError()
    {
        await TestApp.Get<GFApiClient>().GetPartner("demo-key-0001");
        var service = TestApp.Get<IPlayerPersistanceService>();
        var mode = service.CreateContextSnapshot().DataSourceMode;
        service.SetDataSourceMode(DataSourceMode.MainEvent);
        try
        {
            // SPRING25 is picked from the freshly fetched list of main events.
            service.SetSelectedMainEvent((await service.RefreshMainEventsAsync()).Single(m => m.MainEventCode == "SPRING25"));

            // The call returns the row number the server assigned to the new player.
            var row = await service.AddNewPlayerAsync(new PlayerItem { FirstName = "Gus", LastName = "Tate", AgeGroup = "U12", Team = "Green Foxes", MainEventCode = "SPRING25", EventCode = "1001" });
            // The server numbers the row and derives the barcode from it.
            var stored = (await service.LoadPlayersAsync()).Single(p => p.RowNumber == row);
            // D4 pads the row number to four digits: row 4 gives barcode "0004".
            Assert.Equal((row.ToString("D4"), "Tate"), (stored.Barcode, stored.LastName));

            stored.JerseyNumber = "31";
            await service.SavePlayerAsync(stored, TimeSpan.FromSeconds(5));
            Assert.Equal("31", (await service.LoadPlayersAsync()).Single(p => p.RowNumber == row).JerseyNumber);

            // A row the server does not have: a permanent error, not one to queue for later.
            var notFound = await Assert.ThrowsAsync<PlayerPersistenceException>(() =>
                service.SavePlayerAsync(new PlayerItem { RowNumber = 9999, LastName = "Nobody" }, TimeSpan.FromSeconds(5)));
            // The exception's classification is NotFound for a row the server does not have.
            Assert.Equal(ErrorKind.NotFound, notFound.Classification.Kind);
            // IsTransient on the upload processor answers false for NotFound.
            Assert.False(TetherPhotoUploadJobProcessor.IsTransient(notFound.Classification.Kind));
        }
        finally
        {
            // The tether page's own source is put back: the service is the page's.
            service.SetSelectedMainEvent(null);
            // This sits in finally, so the mode comes back even when an assertion fails.
            service.SetDataSourceMode(mode);
        }
    }
}
