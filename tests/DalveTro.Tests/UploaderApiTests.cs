using System.Net.Http.Json;
using System.Text.Json;
using DalveTro.Clients;
using DalveTro.Enums;
using DalveTro.Exceptions;
using DalveTro.Interfaces;
using DalveTro.Models;
using DalveTro.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DalveTro.Tests;

/// <summary>The uploader's calls to the GF APIs and the webhook, against the stand-in server.</summary>
[Collection("Preferences")]
public class UploaderApiTests
{
    private static ServiceProvider Services() => new ServiceCollection()
        .AddHttpClient()
        .AddSingleton<ISettingsService, SettingsService>()
        .AddSingleton<GFApiClient>()
        .AddSingleton<GFCorrectionApiClient>()
        .AddSingleton<ZapierClient>()
        .BuildServiceProvider();

    [Fact]
    public async Task CorrectionFlagIsPostedAndReadBack()
    {
        using var services = Services();
        var client = services.GetRequiredService<GFCorrectionApiClient>();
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
        using var services = Services();
        var settings = services.GetRequiredService<ISettingsService>();
        var hookPath = $"catch/b1-uploader/{Guid.NewGuid():N}/";
        var saved = settings.WebHookUrl;
        settings.WebHookUrl = $"{UploaderStandIn.BaseUrl}/hooks/{hookPath}";
        try
        {
            await services.GetRequiredService<ZapierClient>().UpdateEvent("UPLOAD26", "513", "3001", "3001", UploadType.HiRes);
        }
        finally
        {
            settings.WebHookUrl = saved;
        }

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
        using var services = Services();
        var settings = services.GetRequiredService<ISettingsService>();
        var saved = settings.WebHookUrl;
        settings.WebHookUrl = $"{UploaderStandIn.BaseUrl}/no-such-hook/{Guid.NewGuid():N}";
        try
        {
            var error = await Assert.ThrowsAsync<ApiHttpException>(() =>
                services.GetRequiredService<ZapierClient>().UpdateEvent("UPLOAD26", "513", "3001", null, UploadType.LowRes));
            Assert.Equal(System.Net.HttpStatusCode.NotFound, error.StatusCode);
        }
        finally
        {
            settings.WebHookUrl = saved;
        }
    }

    [Fact]
    public void StatusCodesSitOnTheScaleOfTheEventStatusTexts()
    {
        static int CodeOf(string text) => new Event { ZALDEVIAStatus = text }.ZALDEVIAStatusCode;

        Assert.Equal(CodeOf("uploading"), (int)ZALDEVIAStatusCode.Creating);
        Assert.Equal(CodeOf("ingesting"), (int)ZALDEVIAStatusCode.MergingImages);
        Assert.Equal(CodeOf("highres uploaded"), (int)ZALDEVIAStatusCode.Available);
        // The uploader sets Creating on an event at zero or below and keeps one above zero
        // Available, so the "not ready" codes must be at or below zero and Available above it.
        Assert.True((int)ZALDEVIAStatusCode.Creating <= 0);
        Assert.True((int)ZALDEVIAStatusCode.MergingImages <= 0);
        Assert.True((int)ZALDEVIAStatusCode.Available > 0);
    }

    [Fact]
    public async Task StatusCodesRoundTripThroughTheGfApi()
    {
        using var services = Services();
        var api = services.GetRequiredService<GFApiClient>();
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
