using System.Globalization;
using System.Text.RegularExpressions;
using DalveTro.Models;
using DalveTro.ViewModels;
using SkiaSharp;

namespace DalveTro.Tests;

/// <summary>Pictures, packages and the cups-pdf output folder for the printing tests (queue "PDF", see stubs/cups-setup.sh).</summary>
internal static class PrintingTestSupport
{
    public const string Queue = "PDF";

    public static string NewTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dalvetro-printing-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A 600x400 JPEG.</summary>
    public static string WriteJpeg(string dir, string name)
    {
        using var bitmap = new SKBitmap(600, 400);
        using (var canvas = new SKCanvas(bitmap)) canvas.Clear(SKColors.SteelBlue);
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 80);
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    public static PrintPagePackageConfigViewModel Package(string name, OutputOption output = OutputOption.DefaultPrinter, string? pageSize = null)
    {
        var package = new PrintPagePackageConfigViewModel { IsEnabled = true, PackageId = 1, PackageName = name };
        package.SelectedOutputOption = EnumHelper.GetOutputOptionValuesWithDescriptions().First(x => x.Value == output);
        package.SelectedPrinterName = Queue;
        if (pageSize is not null)
            package.SetPrinterSettings(Queue, new MacPrinterQueueSettings { UsePrinterDefaults = false, PaperSizeCode = pageSize });
        return package;
    }

    /// <summary>cups-pdf's Out folder (/etc/cups/cups-pdf.conf) for this user.</summary>
    public static string CupsPdfOutDir()
    {
        var line = File.ReadLines("/etc/cups/cups-pdf.conf").LastOrDefault(l => l.StartsWith("Out ")) ?? "Out ${HOME}/PDF";
        return line[4..].Trim().Replace("${HOME}", Environment.GetEnvironmentVariable("HOME") ?? "/root");
    }

    /// <summary>The PDFs cups-pdf wrote for jobs whose title starts with the stem (it keeps the title in the name).</summary>
    public static string[] PdfsFor(string stem) =>
        Directory.Exists(CupsPdfOutDir()) ? Directory.GetFiles(CupsPdfOutDir(), stem + "*.pdf") : [];

    public static async Task<string> WaitForPdf(string stem, int timeoutSeconds = 30)
    {
        await TestWait.Until(() => PdfsFor(stem).Any(f => new FileInfo(f).Length > 0), timeoutSeconds);
        await Task.Delay(300); // cups-pdf may still be closing the file
        return PdfsFor(stem).First();
    }

    /// <summary>The first page's MediaBox width and height in points.</summary>
    public static (double Width, double Height) MediaBox(string pdfPath)
    {
        var text = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(pdfPath));
        var match = Regex.Match(text, @"/MediaBox\s*\[\s*([\d.]+)\s+([\d.]+)\s+([\d.]+)\s+([\d.]+)\s*\]");
        Assert.True(match.Success, "no MediaBox in " + pdfPath);
        double N(int i) => double.Parse(match.Groups[i].Value, CultureInfo.InvariantCulture);
        return (N(3) - N(1), N(4) - N(2));
    }
}
