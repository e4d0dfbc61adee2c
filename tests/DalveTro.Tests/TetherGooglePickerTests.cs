using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using DalveTro.Clients;

namespace DalveTro.Tests;

/// <summary>Choosing a roster sheet: Google sign-in in the browser, then the local Drive picker page and its answer.</summary>
[Collection("Preferences")] // signs in to Google, as TetherGoogleSheetsTests does
public class TetherGooglePickerTests
{
    [AvaloniaFact]
    public async Task SignInThenThePickerPageReturnsThePickedSheet()
    {
        var client = TestApp.Get<GoogleSheetsClient>();
        await client.SignoutFromGoogle();
        // The browser is the open stand-in (the first `open` on the PATH): it follows the sign-in to the
        // program's redirect page and records each address in its log, which gives the program's port.
        var open = Environment.GetEnvironmentVariable("PATH")!.Split(':').Select(d => Path.Combine(d, "open")).First(File.Exists);
        var log = Path.Combine(Path.GetDirectoryName(open)!, "..", ".run", "opened.log");
        var seen = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
        using var http = new HttpClient();
        try
        {
            var pick = client.SelectSpreadsheetWithWebPickerAsync();
            string? port = null;
            await TestWait.Until(() => File.Exists(log) && (port = File.ReadAllLines(log).Skip(seen)
                .Select(line => Regex.Match(line, @"redirect_uri=http%3A%2F%2Flocalhost%3A(\d+)")).FirstOrDefault(m => m.Success)?.Groups[1].Value) is not null);

            // As the redirect page's script does: the picker, once the program serves it on that port.
            string page = "";
            await TestWait.Until(() =>
            {
                try { page = http.GetStringAsync($"http://localhost:{port}/picker").GetAwaiter().GetResult(); return true; }
                catch (HttpRequestException) { return false; }
            });
            Assert.Contains($"const API_KEY = '{Global.GoogleApiKey}';", page);
            Assert.Contains("const TOKEN = 'standin-access-", page);
            Assert.Contains($"const APP_ID = '{Global.GoogleAppId}';", page);

            await http.PostAsync($"http://localhost:{port}/picked", new StringContent("""[{"id":"sheet-9","name":"Roster 9"}]""", Encoding.UTF8, "application/json"));
            var picked = await pick;
            Assert.Equal(("sheet-9", "Roster 9"), (picked!.Id, picked.Name));
            Assert.True(client.CredentialFileExists());
        }
        finally
        {
            await client.SignoutFromGoogle();
        }
    }
}
