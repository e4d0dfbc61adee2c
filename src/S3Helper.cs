using Amazon.S3;
using Amazon.S3.Model;
using Serilog;

namespace DalveTro;

/// <summary>
/// The program's S3 work: log reports, the listings that check an upload, downloads of photos.
/// The client is the one <see cref="AwsBootstrapper"/> registers.
/// </summary>
public partial class S3Helper(IAmazonS3 s3Client)
{
    /// <summary>Uploads one log file under AppLogs/&lt;tenant&gt;/&lt;machine&gt;/&lt;date&gt;/ in the log bucket.</summary>
    public async Task UploadLogFileToS3(string path)
    {
        var key = $"AppLogs/{Global.TenantID ?? "unknown"}/{Environment.MachineName}/{DateTime.UtcNow:yyyy-MM-dd}/{Path.GetFileName(path)}";
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // One signature over the whole body: S3-compatible servers need not read chunk-signed bodies.
        await s3Client.PutObjectAsync(new PutObjectRequest { BucketName = Global.LogAwsBucket, Key = key, InputStream = stream, UseChunkEncoding = false });
        Log.Information("Uploaded log {File} to {Key}", path, key);
    }
}
