/*
 * Classifies a path by checking the file system, folder first, then file; only .jpg, .jpeg and
 * .png files count as images.
 */
namespace DalveTro.Helpers;

internal class PathHelper
{
    public static PathType GetPathType(string path)
    {
        if (Directory.Exists(path))
        {
            return PathType.Folder;
        }

        if (File.Exists(path))
        {
            string[] imageFileExtensions = [".jpg", ".jpeg", ".png"];
            // Lowercasing makes the extension match case-insensitive, so "photo.PNG" is an image
            // file.
            var fileExtension = Path.GetExtension(path).ToLower();

            if (imageFileExtensions.Contains(fileExtension))
            {
                return PathType.ImageFile;
            }

            return PathType.OtherFile;
        }

        return PathType.Invalid;
    }
}
