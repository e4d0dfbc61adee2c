/*
 * Reads an image file's metadata and condenses selected EXIF, IPTC and XMP values into a MetaData
 * object. It reads the directory list once, takes the first directory of each kind and builds the
 * matching nested record from it; a section stays null when its source is absent. Any exception is
 * swallowed, so both a failed read and an image with no usable metadata return null.
 */
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Iptc;
using MetadataExtractor.Formats.Xmp;

namespace DalveTro.ImageProcessing;

public class ImageMetaDataHelper
{
    public static MetaData? GetImageMetaData(string filePath)
    {
        try
        {
            var directories = ImageMetadataReader.ReadMetadata(filePath);

            var exifData = directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();
            MetaData.ExifData? ed = null;
            // The tag numbers fill the record's parameters by position, so reordering them changes
            // which field gets which value.
            if (exifData != null)
                ed = new MetaData.ExifData(exifData.GetDescription(36867),
                    exifData.GetDescription(36868),
                    exifData.GetDescription(37520),
                    exifData.GetDescription(37521),
                    exifData.GetDescription(37522),
                    exifData.GetDescription(37510));

            var iptcData = directories.OfType<IptcDirectory>().FirstOrDefault();
            MetaData.IPTC? ip = null;
            if (iptcData != null)
                ip = new MetaData.IPTC(iptcData.GetDescription(628), iptcData.GetDescription(537),
                    iptcData.GetDescription(632), iptcData.GetDescription(592));

            var xmpDirectory = directories.OfType<XmpDirectory>().FirstOrDefault();
            var xmpMeta = xmpDirectory?.XmpMeta;
            MetaData.XMP? xmpData = null;
            if (xmpMeta != null)
            {
                // Dublin Core values are read only if an exact dc:subject path exists in that
                // namespace; an image with dc:creator but no dc:subject, for example, gets no XMP
                // section.
                var dcExists = xmpMeta.Properties.Any(p =>
                    p.Namespace != null &&
                    p.Namespace.StartsWith("http://purl.org/dc/elements/1.1", StringComparison.OrdinalIgnoreCase) &&
                    p.Path != null && string.Equals(p.Path, "dc:subject", StringComparison.OrdinalIgnoreCase));
                if (dcExists)
                {
                    // Every path starting with dc:subject is taken, so indexed item paths are
                    // included; null or empty values are dropped.
                    var dcKeywords = xmpMeta.Properties.Where(p => p != null && p.Path != null && p.Path.StartsWith("dc:subject"))
                        .Select(p => p.Value?.ToString())
                        .Where(value => !string.IsNullOrEmpty(value))
                        .ToList();

                    // Takes the first non-empty value; unlike the check above, this prefix match
                    // is case-sensitive.
                    var dcDescription = xmpMeta.Properties.Where(p => !string.IsNullOrEmpty(p?.Path) && p.Path.StartsWith("dc:description") && !string.IsNullOrEmpty(p?.Value?.ToString()))
                        .Select(p => p.Value.ToString()!)
                        .FirstOrDefault();

                    var dcCreator = xmpMeta.Properties.Where(p => !string.IsNullOrEmpty(p?.Path) && p.Path.StartsWith("dc:creator") && !string.IsNullOrEmpty(p?.Value?.ToString()))
                        .Select(p => p.Value.ToString()!)
                        .FirstOrDefault();

                    var dcRights = xmpMeta.Properties.Where(p => !string.IsNullOrEmpty(p?.Path) && p.Path.StartsWith("dc:rights") && !string.IsNullOrEmpty(p?.Value?.ToString()))
                        .Select(p => p.Value.ToString()!)
                        .FirstOrDefault();
                    xmpData = new MetaData.XMP(dcKeywords, dcCreator, dcDescription, dcRights);
                }
            }
            // Any one section is enough to return a result; with none, control falls through to
            // the null return.
            if (ed != null || ip != null || xmpData != null) return new MetaData(ed, ip, xmpData);
        }
        catch
        {
            // ignored
        }

        return null;
    }
}
