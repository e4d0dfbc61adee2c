/*
 * Loads a CUPS queue's printer description together with the choices currently set for it.
 * LoadAsync moves the work onto the thread pool. Load gets a PPD path from the helper, parses the
 * file with PpdReader and deletes it, then ReadCurrentChoices runs lpoptions to collect each
 * option's selected choice. A missing PPD throws, while any failure reading the current choices
 * yields an empty or partial dictionary.
 */
using System.Diagnostics;
using DalveTro.Platforms.MacOS.Printing;

namespace DalveTro.Platforms.MacOS.Printing;

public sealed class MacPrinterPpdService
{
    public Task<(PpdDocument Document, IReadOnlyDictionary<string, string> CurrentChoices)> LoadAsync(string queueName) => Task.Run(() => Load(queueName));

    private static (PpdDocument Document, IReadOnlyDictionary<string, string> CurrentChoices) Load(string queueName)
    {
        long modifiedTime = 0;
        var ppdPath = CupsPpd3Helper.GetPpdPathThreadSafe(queueName, ref modifiedTime, null);
        if (string.IsNullOrWhiteSpace(ppdPath) || !File.Exists(ppdPath)) throw new FileNotFoundException($"CUPS did not return a PPD for '{queueName}'.");

        PpdDocument document;
        // The finally deletes the file whether parsing succeeds or throws. I/O and permission
        // errors from the delete are ignored so they cannot replace the parse outcome.
        try
        {
            document = PpdReader.Parse(ppdPath);
        }
        finally { try { File.Delete(ppdPath); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }

        return (document, ReadCurrentChoices(queueName));
    }

    private static IReadOnlyDictionary<string, string> ReadCurrentChoices(string queueName)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var process = new Process { StartInfo = new ProcessStartInfo { FileName = "/usr/bin/lpoptions", UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true } };
            process.StartInfo.ArgumentList.Add("-p");
            process.StartInfo.ArgumentList.Add(queueName);
            process.StartInfo.ArgumentList.Add("-l");
            process.StartInfo.Environment["LANG"] = process.StartInfo.Environment["LC_ALL"] = "C"; // the parsing expects CUPS's English output
            process.Start();
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            var exit = process.WaitForExitAsync();
            // Both streams are read concurrently, so a full pipe cannot stall the child. If the
            // process has not finished after 10 seconds it is killed, and the dictionary stays
            // empty.
            if (!Task.WhenAll(stdout, stderr, exit).Wait(TimeSpan.FromSeconds(10))) process.Kill();
            else if (process.ExitCode == 0)
            {
                // lpoptions -l stars the current choice, so "PageSize/Media Size: Letter *A4"
                // gives key PageSize and value A4. Lines without a slash before the first colon,
                // or without a starred token, are skipped.
                foreach (var line in stdout.Result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var colon = line.IndexOf('/');
                    var optionColon = line.IndexOf(':');
                    if (colon <= 0 || optionColon <= colon) continue;
                    var choice = line[(optionColon + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(token => token.StartsWith('*'));
                    if (choice is not null) result[line[..colon].Trim()] = choice[1..];
                }
            }
        }
        catch (Exception) { }
        return result;
    }
}
