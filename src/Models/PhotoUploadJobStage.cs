/*
 * Eleven photo upload stages in declared order, covering previews, S3 uploads, Zapier and
 * Templified posts, status updates and completion, numbered from zero.
 */
namespace DalveTro.Models
{
    public enum PhotoUploadJobStage
    {
        NotStarted,
        PreviewsGenerated,
        UploadedHiResToS3,
        UploadedPreviewToS3,
        UploadedThumbnailToS3,
        UploadedOriginalToS3,
        PostedToZapier,
        PostedToTemplified,
        UpdatedEventStatus,
        UpdatedPhotoStatus,
        Completed
    }
}
