using DalveTro.ImageProcessing;
using ImageMagick;
using SkiaSharp;

namespace DalveTro.Tests;

public class SkiaSharpConverterTests
{
    private readonly SkiaSharpConverter _converter = TestApp.Get<SkiaSharpConverter>();

    private static void WritePhoto(string path, int width, int height, bool withMetadata)
    {
        using var image = new MagickImage(TestImages.Jpeg(SKColors.Orange, width, height));
        if (withMetadata)
        {
            var exif = new ExifProfile();
            exif.SetValue(ExifTag.DateTimeOriginal, "2024:05:01 10:00:00");
            image.SetProfile(exif);
            var iptc = new IptcProfile();
            iptc.SetValue(IptcTag.CopyrightNotice, "B42");
            iptc.SetValue(IptcTag.Keyword, "team");
            // Keyword is set twice and both values are kept; the metadata helper reports them
            // joined as "team;red".
            iptc.SetValue(IptcTag.Keyword, "red");
            iptc.SetValue(IptcTag.Byline, "Studio");
            image.SetProfile(iptc);
        }
        image.Write(path);
    }

    private static (int, int) Size(string path)
    {
        using var image = new MagickImage(path);
        return ((int)image.Width, (int)image.Height);
    }

    [Fact]
    public async Task ThumbnailAndPreviewFitTheirBoxesAndKeepMetadata()
    {
        using var dir = new TempDir();
        WritePhoto(dir.File("hi.jpg"), 2000, 1000, withMetadata: true);

        await _converter.CreateThumbnailAndPreviews(dir.File("hi.jpg"), dir.File("t.jpg"), dir.File("p.jpg"));

        // A 2000x1000 photo gives a 300x150 thumbnail and a 1000x500 preview. The long side is
        // scaled to 300 and 1000, and the short side follows the 2:1 ratio.
        Assert.Equal((300, 150), Size(dir.File("t.jpg")));
        Assert.Equal((1000, 500), Size(dir.File("p.jpg")));
        foreach (var output in new[] { "t.jpg", "p.jpg" })
        {
            var meta = ImageMetaDataHelper.GetImageMetaData(dir.File(output))!;
            Assert.Equal(("B42", "team;red", "Studio"), (meta.Iptc.Copyright, meta.Iptc.Keywords, meta.Iptc.Byline));
            Assert.Equal("2024:05:01 10:00:00", meta.Exif.DateTimeOriginal);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CopyrightIsWrittenOnlyIntoFilesThatHaveExif(bool withExif)
    {
        using var dir = new TempDir();
        var path = dir.File("hi.jpg");
        WritePhoto(path, 100, 100, withMetadata: withExif);
        // The original bytes are kept so that, without EXIF, the test can show the file was not
        // rewritten at all.
        var before = File.ReadAllBytes(path);

        await _converter.AddCopyRightsExifProfile(path, "B42");

        using var image = new MagickImage(path);
        Assert.Equal(withExif ? "B42" : null, image.GetExifProfile()?.GetValue(ExifTag.Copyright)?.Value);
        if (!withExif) Assert.Equal(before, File.ReadAllBytes(path));
    }
}
