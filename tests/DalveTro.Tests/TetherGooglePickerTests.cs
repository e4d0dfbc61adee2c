using System.Text;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Helpers;

namespace DalveTro.Tests;

/// <summary>The local Drive picker page (picker.html served by CustomCodeReceiver) and its answer.</summary>
public class TetherGooglePickerTests
{
    [AvaloniaFact]
    public async Task PickerPageCarriesTheSignInAndReturnsThePickedSheet()
    {
        var receiver = new CustomCodeReceiver(TestApp.Get<IMessenger>(), enablePickerRedirect: true); // as GoogleSheetsClient makes it
        var baseUrl = new Uri(receiver.RedirectUri).GetLeftPart(UriPartial.Authority);
        var pick = receiver.LaunchLocalPickerAsync("key-'1", "token-2", "app-3", openBrowser: false, lastParentFolder: "folder-4");
        using var http = new HttpClient();

        string page = "";
        await TestWait.Until(() =>
        {
            try { page = http.GetStringAsync(baseUrl + "/picker").GetAwaiter().GetResult(); return true; }
            catch (HttpRequestException) { return false; }
        });
        Assert.Contains(@"const API_KEY = 'key-\'1';", page);
        Assert.Contains("const TOKEN = 'token-2';", page);
        Assert.Contains("const PARENT_ID = 'folder-4';", page);
        Assert.Contains("const APP_ID = 'app-3';", page);
        Assert.DoesNotContain("{{", page);

        await http.PostAsync(baseUrl + "/picked", new StringContent("""[{"id":"sheet-9","name":"Roster 9"}]""", Encoding.UTF8, "application/json"));
        var result = await pick;
        Assert.False(result.Cancelled);
        Assert.Equal(("sheet-9", "Roster 9"), (result.Items[0].Id, result.Items[0].Name));
    }
}
