/*
 * Groups the three metadata sections built by ImageMetaDataHelper into one object, each section
 * held as a positional record whose fields are the extracted text values.
 */
namespace DalveTro.ImageProcessing;

public class MetaData(MetaData.ExifData exif, MetaData.IPTC iptc, MetaData.XMP? xmp)
{
    public record ExifData(string DateTimeOriginal,string DateTimeDigitized,string SubSecTime,string SubSecTimeOriginal,string SubSecTimeDigitized,string UserComment);
    public record IPTC(string Copyright,string Keywords,string Caption,string Byline);
    public record XMP(List<string> DcKeywords,string DcCreator, string DcDescription,string DcRights);
    
    public ExifData Exif { get; set; } = exif;
    public IPTC Iptc { get; set; } = iptc;
    public XMP Xmp { get; set; } = xmp;
}
