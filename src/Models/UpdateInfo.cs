/*
 * Mutable holder for a latest version and download URL, either possibly null.
 */
namespace DalveTro.Models
{
    public class UpdateInfo
    {
        public string? LatestVersion { get; set; }
        public string? DownloadUrl { get; set; }
    }
}
