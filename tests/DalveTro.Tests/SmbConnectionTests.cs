using DalveTro.Rclone;

namespace DalveTro.Tests;

/// <summary>The settings page's SMB test, through rclone against the samba share of the stand-ins.</summary>
public class SmbConnectionTests
{
    private static SmbConnectionOptions Share(string password) => new(
        Environment.GetEnvironmentVariable("DALVETRO_SMB_HOST")!,
        Environment.GetEnvironmentVariable("DALVETRO_SMB_SHARE")!,
        "",
        Environment.GetEnvironmentVariable("DALVETRO_SMB_USER")!,
        password);

    [Fact]
    public async Task RightPasswordReachesTheShareAndAWrongOneIsRefused()
    {
        var client = TestApp.Get<SmbRcloneClient>();

        var good = await client.TestConnectionAsync(Share(Environment.GetEnvironmentVariable("DALVETRO_SMB_PASSWORD")!));
        var bad = await client.TestConnectionAsync(Share("wrong-password"));

        Assert.True(good.IsSuccessful, good.Message);
        Assert.False(bad.IsSuccessful);
        Assert.StartsWith("Authentication failed", bad.Message);
    }
}
