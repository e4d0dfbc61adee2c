using Amazon.S3.Model;
using DalveTro.Rclone;

namespace DalveTro;

/// <summary>The uploader's part: the listings that check an upload against its source folder.</summary>
public partial class S3Helper
{
    /// <summary>
    /// The verification name of a photo: its path after the last "Events/", with '/' turned into
    /// '#' and lower-cased (the rule of <see cref="SmbPhotoStorageHelper.CreateS3VerificationName"/>),
    /// so "C:\Photos\Events\E1\HiRes\A.jpg" and the S3 key "Events/E1/HiRes/A.jpg" both give
    /// "e1#hires#a.jpg". Backslashes count as '/'.
    /// </summary>
    public static string GenerateUniqueFileName(string fullPath) =>
        SmbPhotoStorageHelper.CreateS3VerificationName(fullPath ?? string.Empty);

    /// <summary>
    /// The verification names (<see cref="GenerateUniqueFileName"/>) of every object in the bucket
    /// under the folder <paramref name="prefix"/> ("Events/E1" and "Events/E1/" both mean the
    /// folder, so Events/E10 is not included), each name once. An empty prefix lists the bucket.
    /// </summary>
    public async Task<IEnumerable<string>> GetUniqueFileNamesWithPrefixAsync(string bucket, string prefix,
        CancellationToken cancellationToken = default)
    {
        var folder = (prefix ?? string.Empty).Trim().Replace('\\', '/').TrimStart('/');
        if (folder.Length > 0 && !folder.EndsWith('/'))
            folder += "/";

        var names = new HashSet<string>(StringComparer.Ordinal);
        var request = new ListObjectsV2Request { BucketName = bucket, Prefix = folder };
        do
        {
            var response = await s3Client.ListObjectsV2Async(request, cancellationToken);
            foreach (var s3Object in response.S3Objects ?? [])
            {
                if (!s3Object.Key.EndsWith('/'))
                    names.Add(GenerateUniqueFileName(s3Object.Key));
            }

            request.ContinuationToken = response.IsTruncated == true ? response.NextContinuationToken : null;
        } while (!string.IsNullOrEmpty(request.ContinuationToken));

        return names;
    }
}
