using System.Globalization;
using System.Web;
using Amazon.S3;
using Amazon.S3.Model;

namespace DalveTro;

/// <summary>Tethered shooting: photo uploads, downloads and the signed links kept in the roster.</summary>
public partial class S3Helper
{
    public async Task UploadFileAsync(string bucket, string key, string filePath, CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        await s3Client.PutObjectAsync(new PutObjectRequest
        {
            BucketName = bucket, Key = key, InputStream = stream, ContentType = "image/jpeg",
            // Signed whole rather than in aws-chunked frames, which S3-compatible servers (the
            // s3rver stand-in among them) would store as part of the photo.
            UseChunkEncoding = false,
        }, cancellationToken);
    }

    public async Task<byte[]> DownloadBytesAsync(string bucket, string key, CancellationToken cancellationToken = default)
    {
        using var response = await s3Client.GetObjectAsync(bucket, key, cancellationToken);
        using var memory = new MemoryStream();
        await response.ResponseStream.CopyToAsync(memory, cancellationToken);
        return memory.ToArray();
    }

    /// <summary>
    /// A GET link valid for <paramref name="validFor"/> (S3 allows at most 7 days). A full 7 days
    /// is shortened by a minute: a link counted as even a second over 7 days is signed the old way
    /// (SigV2) by the AWS client.
    /// </summary>
    public Task<string> GeneratePreSignedURL(string bucket, string key, TimeSpan validFor) =>
        s3Client.GetPreSignedURLAsync(new GetPreSignedUrlRequest
        {
            BucketName = bucket, Key = key, Verb = HttpVerb.GET,
            Expires = DateTime.UtcNow.Add(validFor < TimeSpan.FromDays(7) ? validFor : TimeSpan.FromDays(7) - TimeSpan.FromMinutes(1)),
            Protocol = Global.S3ServiceUrl?.StartsWith("http://", StringComparison.OrdinalIgnoreCase) == true ? Protocol.HTTP : Protocol.HTTPS,
        });

    /// <summary>
    /// True when a SigV4 link's X-Amz-Date + X-Amz-Expires (or a SigV2 link's Expires) has passed.
    /// A link without those is not a signed link, so it never expires.
    /// </summary>
    public bool IsS3SignedUrlExpired(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        var query = HttpUtility.ParseQueryString(uri.Query);
        if (DateTime.TryParseExact(query["X-Amz-Date"], "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var signedAt) &&
            int.TryParse(query["X-Amz-Expires"], out var seconds))
            return DateTime.UtcNow >= signedAt.AddSeconds(seconds);
        if (long.TryParse(query["Expires"], out var epoch))
            return DateTimeOffset.UtcNow >= DateTimeOffset.FromUnixTimeSeconds(epoch);
        return false;
    }

    /// <summary>Reads bucket and key from a path-style (host/bucket/key) or virtual-host (bucket.s3…/key) link.</summary>
    public bool TryParseS3BucketAndKeyFromSignedUrl(string url, out string bucket, out string key)
    {
        bucket = key = string.Empty;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        var path = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
        var s3Index = uri.Host.IndexOf(".s3", StringComparison.OrdinalIgnoreCase);
        if (s3Index > 0)
        {
            bucket = uri.Host[..s3Index];
            key = path;
        }
        else
        {
            var slash = path.IndexOf('/');
            if (slash <= 0) return false;
            bucket = path[..slash];
            key = path[(slash + 1)..];
        }

        return bucket.Length > 0 && key.Length > 0;
    }
}
