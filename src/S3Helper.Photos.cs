using System.Text.RegularExpressions;
using Amazon.S3;
using Amazon.S3.Model;

namespace DalveTro;

/// <summary>
/// S3 work of the photo pages: downloads of order photos (Get Orders), a wildcard search under a
/// prefix, and signed links that remove.bg fetches a team photo from (Team Photos, cloud).
/// </summary>
public partial class S3Helper
{
    /// <summary>Downloads bucket/key to destPath, overwriting an older copy.</summary>
    public async Task DownloadAsync(string destPath, string bucket, string key)
    {
        using var response = await s3Client.GetObjectAsync(new GetObjectRequest { BucketName = bucket, Key = key });
        await response.WriteResponseStreamToFileAsync(destPath, false, CancellationToken.None);
    }

    /// <summary>
    /// Keys directly under the folder searchKey (no trailing slash needed) whose file name matches
    /// fileName, where '*' and '?' are wildcards (e.g. "*_512_0042.jpg"); case-insensitive.
    /// </summary>
    public async Task<IList<string>> SearchS3Bucket(string bucket, string searchKey, string fileName)
    {
        var prefix = searchKey.TrimEnd('/') + "/";
        var pattern = new Regex("^" + Regex.Escape(fileName).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
        var found = new List<string>();
        var request = new ListObjectsV2Request { BucketName = bucket, Prefix = prefix, Delimiter = "/" };
        ListObjectsV2Response response;
        do
        {
            response = await s3Client.ListObjectsV2Async(request);
            found.AddRange((response.S3Objects ?? []).Select(o => o.Key).Where(k => pattern.IsMatch(k[prefix.Length..])));
            request.ContinuationToken = response.NextContinuationToken;
        } while (response.IsTruncated == true);
        return found;
    }
}
