using System.Net.Http.Json;
using System.Text.Json;
using DalveTro.Clients;
using DalveTro.Enums;
using DalveTro.Exceptions;
using DalveTro.Models;

namespace DalveTro.Tests;

/// <summary>The uploader's calls to the GF APIs and the webhook, against the stand-in server.</summary>
[Collection("Preferences")]
public class UploaderApiTests
{
    [Fact]
    public async Task CorrectionFlagIsPostedAndReadBack()
    {
        var client = TestApp.Get<GFCorrectionApiClient>();
        var eventPath = $"Events/UPLOAD26/{Guid.NewGuid():N}";

        Assert.Null(await client.GetCorrectionEnabledAsync(eventPath));

        var set = await client.SetCorrectionEnabledAsync(eventPath, true);
        Assert.NotNull(set);
        Assert.True(set.Enabled);
        Assert.Equal(eventPath, set.EventPath);
        Assert.True(set.UpdatedAt > 0);

        var read = await client.GetCorrectionEnabledAsync(eventPath);
        Assert.NotNull(read);
        Assert.True(read.Enabled);
        Assert.Equal(eventPath, read.EventPath);

        await client.SetCorrectionEnabledAsync(eventPath, false);
        Assert.False((await client.GetCorrectionEnabledAsync(eventPath))!.Enabled);
    }

    [Fact]
    public async Task UploadWebhookLandsInTheReceiver()
    {
        var hookPath = $"catch/b1-uploader/{Guid.NewGuid():N}/";
        using (new SettingsScope().Set(s => s.WebHookUrl, $"{UploaderStandIn.BaseUrl}/hooks/{hookPath}"))
            await TestApp.Get<ZapierClient>().UpdateEvent("UPLOAD26", "513", "3001", "3001", UploadType.HiRes);

        using var http = new HttpClient();
        var received = await http.GetFromJsonAsync<List<JsonElement>>($"{UploaderStandIn.BaseUrl}/hooks/_received");
        var hook = Assert.Single(received!, h => h.GetProperty("Path").GetString() == hookPath);
        Assert.Contains("application/json", hook.GetProperty("ContentType").GetString());
        using var body = JsonDocument.Parse(hook.GetProperty("Body").GetString()!);
        Assert.Equal("UPLOAD26", body.RootElement.GetProperty("MainEventCode").GetString());
        Assert.Equal("513", body.RootElement.GetProperty("MainEventID").GetString());
        Assert.Equal("3001", body.RootElement.GetProperty("EventCode").GetString());
        Assert.Equal("3001", body.RootElement.GetProperty("EventID").GetString());
        Assert.Equal("HiRes", body.RootElement.GetProperty("UploadType").GetString());
    }

    [Fact]
    public async Task AWebhookThatFailsThrowsSoTheCallerRetries()
    {
        using var scope = new SettingsScope().Set(s => s.WebHookUrl, $"{UploaderStandIn.BaseUrl}/no-such-hook/{Guid.NewGuid():N}");

        var error = await Assert.ThrowsAsync<ApiHttpException>(() =>
            TestApp.Get<ZapierClient>().UpdateEvent("UPLOAD26", "513", "3001", null, UploadType.LowRes));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, error.StatusCode);
    }

    [Fact]
    public void StatusCodesSitOnTheScaleOfTheEventStatusTexts()
    {
        static int CodeOf(string text) => new Event { ZALDEVIAStatus = text }.ZALDEVIAStatusCode;

        Assert.Equal((int)ZALDEVIAStatusCode.Creating, CodeOf("uploading"));
        Assert.Equal((int)ZALDEVIAStatusCode.MergingImages, CodeOf("ingesting"));
        Assert.Equal((int)ZALDEVIAStatusCode.Available, CodeOf("highres uploaded"));
        // The uploader sets Creating on an event at zero or below and keeps one above zero
        // Available, so the "not ready" codes must be at or below zero and Available above it.
        Assert.True((int)ZALDEVIAStatusCode.Creating <= 0);
        Assert.True((int)ZALDEVIAStatusCode.MergingImages <= 0);
        Assert.True((int)ZALDEVIAStatusCode.Available > 0);
    }

    [Fact]
    public async Task StatusCodesRoundTripThroughTheGfApi()
    {
        var api = TestApp.Get<GFApiClient>();
        await api.GetPartner(UploaderStandIn.ApiKey);

        foreach (var status in new[] { ZALDEVIAStatusCode.Creating, ZALDEVIAStatusCode.MergingImages, ZALDEVIAStatusCode.Available })
        {
            var before = await api.GetEvent(UploaderStandIn.MainEventId, "3001");
            Assert.NotNull(before);
            Assert.True(await api.UpdateEventStatus(before.EventID.ToString(), null, (int)status));
            var after = await api.GetEvent(UploaderStandIn.MainEventId, "3001");
            Assert.Equal((int)status, after!.ZALDEVIAStatusCode);
        }
    }
}
