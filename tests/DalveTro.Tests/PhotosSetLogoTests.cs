/*
 * Opens the Set Logo page in a headless window while no logo folder exists and continues past the
 * dialog that says so. It then creates the folder and sets a logo and a print mark from temporary
 * PNGs. The copies are stored as logo.png and printmark.png, and reloading the page reads them
 * back.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using DalveTro.Services;
using DalveTro.ViewModels;
using SkiaSharp;

namespace DalveTro.Tests;

/// <summary>The Set Logo page and the darkroom's logo folder (X:\Templates\Borders\Logos, a folder of that name here).
/// In the Preferences collection because the dialog host is one shared instance.</summary>
[Collection("Preferences")]
public class PhotosSetLogoTests
{
    [AvaloniaFact]
    public async Task WithoutTheLogoDriveItAsksThenAChosenLogoAndPrintMarkAreKeptThere()
    {
        var vm = TestApp.Get<SetLogoViewModel>();
        var window = new Window { Content = new SetLogoView { DataContext = vm } };
        window.Show();
        await TestWait.Until(() => DialogHost.Instance.IsDialogOpen);
        Assert.Contains("Logo Drive Not Available", TestWait.DialogText());
        DialogHost.Instance.Close(false); // Continue
        await TestWait.Until(() => !DialogHost.Instance.IsDialogOpen);
        // Continuing without the folder leaves no logo loaded.
        Assert.Null(vm.Logo);

        var logos = Directory.CreateDirectory(@"X:\Templates\Borders\Logos").FullName;
        using var dir = new TempDir();
        try
        {
            File.WriteAllBytes(dir.File("logo.png"), Png(SKColors.Navy, 80));
            File.WriteAllBytes(dir.File("mark.png"), Png(SKColors.Gold, 30));
            await vm.SetLogo(dir.File("logo.png"));
            await vm.SetPrintMark(dir.File("mark.png"));

            Assert.Equal(File.ReadAllBytes(dir.File("logo.png")), File.ReadAllBytes(Path.Combine(logos, "logo.png")));
            Assert.Equal(File.ReadAllBytes(dir.File("mark.png")), File.ReadAllBytes(Path.Combine(logos, "printmark.png")));
            vm.Logo = null;
            vm.PrintMark = null;
            await vm.LoadLogos(); // as the page does when it shows again
            // The widths 80 and 30 tell the reloaded logo and print mark apart, so a swap between
            // them fails the test.
            Assert.Equal((80, 30), (vm.Logo.PixelSize.Width, vm.PrintMark.PixelSize.Width));
        }
        finally
        {
            window.Close();
            // The logo folder is deleted so the next run again starts without it and meets the
            // dialog.
            Directory.Delete(logos, true);
        }
    }

    /// <summary>
    /// Encodes a solid-colour PNG 20 pixels high; callers vary only the width and colour.
    /// </summary>
    private static byte[] Png(SKColor color, int width)
    {
        using var bitmap = new SKBitmap(width, 20);
        bitmap.Erase(color);
        return SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }
}
