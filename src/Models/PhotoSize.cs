namespace DalveTro.Models;

public class PhotoSize
{
    public string? SizeName { get; set; }
    public string? SizeDescription { get; set; }
    /// <summary>
    /// A name "A" with a null description gives "A ()".
    /// </summary>
    public string SizeDisplay => SizeName + " (" + SizeDescription + ")";
}
