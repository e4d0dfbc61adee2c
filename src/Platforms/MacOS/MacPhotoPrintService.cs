/*
 * Lists CUPS printers and submits print jobs on macOS by running the lp and lpstat command-line
 * tools as child processes. Discovery runs lpstat -d for the default destination and lpstat -p for
 * installed queues through RunCommand, which forces the C locale and polls for cancellation. Both
 * Print overloads build lp arguments with the destination first, job options next and the document
 * last. They succeed only when lp exits with code 0 within PrintTimeoutMilliseconds; exceptions
 * are logged and turned into false.
 */
using System.Diagnostics;
using DalveTro.Interfaces;
using DalveTro.Models;
using DalveTro.Services.AutoPrint;
using Microsoft.Extensions.Logging;

namespace DalveTro.Platforms.MacOS;

public class MacPhotoPrintService : IPhotoPrintService
{
    /// <summary>
    /// Both print paths wait this long, 30 seconds, for lp; on timeout the process is killed and
    /// false is returned.
    /// </summary>
    private const int PrintTimeoutMilliseconds = 30000;
    private readonly ILogger<MacPhotoPrintService> _logger;

    public MacPhotoPrintService(ILogger<MacPhotoPrintService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The list always starts with the default-printer placeholder, then one entry per lpstat
    /// queue, flagged when its name equals the lpstat -d name exactly. If lpstat fails or throws, a
    /// warning is logged and whatever was collected so far is returned.
    /// </summary>
    public Task<IReadOnlyList<PrinterInfo>> GetAvailablePrintersAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run<IReadOnlyList<PrinterInfo>>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            var printers = new List<PrinterInfo> { PrinterInfo.CreateDefaultPrinterOption() };
            try
            {
                var defaultPrinter = GetSystemDefaultPrinterName(cancellationToken);

                // Enumerate installed CUPS printer names from the macOS print system.
                foreach (var printerName in GetInstalledPrinterNames(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    printers.Add(new PrinterInfo(
                        printerName,
                        printerName,
                        null,
                        false,
                        string.Equals(printerName, defaultPrinter, StringComparison.Ordinal)));
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation reaches the caller instead of being swallowed by the
                // general catch below.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to enumerate macOS printers.");
            }

            return printers;
        }, cancellationToken);
    }

    /// <summary>
    /// Rejects a blank or missing path before starting lp, then passes the path as lp's file
    /// argument; only stderr is redirected, for the failure log.
    /// </summary>
    public bool Print(string photoFilePath, string? printerName = null, IReadOnlyList<KeyValuePair<string, string>>? jobOptions = null)
    {
        if (string.IsNullOrWhiteSpace(photoFilePath) || !File.Exists(photoFilePath))
        {
            return false;
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "/usr/bin/lp",
                UseShellExecute = false,
                RedirectStandardOutput = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            AddPrinterArgument(psi, printerName);
            AddJobOptions(psi, jobOptions);
            psi.ArgumentList.Add(photoFilePath);

            LogJobOptions(printerName, jobOptions);
            return RunProcess(psi, "macOS file print", printerName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "macOS file print submission failed for {FileName} and printer {PrinterName}.",
                AutoPrintLogSanitizer.FileName(photoFilePath), printerName ?? "SystemDefault");
            return false;
        }
    }

    /// <summary>
    /// Rejects null or empty data; a blank documentName becomes "Photo" as the job title given with
    /// -t, and mimeType is sent as the document-format option.
    /// </summary>
    public bool Print(byte[] imageBytes, string mimeType, string? documentName = null, string? printerName = null, IReadOnlyList<KeyValuePair<string, string>>? jobOptions = null)
    {
        if (imageBytes == null || imageBytes.Length == 0)
        {
            return false;
        }

        try
        {
            var docName = string.IsNullOrWhiteSpace(documentName) ? "Photo" : documentName;
            var psi = new ProcessStartInfo
            {
                FileName = "/usr/bin/lp",
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            AddPrinterArgument(psi, printerName);
            AddJobOptions(psi, jobOptions);
            psi.ArgumentList.Add("-o");
            psi.ArgumentList.Add($"document-format={mimeType}");
            psi.ArgumentList.Add("-t");
            psi.ArgumentList.Add(docName);
            // The "-" file argument makes lp read the document from standard input, which is why
            // stdin is redirected.
            psi.ArgumentList.Add("-");

            LogJobOptions(printerName, jobOptions);
            using var process = Process.Start(psi);
            if (process is null) return false;
            
            // Bytes go to the raw BaseStream so no text encoding is applied; closing stdin marks
            // end of input, without which lp would wait until the timeout kills it.
            process.StandardInput.BaseStream.Write(imageBytes, 0, imageBytes.Length);
            process.StandardInput.BaseStream.Flush();
            process.StandardInput.Close();
            
            if (!process.WaitForExit(PrintTimeoutMilliseconds))
            {
                try { process.Kill(); } catch { }
                return false;
            }

            var error = process.StandardError.ReadToEnd();
            var success = process.ExitCode == 0;
            if (!success)
            {
                _logger.LogError("macOS byte print failed with exit code {ExitCode}. Printer: {PrinterName}. Error: {Error}",
                    process.ExitCode, printerName, error);
            }
            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "macOS byte print submission failed for {DocumentName}, MIME type {MimeType}, and printer {PrinterName}.",
                AutoPrintLogSanitizer.FileName(documentName), mimeType, printerName ?? "SystemDefault");
            return false;
        }
    }

    /// <summary>
    /// Keeps the name from each lpstat -p line starting with "printer ". A non-zero exit logs a
    /// warning and yields an empty list, and duplicate names, compared case-sensitively, are
    /// dropped.
    /// </summary>
    private IReadOnlyList<string> GetInstalledPrinterNames(CancellationToken cancellationToken)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "/usr/bin/lpstat",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("-p");

        var result = RunCommand(psi, cancellationToken);
        if (result.ExitCode != 0)
        {
            _logger.LogWarning("lpstat -p failed with exit code {ExitCode}. Error: {Error}", result.ExitCode, result.Error);
            return [];
        }

        var names = new List<string>();
        foreach (var line in result.Output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var name = ParsePrinterName(line);
            if (!string.IsNullOrWhiteSpace(name))
            {
                names.Add(name);
            }
        }

        return names.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Returns the trimmed text after "system default destination:" on the first output line, e.g.
    /// "system default destination: Office_Laser" gives "Office_Laser"; a non-zero exit or any
    /// other first line gives null.
    /// </summary>
    private string? GetSystemDefaultPrinterName(CancellationToken cancellationToken)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "/usr/bin/lpstat",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("-d");

        var result = RunCommand(psi, cancellationToken);
        if (result.ExitCode != 0)
        {
            _logger.LogWarning("lpstat -d failed with exit code {ExitCode}. Error: {Error}", result.ExitCode, result.Error);
            return null;
        }

        var line = result.Output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        const string prefix = "system default destination:";
        return line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? line[prefix.Length..].Trim()
            : null;
    }

    /// <summary>
    /// Takes the token after "printer " up to the next space, e.g. "printer Office_Laser is idle."
    /// gives "Office_Laser"; with no further space the whole remainder is returned, and lines
    /// without the prefix give null.
    /// </summary>
    private static string? ParsePrinterName(string line)
    {
        const string prefix = "printer ";
        if (!line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var rest = line[prefix.Length..].TrimStart();
        var separator = rest.IndexOf(' ');
        return separator >= 0 ? rest[..separator] : rest;
    }

    /// <summary>
    /// A blank printerName adds no -d, leaving lp to use the system default destination.
    /// </summary>
    private static void AddPrinterArgument(ProcessStartInfo psi, string? printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            return;

        psi.ArgumentList.Add("-d");
        psi.ArgumentList.Add(printerName);
    }

    /// <summary>
    /// Each pair becomes -o key=value; a null list adds nothing, and pairs with a blank key or
    /// value are skipped.
    /// </summary>
    private static void AddJobOptions(ProcessStartInfo psi, IReadOnlyList<KeyValuePair<string, string>>? jobOptions)
    {
        if (jobOptions is null)
            return;

        foreach (var option in jobOptions)
        {
            if (string.IsNullOrWhiteSpace(option.Key) || string.IsNullOrWhiteSpace(option.Value))
                continue;

            psi.ArgumentList.Add("-o");
            psi.ArgumentList.Add($"{option.Key}={option.Value}");
        }
    }

    private void LogJobOptions(string? printerName, IReadOnlyList<KeyValuePair<string, string>>? jobOptions)
    {
        if (jobOptions is { Count: > 0 })
        {
            _logger.LogInformation("macOS print options for {PrinterName}: {Options}",
                printerName ?? "SystemDefault",
                string.Join(", ", jobOptions.Select(option => $"{option.Key}={option.Value}")));
        }
    }

    /// <summary>
    /// Returns false if lp does not start, runs past the timeout (it is then killed) or exits
    /// non-zero; only the last case is logged, with operationName and stderr.
    /// </summary>
    private bool RunProcess(ProcessStartInfo psi, string operationName, string? printerName)
    {
        using var process = Process.Start(psi);
        if (process is null) return false;

        if (!process.WaitForExit(PrintTimeoutMilliseconds))
        {
            try { process.Kill(); } catch { }
            return false;
        }

        var error = process.StandardError.ReadToEnd();
        var success = process.ExitCode == 0;
        if (!success)
        {
            _logger.LogError("{OperationName} failed with exit code {ExitCode}. Printer: {PrinterName}. Error: {Error}",
                operationName, process.ExitCode, printerName, error);
        }
        return success;
    }

    /// <summary>
    /// Waits in 100 ms steps so the token is checked about ten times a second, throwing
    /// OperationCanceledException when cancelled. A process that fails to start gives exit code -1,
    /// which callers handle like any other non-zero exit.
    /// </summary>
    private static (int ExitCode, string Output, string Error) RunCommand(ProcessStartInfo psi, CancellationToken cancellationToken)
    {
        psi.Environment["LANG"] = psi.Environment["LC_ALL"] = "C"; // the parsing expects CUPS's English output
        using var process = Process.Start(psi);
        if (process is null)
        {
            return (-1, string.Empty, "Process failed to start.");
        }

        while (!process.WaitForExit(100))
        {
            cancellationToken.ThrowIfCancellationRequested();
        }

        return (process.ExitCode, process.StandardOutput.ReadToEnd(), process.StandardError.ReadToEnd());
    }
}
