/*
 * Three states an upload module can report: uploading, queued or completed.
 */
namespace DalveTro.Messages
{
    public enum UploadModuleStatus
    {
        Uploading,
        Queued,
        Completed
    }
}
