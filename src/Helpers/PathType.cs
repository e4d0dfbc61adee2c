/*
 * Folder is the zero value, so a default PathType reads as Folder, not Invalid.
 */
namespace DalveTro.Helpers;

public enum PathType
{
    Folder,
    ImageFile,
    OtherFile,
    Invalid
}
