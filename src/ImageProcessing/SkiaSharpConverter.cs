/*
 * Makes smaller JPEG copies of photos with SkiaSharp and carries their metadata across with
 * Magick.NET. The two thumbnail methods decode a file or a byte array, fit the image inside a
 * square box and return an Avalonia Bitmap; on any failure they log and return null. The batch
 * methods decode each source once and read its metadata through ImageMetaDataHelper. They then
 * pass the bitmap to ResizeAndSaveImage with the preview and thumbnail boxes held in the size
 * fields. ResizeAndSaveImage encodes a JPEG and, when metadata is present, hands the bytes to
 * AddMetaDataAndSaveImage, which rebuilds the EXIF, IPTC and XMP profiles before writing the file.
 */
using System.Security;
using System.Text;
using Avalonia.Media.Imaging;
using DalveTro.Helpers;
using ImageMagick;
using SkiaSharp;

namespace DalveTro.ImageProcessing;

public partial class SkiaSharpConverter
{
    /// <summary>
    /// Bounding boxes in pixels used by the batch methods: t* for thumbnails and p* for previews.
    /// Each image is fitted inside the box with its aspect ratio kept.
    /// </summary>
    private int tWidth = 300;
    private int tHeight = 300;
    private int pWidth = 1000;
    private int pHeight = 1000;

    /// <summary>
    /// Creates a thumbnail Avalonia Bitmap directly from an image file, preserving aspect ratio.
    /// </summary>
    /// <param name="imagePath">The full path to the image file</param>
    /// <param name="imageSize">The maximum thumbnail size (pixels)</param>
    /// <returns>Avalonia Bitmap object or null on failure</returns>
    public Bitmap? CreateThumbnailImageSourceFromFile(string imagePath, int imageSize)
    {
        // Opening the file can still fail after this check passes, for example if the file is
        // removed in between; that case lands in the catch below and also returns null.
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            Serilog.Log.Error("Image path is invalid or file does not exist: {ImagePath}", imagePath);
            return null;
        }

        try
        {
            using FileStream imageStream = new(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            
            // Check if file is empty
            if (imageStream.Length == 0)
            {
                Serilog.Log.Error("Image file is empty: {ImagePath}", imagePath);
                return null;
            }

            // FromEncodedData returns null rather than throwing when the bytes are not a format
            // Skia can decode, so each step is null-checked.
            using var image = SKImage.FromEncodedData(imageStream);
            if (image == null)
            {
                Serilog.Log.Error("SKImage.FromEncodedData returned null for: {ImagePath}", imagePath);
                return null;
            }

            // A raster SKBitmap is needed because Resize works on pixel memory, not on an SKImage.
            using var original = SKBitmap.FromImage(image);
            if (original == null)
            {
                Serilog.Log.Error("SKBitmap.FromImage returned null for: {ImagePath}", imagePath);
                return null;
            }
            
            // Calculate the scale and new size
            float widthScale = (float)imageSize / original.Width;
            float heightScale = (float)imageSize / original.Height;
            float scale = Math.Min(widthScale, heightScale);
            int newWidth = (int)(original.Width * scale);
            int newHeight = (int)(original.Height * scale);

            using var resized = original.Resize(
                new SKImageInfo(newWidth, newHeight),
                new SKSamplingOptions(SKCubicResampler.Mitchell)
            );
            
            if (resized == null)
            {
                Serilog.Log.Error("SKBitmap.Resize failed for: {ImagePath}", imagePath);
                return null;
            }

            // Encoding at quality 100 turns the thumbnail back into a compressed JPEG, because the
            // Avalonia Bitmap below is built from an encoded stream.
            using var result = resized.Encode(SKEncodedImageFormat.Jpeg, 100);
            if (result == null)
            {
                Serilog.Log.Error("Failed to encode thumbnail for: {ImagePath}", imagePath);
                return null;
            }

            // ToArray copies the encoded bytes out of the SKData, so the stream stays valid after
            // result is disposed at the end of the using scope.
            var memoryStream = new MemoryStream(result.ToArray());
            return new Bitmap(memoryStream);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Exception while generating thumbnail for: {ImagePath}", imagePath);
            return null;
        }
    }

    // Convenience overload with default size
    public Bitmap? CreateThumbnailImageSourceFromFile(string imagePath)
    {
        // Uses a 150-pixel box.
        return CreateThumbnailImageSourceFromFile(imagePath, 150);
    }

    /// <summary>
    /// Creates a thumbnail Avalonia Bitmap directly from image bytes, preserving aspect ratio.
    /// </summary>
    /// <param name="imageBytes">The image data</param>
    /// <param name="imageSize">The maximum thumbnail size (pixels)</param>
    /// <returns>Avalonia Bitmap object or null on failure</returns>
    public Bitmap? CreateThumbnailImageSourceFromBytes(byte[] imageBytes, int imageSize)
    {
        if (imageBytes == null || imageBytes.Length == 0)
        {
            Serilog.Log.Error("Image data is null or empty");
            return null;
        }

        try
        {
            using SKData data = SKData.CreateCopy(imageBytes);
            using var image = SKImage.FromEncodedData(data);
            if (image == null)
            {
                Serilog.Log.Error("SKImage.FromEncodedData returned null");
                return null;
            }

            using var original = SKBitmap.FromImage(image);
            if (original == null)
            {
                Serilog.Log.Error("SKBitmap.FromImage returned null");
                return null;
            }
            
            // Calculate the scale and new size
            float widthScale = (float)imageSize / original.Width;
            float heightScale = (float)imageSize / original.Height;
            float scale = Math.Min(widthScale, heightScale);
            int newWidth = (int)(original.Width * scale);
            int newHeight = (int)(original.Height * scale);

            using var resized = original.Resize(
                new SKImageInfo(newWidth, newHeight),
                new SKSamplingOptions(SKCubicResampler.Mitchell)
            );
            
            if (resized == null)
            {
                Serilog.Log.Error("SKBitmap.Resize failed");
                return null;
            }

            using var result = resized.Encode(SKEncodedImageFormat.Jpeg, 100);
            if (result == null)
            {
                Serilog.Log.Error("Failed to encode thumbnail");
                return null;
            }

            var memoryStream = new MemoryStream(result.ToArray());
            return new Bitmap(memoryStream);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Exception while generating thumbnail from bytes");
            return null;
        }
    }

    /// <summary>
    /// SKCodec reads only the header, so this gets the dimensions without decoding pixels. An
    /// undecodable file gives a 0x0 info. A missing file throws from OpenRead, because nothing here
    /// catches it.
    /// </summary>
    public SKImageInfo GetImageInfo(string imagepath)
    {
        using var impactStream = File.OpenRead(imagepath);
        using var codec = SKCodec.Create(impactStream);
        return codec != null ? codec.Info : new SKImageInfo(0, 0);
    }

    public async Task CreateThumbnailAndPreviews(string hiResPhoto, string thumbFileName, string previewFileName,
        CancellationToken cancellationToken = default)
    {
        // Metadata is read from the original file separately, because Skia decoding does not carry
        // EXIF, IPTC or XMP into the bitmap.
        MetaData exifData = ImageMetaDataHelper.GetImageMetaData(hiResPhoto);
        using SKImage image = SKImage.FromEncodedData(hiResPhoto);
        using SKBitmap bitmapForPreview = SKBitmap.FromImage(image);
        using SKBitmap bitmapForThumb = bitmapForPreview.Copy();  // Create deep copy for thumb
        // The two resizes run at the same time on separate bitmaps, so neither task reads pixels
        // the other is using. Both bitmaps are disposed only after WhenAll completes, because the
        // using declarations end with the method.
        await Task.WhenAll(
            Task.Run(async () => await ResizeAndSaveImage(bitmapForPreview, previewFileName, pWidth, pHeight, exifData)),
            Task.Run(async () => await ResizeAndSaveImage(bitmapForThumb, thumbFileName, tWidth, tHeight, exifData))
        );
    }

    public async Task CreateThumbnailAndPreviewsForDirectory(string hiResDir, string? thumbsDir, string? previewDir,
        IProgress<double>? progressReporter = null,
        CancellationToken cancellationToken = default)
    {
        // Ensure output directories exist
        if (thumbsDir != null && !Directory.Exists(thumbsDir))
        {
            // Created up front so that parallel writes into these folders do not race to create
            // them.
            Directory.CreateDirectory(thumbsDir);
        }

        if (previewDir != null && !Directory.Exists(previewDir))
        {
            Directory.CreateDirectory(previewDir);
        }

        // Collect all image files
        var fileInfos = DirectoryHelper.GetNonHiddenPhotos(hiResDir);

        // Setup for progress reporting
        int currentFileIndex = 0;
        // When the list is empty the loop body never runs, so the progress division below never
        // divides by zero.
        int totalFiles = fileInfos.Count;

        // Configure parallel options
        var parallelOptions = new ParallelOptions()
        {
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 2),
            CancellationToken = cancellationToken
        };

        // Process files in parallel
        await Parallel.ForEachAsync(fileInfos, parallelOptions, async (file, _) =>
        {
            // Each file is wrapped in its own try. An exception escaping the body would end
            // Parallel.ForEachAsync and stop the remaining files.
            try
            {
                MetaData exifData = ImageMetaDataHelper.GetImageMetaData(file.FullName);
                using (SKImage image = SKImage.FromEncodedData(file.FullName))
                using (var bitmap = SKBitmap.FromImage(image))
                {
                    // Within one file, the preview and the thumbnail are made one after the other
                    // from the same decoded bitmap. A null folder means that size is not wanted.
                    if (previewDir != null)
                        await ResizeAndSaveImage(bitmap, Path.Combine(previewDir, file.Name), pWidth, pHeight,
                            exifData);
                    // Resize returns a new bitmap, so the thumbnail is made from the untouched
                    // decoded pixels, not from the preview.
                    if (thumbsDir != null)
                        await ResizeAndSaveImage(bitmap, Path.Combine(thumbsDir, file.Name), tWidth, tHeight,
                            exifData);
                }

                // Update progress after processing each file
                if (progressReporter != null)
                {
                    // Interlocked keeps the count correct across threads. Example: the third of 12
                    // files reports 3/12 = 0.25. Only files that finish without an exception are
                    // counted, and only when a reporter is supplied.
                    Interlocked.Increment(ref currentFileIndex);
                    double progress = (double)currentFileIndex / totalFiles;
                    progressReporter.Report(progress);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in SkiaSharpConverter.CreateThumbnailAndPreviews. " + ex.Message);
                // delete possible corrupt file
                try
                {
                    // A failed delete is logged and swallowed so that it cannot escape the loop
                    // body either.
                    File.Delete(file.FullName);
                }
                catch (Exception exception)
                {
                    Serilog.Log.Error(exception, "Error deleting file in SkiaSharpConverter.CreateThumbnailAndPreviews. " +
                                          exception.Message);
                }
            }
        });
    }

    public async Task AddCopyRightsExifProfile(string filePath, string copyRights)
    {
        // The whole file is read into memory first, because File.Create below truncates the same
        // path before the image is written back.
        byte[] imageData = await File.ReadAllBytesAsync(filePath);
        using var image = new MagickImage(imageData);
        if (image.GetExifProfile() is ExifProfile profile)
        {
            profile.SetValue(ExifTag.Copyright, copyRights);
            image.SetProfile(profile);

            using (FileStream stream = File.Create(filePath))
            {
                await image.WriteAsync(stream);
            }
        }
    }

    private async Task ResizeAndSaveImage(SKBitmap original, string outputFilePath, int maxWidth, int maxHeight, MetaData? metaData = null)
    {
        // Fit-inside scaling, as in the thumbnail methods. Example: 6000x4000 into the 1000x1000
        // preview box gives min(0.1667, 0.25), so the result is 1000x666; into the 300x300
        // thumbnail box it is 300x200.
        float widthScale = (float)maxWidth / original.Width;
        float heightScale = (float)maxHeight / original.Height;
        float scale = Math.Min(widthScale, heightScale);
        int newWidth = (int)(original.Width * scale);
        int newHeight = (int)(original.Height * scale);

        // Uses linear filtering with linear mipmaps, where the Avalonia thumbnails use the
        // Mitchell cubic resampler.
        using (var resizedBitmap = original.Resize(
                   new SKImageInfo(newWidth, newHeight),
                   new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)
               ))
        using (var image = SKImage.FromBitmap(resizedBitmap))
        using (var data = image.Encode(SKEncodedImageFormat.Jpeg, 80))
        {
            byte[] imageByteArray = data.ToArray();
            // Without metadata the Skia JPEG bytes are written as they are. With metadata,
            // Magick.NET decodes them again so profiles can be attached before it writes the file.
            if (metaData == null)
            {
                await File.WriteAllBytesAsync(outputFilePath, imageByteArray);
            }
            else
            {
                await AddMetaDataAndSaveImage(outputFilePath, imageByteArray, metaData);
            }
        }
    }

    /// <summary>
    /// Each metadata section is optional. A section that is null adds no profile, and each profile
    /// is built from scratch rather than copied from the source file.
    /// </summary>
    private static async Task AddMetaDataAndSaveImage(string fileName, byte[] imageByteArray, MetaData metaData)
    {
        using (var image = new MagickImage(imageByteArray))
        {
            if (metaData?.Exif != null)
            {
                SetExifProfile(metaData, image);
            }

            if (metaData?.Iptc != null)
            {
                SetIptcProfile(metaData, image);
            }

            if (metaData?.Xmp != null)
            {
                SetXmpProfile(image, metaData);
            }

            // File.Create replaces any existing file at this path.
            using (FileStream stream = File.Create(fileName))
            {
                await image.WriteAsync(stream);
            }
        }
    }

    /// <summary>
    /// Only the listed date, sub-second and comment tags are carried over, and empty strings are
    /// skipped. If anything throws, the exception is swallowed and no EXIF profile is set, but the
    /// image is still saved.
    /// </summary>
    private static void SetExifProfile(MetaData metaData, MagickImage image)
    {
        try
        {
            var exifProfile = new ExifProfile();

            if (!String.IsNullOrEmpty(metaData.Exif.DateTimeOriginal))
            {
                exifProfile.SetValue(ExifTag.DateTimeOriginal, metaData.Exif.DateTimeOriginal);
            }

            if (!String.IsNullOrEmpty(metaData.Exif.DateTimeDigitized))
            {
                exifProfile.SetValue(ExifTag.DateTimeDigitized, metaData.Exif.DateTimeDigitized);
            }

            if (!String.IsNullOrEmpty(metaData.Exif.SubSecTime))
            {
                exifProfile.SetValue(ExifTag.SubsecTime, metaData.Exif.SubSecTime);
            }

            if (!String.IsNullOrEmpty(metaData.Exif.SubSecTimeOriginal))
            {
                exifProfile.SetValue(ExifTag.SubsecTimeOriginal, metaData.Exif.SubSecTimeOriginal);
            }

            if (!String.IsNullOrEmpty(metaData.Exif.SubSecTimeDigitized))
            {
                exifProfile.SetValue(ExifTag.SubsecTimeDigitized, metaData.Exif.SubSecTimeDigitized);
            }

            if (!String.IsNullOrEmpty(metaData.Exif.UserComment))
            {
                // The comment is stored as the UTF-8 bytes of the text.
                exifProfile.SetValue(ExifTag.UserComment, System.Text.Encoding.UTF8.GetBytes(
                    metaData.Exif.UserComment));
            }

            image.SetProfile(exifProfile);
        }
        catch (Exception)
        {
            // ignored
        }
    }

    /// <summary>
    /// Errors are swallowed here as in SetExifProfile; a failure means the saved image gets no IPTC
    /// profile.
    /// </summary>
    private static void SetIptcProfile(MetaData metaData, MagickImage image)
    {
        try
        {
            var iptcProfile = new IptcProfile();

            if (!String.IsNullOrEmpty(metaData?.Iptc?.Copyright))
            {
                iptcProfile.SetValue(IptcTag.CopyrightNotice, metaData.Iptc.Copyright);
            }

            if (!String.IsNullOrEmpty(metaData?.Iptc?.Keywords))
            {
                // Keywords separated by semicolons are split, trimmed and stripped of blanks, and
                // SetValue is called once for each. Example: "sea; sky;;sun" gives "sea", "sky"
                // and "sun". Text without a semicolon is passed as a single untrimmed value, so
                // "sea, sky" stays one keyword.
                if (metaData.Iptc.Keywords.Contains(";"))
                {
                    var iptcCleanedList = metaData.Iptc.Keywords.Split(';').Select(k => k.Trim())
                        .Where(k => !String.IsNullOrEmpty(k)).ToList();
                    foreach (var iptcKeyword in iptcCleanedList)
                    {
                        iptcProfile.SetValue(IptcTag.Keyword, iptcKeyword);
                    }
                }
                else
                {
                    iptcProfile.SetValue(IptcTag.Keyword, metaData.Iptc.Keywords);
                }
            }

            if (!String.IsNullOrEmpty(metaData?.Iptc?.Caption))
            {
                iptcProfile.SetValue(IptcTag.Caption, metaData.Iptc.Caption);
            }

            if (!String.IsNullOrEmpty(metaData?.Iptc?.Byline))
            {
                iptcProfile.SetValue(IptcTag.Byline, metaData.Iptc.Byline);
            }

            image.SetProfile(iptcProfile);
        }
        catch (Exception)
        {
            // ignored
        }
    }

    /// <summary>
    /// The XMP packet is built only when there is at least one keyword. Creator, description and
    /// rights on their own produce no XMP profile.
    /// </summary>
    private static void SetXmpProfile(MagickImage image, MetaData metaData)
    {
        try
        {
            var xmpKeywords = metaData?.Xmp?.DcKeywords;
            var xmpCreator = metaData?.Xmp?.DcCreator;
            var xmpDescription = metaData?.Xmp?.DcDescription;
            var xmpRights = metaData?.Xmp?.DcRights;

            if (xmpKeywords is { Count: > 0 })
            {
                // The local time at save time is placed in the toolkit attribute of the packet
                // header.
                var currentDate = DateTime.Now.ToString("yyyy/MM/dd-HH:mm:ss");

                var stringBuilder = new StringBuilder();

                stringBuilder.AppendFormat(@"<?xpacket begin="""" id=""W5M0MpCehiHzreSzNTczkc9d""?>
            <x:xmpmeta xmlns:x=""adobe:ns:meta/"" x:xmptk=""Adobe XMP Core 5.6-c140 79.160451, {0}"">
                <rdf:RDF xmlns:rdf=""http://www.w3.org/1999/02/22-rdf-syntax-ns#"">
                    <rdf:Description rdf:about="""" xmlns:dc=""http://purl.org/dc/elements/1.1/"">
                        <dc:subject>
                            <rdf:Bag>", currentDate);

                foreach (var xmpKeyword in xmpKeywords)
                {
                    // Escape replaces XML special characters so values cannot break the markup.
                    // For example, "R&D" becomes "R&amp;D".
                    stringBuilder.AppendFormat("<rdf:li>{0}</rdf:li>", SecurityElement.Escape(xmpKeyword));
                }

                // The subject bag must be closed before the optional creator, description and
                // rights elements are added, so that they become siblings inside rdf:Description.
                stringBuilder.Append(@"</rdf:Bag>
                        </dc:subject>");

                if (!string.IsNullOrEmpty(xmpCreator))
                {
                    stringBuilder.AppendFormat(@"
                        <dc:creator>
                            <rdf:Seq>
                                <rdf:li>{0}</rdf:li>
                            </rdf:Seq>
                        </dc:creator>", SecurityElement.Escape(xmpCreator));
                }

                if (!string.IsNullOrEmpty(xmpDescription))
                {
                    stringBuilder.AppendFormat(@"
                        <dc:description>
                            <rdf:Alt>
                                <rdf:li xml:lang=""x-default"">{0}</rdf:li>
                            </rdf:Alt>
                        </dc:description>", SecurityElement.Escape(xmpDescription));
                }

                if (!string.IsNullOrEmpty(xmpRights))
                {
                    stringBuilder.AppendFormat(@"
                        <dc:rights>
                            <rdf:Alt>
                                <rdf:li xml:lang=""x-default"">{0}</rdf:li>
                            </rdf:Alt>
                        </dc:rights>", SecurityElement.Escape(xmpRights));
                }

                stringBuilder.Append(@"
                        </rdf:Description>
                    </rdf:RDF>
                </x:xmpmeta>
                <?xpacket end=""w""?>");

                // The finished packet is stored as UTF-8 bytes.
                var xmpProfile = new XmpProfile(Encoding.UTF8.GetBytes(stringBuilder.ToString()));
                image.SetProfile(xmpProfile);
            }
        }
        catch (Exception)
        {
            // ignored
        }
    }
}
