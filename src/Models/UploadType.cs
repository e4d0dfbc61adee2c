/*
 * Chooses which resolution to upload: high, low or both.
 */
namespace DalveTro.Models
{
    public enum UploadType
    {
        HiRes,
        LowRes,
        Both,
    }
}
