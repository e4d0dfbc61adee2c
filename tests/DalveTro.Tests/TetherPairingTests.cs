using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using DalveTro.Clients;
using DalveTro.ViewModels;
using Microsoft.AspNetCore.SignalR.Client;

namespace DalveTro.Tests;

/// <summary>The page paired with the web check-in through the queue hub stand-in.</summary>
[Collection("Preferences")]
public class TetherPairingTests
{
    [AvaloniaFact]
    public async Task CheckInMessageSelectsTheQueuedPlayerAndTheRosterIsSentWhenAsked()
    {
        await using var page = await TetherPage.OpenAsync();
        var vm = page.Vm;
        // Nobody is selected, so the queued player is selected automatically.
        vm.SelectedPlayer = null;
        vm.StationDisplayName = "Tether test station";

        page.Find<Button>("btnPairStation").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TetherPage.Until(() => vm.IsStationPaired);

        await using var web = new HubConnectionBuilder()
            .WithUrl(Global.QueueHubUrl, o => o.Headers.Add("X-API-Key", Global.QueueHubKey)).Build();
        var chunks = new List<JsonElement>();
        // PlayerData arrives on a SignalR thread while the test polls the list, so both sides take
        // the lock.
        web.On<JsonElement>("PlayerData", c => { lock (chunks) chunks.Add(c); });
        await web.StartAsync();
        // The desk joins under the station's own id, so both share one queue.
        await web.InvokeAsync("JoinQueue", vm.StationId, "Check-in desk", "web");
        await TetherPage.Until(() => vm.CurrentPairStatus == PairStatus.WebPeerConnected && vm.PairedWebClientName == "Check-in desk");

        // The desk checks Ana in: she is queued next and, with nobody selected, selected.
        var ana = vm.PlayerItemsCollection.Single(p => p.Barcode == "0001");
        await web.InvokeAsync("Enqueue", new PlayerUpdateRequest(ana.RowNumber, "0001", "Ana", "Lee", "7", "U10", "Red Hawks",
            "SPRING25", "1001", false, false, "", "", "existing", "web-desk"), vm.StationId);
        await TetherPage.Until(() => vm.SelectedPlayer == ana);
        Assert.Equal("Next", ana.QueueOrdinalLabel);

        // The desk asks for the roster: the station sends every player.
        await web.InvokeAsync("RequestPlayerData", vm.StationId);
        // One chunk carries both players of the two-row CSV.
        await TetherPage.Until(() => chunks.Count == 1);
        var names = chunks[0].GetProperty("players").EnumerateArray().Select(p => p.GetProperty("lastName").GetString()).Order();
        Assert.Equal(["Lee", "Ortiz"], names);

        // Closing the desk's connection leaves the station in ServerOnly.
        await web.StopAsync();
        await TetherPage.Until(() => vm.CurrentPairStatus == PairStatus.ServerOnly);
    }
}
