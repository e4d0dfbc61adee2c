/*
 * Tells folder items apart from file items in a listing.
 */
namespace DalveTro.Models
{
    public enum ItemType
    {
        Folder, File
    }
}
