
namespace DalveTro.Tests;

/// <summary>The signed links kept in the roster: expiry and bucket/key read back from the link.</summary>
public class TetherS3LinkTests
{
    [Fact]
    public async Task SignedLinkIsReadBackAndExpiresOnTime()
    {
        var s3 = TestApp.Get<S3Helper>();

        var link = await s3.GeneratePreSignedURL(Global.HiResAwsBucket, "T100/SPRING25/1001/Lee 7.jpg", TimeSpan.FromDays(7));

        Assert.False(s3.IsS3SignedUrlExpired(link));
        Assert.True(s3.TryParseS3BucketAndKeyFromSignedUrl(link, out var bucket, out var key));
        Assert.Equal((Global.HiResAwsBucket, "T100/SPRING25/1001/Lee 7.jpg"), (bucket, key));

        var old = "https://gf-events-hires.s3.amazonaws.com/a/b.jpg?X-Amz-Date=20240101T000000Z&X-Amz-Expires=604800&X-Amz-Signature=x";
        Assert.True(s3.IsS3SignedUrlExpired(old));
        Assert.True(s3.TryParseS3BucketAndKeyFromSignedUrl(old, out bucket, out key));
        Assert.Equal(("gf-events-hires", "a/b.jpg"), (bucket, key));
        Assert.False(s3.IsS3SignedUrlExpired("T100/SPRING25/1001/plain-key.jpg"));
    }
}
