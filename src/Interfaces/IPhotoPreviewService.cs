namespace DalveTro.Interfaces;

public interface IPhotoPreviewService
{
    /// <summary>Opens the photo in the system's viewer; false when it could not be opened.</summary>
    bool OpenPreview(string photoFilePath);
}
