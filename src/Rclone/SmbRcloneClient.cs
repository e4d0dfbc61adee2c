/*
 * Runs a bundled rclone executable as a child process to test, list, copy to and verify an SMB
 * share. Each public operation first validates the options and builds an rclone remote path of the
 * form :smb:share/folder. It then builds an environment holding the host, the user and an obscured
 * password, which comes from a separate rclone obscure run. RunAsync starts rclone with an empty
 * config file plus fixed timeout and retry flags. Expected failures come back as result records,
 * and rclone's stderr is turned into short user-facing messages by substring matching. Copy
 * progress is read live from JSON log lines on stderr.
 */
using System.Buffers;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace DalveTro.Rclone;

/// <summary>
/// Uses the bundled Rclone executable to copy staged photos directly to an SMB share.
/// The obscured SMB password is passed only through the child process environment.
/// </summary>
public sealed class SmbRcloneClient
{
	/// <summary>
	/// Limits the probe cleanup in TryDeleteProbeAsync, which uses its own token so cleanup can
	/// still run after the caller's token has been cancelled.
	/// </summary>
	private static readonly TimeSpan CleanupTimeout = TimeSpan.FromSeconds(10);

	private readonly ILogger<SmbRcloneClient> _logger;
	/// <summary>
	/// Resolved once in the constructor, so a missing executable makes construction throw rather
	/// than failing on the first operation.
	/// </summary>
	private readonly string _rcloneExecutablePath;

	public SmbRcloneClient(ILogger<SmbRcloneClient> logger)
	{
		_logger = logger;
		_rcloneExecutablePath = GetRclonePath();
	}

	/// <summary>
	/// Tests whether the configured SMB share/folder is reachable and writable.
	/// </summary>
	public async Task<SmbConnectionTestResult> TestConnectionAsync(
		SmbConnectionOptions options,
		CancellationToken cancellationToken = default)
	{
		var validationError = Validate(options);

		if (validationError is not null)
		{
			return new SmbConnectionTestResult(false, validationError, SmbConnectionFailureKind.None);
		}

		// The share root plus the optional share folder. The probe file is placed directly inside
		// it.
		var remotePath = BuildRemotePath(options);
		var connectionTestFileName = $".zaldevia-connection-test-{Guid.NewGuid():N}";
		var probePath = $"{remotePath.TrimEnd('/')}/{connectionTestFileName}";
		// Tells the finally block whether a probe file may be left on the share and needs a
		// best-effort delete.
		var probeMayExist = false;

		try
		{
			var environment = await BuildSmbEnvironmentAsync(options, cancellationToken);

			// Listing one level deep checks reachability and read access before anything is
			// written.
			var listResult = await RunAsync(
				["lsjson", remotePath, "--max-depth", "1", "--no-mimetype"],
				environment,
				cancellationToken: cancellationToken);

			if (!listResult.IsSuccessful)
			{
				return BuildConnectionTestFailureResult(
					listResult.StandardError,
					"Could not access the configured SMB share or folder.");
			}

			// Set before touch so that a touch that fails or is cancelled partway still triggers
			// cleanup of a file it may have created.
			probeMayExist = true;

			var createResult = await RunAsync(
				["touch", probePath],
				environment,
				cancellationToken: cancellationToken);

			if (!createResult.IsSuccessful)
			{
				return BuildConnectionTestFailureResult(
					createResult.StandardError,
					"Connected successfully, but the configured folder is not writable.");
			}

			var deleteResult = await RunAsync(
				["deletefile", probePath],
				environment,
				cancellationToken: cancellationToken);

			if (!deleteResult.IsSuccessful)
			{
				return BuildConnectionTestFailureResult(
					deleteResult.StandardError,
					"Connected and created a test file, but could not remove it.");
			}

			// Cleared only after a successful delete. If the delete fails, the flag stays true and
			// the finally block tries the delete once more.
			probeMayExist = false;

			return new SmbConnectionTestResult(true, "Connection successful. The configured folder is readable and writable.", SmbConnectionFailureKind.None);
		}
		catch (OperationCanceledException)
		{
			_logger.LogWarning(
				"SMB connection test was cancelled. RemotePath:{RemotePath} ProbeMayExist:{ProbeMayExist}",
				remotePath,
				probeMayExist);
			// Rethrown so the caller sees the cancellation, but the finally block still runs probe
			// cleanup first.
			throw;
		}
		catch (Exception ex)
		{
			_logger.LogError(
				ex,
				"Unexpected error testing SMB connection. RemotePath:{RemotePath} ProbeMayExist:{ProbeMayExist}",
				remotePath,
				probeMayExist);

			return new SmbConnectionTestResult(false, "Could not test the SMB connection. Please verify the settings and try again.", SmbConnectionFailureKind.None);
		}
		finally
		{
			if (probeMayExist)
			{
				// Passes no caller token. TryDeleteProbeAsync bounds itself with CleanupTimeout
				// and swallows any error, so cleanup never replaces the result or the exception
				// already in flight.
				await TryDeleteProbeAsync(options, probePath);
			}
		}
	}

	/// <summary>
	/// Lists files in the configured SMB share/folder. Direct child folders support nested navigation; recursive listing supports viewing all files deeper in the tree.
	/// </summary>
	public async Task<SmbDirectoryListingResult> ListFilesAsync(
		SmbConnectionOptions options,
		string? relativePath,
		bool recursive,
		CancellationToken cancellationToken = default)
	{
		var validationError = Validate(options);

		if (validationError is not null)
		{
			return new SmbDirectoryListingResult(
				IsSuccessful: false,
				DirectoryExists: false,
				Files: [],
				ExitCode: -1,
				SanitizedError: validationError);
		}

		// For example, " \\Events\\Spring\\ " becomes "Events/Spring", and it is used for both the
		// remote path and the returned file paths.
		var normalizedRelativePath = NormalizePathPart(relativePath);
		var remotePath = BuildRemotePath(options, normalizedRelativePath);

		try
		{
			var environment = await BuildSmbEnvironmentAsync(options, cancellationToken);
			var arguments = new List<string> { "lsjson", remotePath, "--no-mimetype" };

			if (recursive)
			{
				arguments.Add("--recursive");
			}

			var result = await RunAsync(arguments, environment, cancellationToken: cancellationToken);

			if (!result.IsSuccessful)
			{
				// A missing subfolder is reported as a successful, empty listing with
				// DirectoryExists false. The same error with no relative path means the share or
				// share folder itself is missing, so it stays a failure.
				if (!string.IsNullOrEmpty(normalizedRelativePath) && IsMissingDirectoryError(result.StandardError))
				{
					return new SmbDirectoryListingResult(
						IsSuccessful: true,
						DirectoryExists: false,
						Files: [],
						ExitCode: result.ExitCode,
						SanitizedError: null);
				}

				return new SmbDirectoryListingResult(
					IsSuccessful: false,
					DirectoryExists: false,
					Files: [],
					ExitCode: result.ExitCode,
					SanitizedError: BuildFailureMessage(result.StandardError, "Could not list the configured SMB folder."));
			}

			// Paths from rclone are relative to the listed folder. ParseDirectoryListing prefixes
			// them with the relative path so that callers get paths relative to the share folder.
			var files = ParseDirectoryListing(result.StandardOutput, normalizedRelativePath);

			return new SmbDirectoryListingResult(
				IsSuccessful: true,
				DirectoryExists: true,
				Files: files,
				ExitCode: result.ExitCode,
				SanitizedError: null);
		}
		catch (OperationCanceledException)
		{
			_logger.LogWarning(
				"SMB directory listing was cancelled. RemotePath:{RemotePath} Recursive:{Recursive}",
				remotePath,
				recursive);
			throw;
		}
		catch (JsonException ex)
		{
			_logger.LogError(
				ex,
				"SMB directory listing returned unexpected JSON. RemotePath:{RemotePath} Recursive:{Recursive}",
				remotePath,
				recursive);

			return new SmbDirectoryListingResult(
				IsSuccessful: false,
				DirectoryExists: false,
				Files: [],
				ExitCode: -1,
				SanitizedError: "The SMB folder listing returned an unexpected response.");
		}
		catch (Exception ex)
		{
			_logger.LogError(
				ex,
				"Unexpected error listing SMB directory. RemotePath:{RemotePath} Recursive:{Recursive}",
				remotePath,
				recursive);

			return new SmbDirectoryListingResult(
				IsSuccessful: false,
				DirectoryExists: false,
				Files: [],
				ExitCode: -1,
				SanitizedError: "Could not list the configured SMB folder.");
		}
	}

	/// <summary>
	/// Copies a local staging folder into the configured SMB share/folder.
	/// Existing files are skipped when their size matches. Deletion on the destination is intentionally not used.
	/// </summary>
	public async Task<SmbTransferResult> CopyDirectoryAsync(
		SmbConnectionOptions options,
		string localSourceDirectory,
		string destinationRelativePath,
		IProgress<SmbTransferProgress>? progress = null,
		CancellationToken cancellationToken = default)
	{
		var validationError = Validate(options);

		if (validationError is not null)
		{
			return new SmbTransferResult(false, false, 0, -1, validationError);
		}

		if (string.IsNullOrWhiteSpace(localSourceDirectory))
		{
			return new SmbTransferResult(false, false, 0, -1, "The local staging folder is required.");
		}

		if (!Directory.Exists(localSourceDirectory))
		{
			return new SmbTransferResult(false, false, 0, -1, "The local staging folder could not be found.");
		}

		var normalizedDestinationPath = NormalizePathPart(destinationRelativePath);

		// An empty destination is rejected, so a copy can never target the share folder root
		// directly.
		if (string.IsNullOrEmpty(normalizedDestinationPath))
		{
			return new SmbTransferResult(false, false, 0, -1, "The SMB destination folder is required.");
		}

		var remotePath = BuildRemotePath(options, normalizedDestinationPath);
		// Written by the stderr callback as stats lines arrive and read after the process exits to
		// report the final byte count.
		TransferStats? latestStats = null;

		try
		{
			var environment = await BuildSmbEnvironmentAsync(options, cancellationToken);

			// Only upload photo storage content.
			// The final `- /**` rule makes the transfer explicit: only HiRes, Thumbs and Preview may be uploaded.
			var copyArguments = new List<string>
			{
				"copy",
				Path.GetFullPath(localSourceDirectory)
			};
			copyArguments.AddRange(GetPhotoStorageFilterArguments());
			copyArguments.Add(remotePath);
			// Size-only comparison means an existing file with the same length is skipped, even if
			// its content or time differs.
			copyArguments.Add("--size-only");
			copyArguments.Add("--check-first");
			// The JSON log plus stats every 500 ms at NOTICE level make rclone write periodic
			// stats objects to stderr, which the callback below parses.
			copyArguments.Add("--use-json-log");
			copyArguments.Add("--stats=500ms");
			copyArguments.Add("--stats-log-level");
			copyArguments.Add("NOTICE");

			var result = await RunAsync(copyArguments, environment, cancellationToken: cancellationToken, standardErrorLineReceived: line =>
			{
				// Most stderr lines are ordinary log entries without a stats object and are
				// ignored here.
				if (!TryParseTransferStats(line, out var stats))
				{
					return;
				}

				latestStats = stats;
				progress?.Report(stats.Progress);
			});

			if (!result.IsSuccessful)
			{
				return new SmbTransferResult(
					false,
					false,
					0,
					result.ExitCode,
					BuildFailureMessage(result.StandardError, "Could not copy the staged photos to network storage."));
			}

			var bytesTransferred = latestStats?.Progress.BytesTransferred ?? 0;
			// Total is never below the bytes transferred. If no stats line was ever parsed, both
			// are 0 and the final report still shows a fraction of 1.
			var totalBytes = Math.Max(bytesTransferred, latestStats?.Progress.TotalBytes ?? bytesTransferred);
			progress?.Report(new SmbTransferProgress(
				1,
				bytesTransferred,
				totalBytes,
				latestStats?.Progress.SpeedMbps ?? 0,
				EtaSeconds: 0));

			return new SmbTransferResult(
				true,
				false,
				bytesTransferred,
				result.ExitCode,
				null);
		}
		catch (OperationCanceledException)
		{
			_logger.LogWarning(
				"SMB directory copy was cancelled. LocalSourceDirectory:{LocalSourceDirectory} RemotePath:{RemotePath}",
				localSourceDirectory,
				remotePath);
			// Unlike the other operations, a cancelled copy is turned into a result with the
			// cancelled flag set instead of being rethrown.
			return new SmbTransferResult(false, true, 0, -1, "The network storage copy was cancelled.");
		}
		catch (Exception ex)
		{
			_logger.LogError(
				ex,
				"Unexpected error copying directory to SMB. LocalSourceDirectory:{LocalSourceDirectory} RemotePath:{RemotePath}",
				localSourceDirectory,
				remotePath);

			return new SmbTransferResult(false, false, 0, -1, "Could not copy the staged photos to network storage.");
		}
	}

	/// <summary>
	/// Allowlisted photo-storage filters used for every SMB copy/check into the configured photos folder.
	/// Only HiRes, Thumbs and Preview files are eligible; all other files are excluded.
	/// </summary>
	private static IEnumerable<string> GetPhotoStorageFilterArguments()
	{
		// Rclone applies filter rules in order and the first match decides, so the dot-name
		// exclusions must come before the + rules, and the catch-all exclusion must come last.
		var filters = new[]
		{
            // Skip hidden files inside the photo folders before the allowlist rules.
            "- /HiRes/.*",
			"- /Thumbs/.*",
			"- /Preview/.*",
            // Allow the photo folders and everything below them.
            "+ /HiRes/**",
			"+ /Thumbs/**",
			"+ /Preview/**",
            // Explicitly reject every path not matched by the three photo-storage rules above.
            "- /**"
		};

		foreach (var filter in filters)
		{
			// Each rule becomes a separate --filter argument pair. Because arguments are passed
			// through ArgumentList, the spaces inside a rule need no quoting.
			yield return "--filter";
			yield return filter;
		}
	}

	/// <summary>
	/// Verifies that every local staging file exists on the configured SMB destination
	/// with the same byte length.
	/// </summary>
	public async Task<SmbCheckResult> CheckDirectoryAsync(
		SmbConnectionOptions options,
		string localSourceDirectory,
		string destinationRelativePath,
		CancellationToken cancellationToken = default)
	{
		var validationError = Validate(options);

		if (validationError is not null)
		{
			return new SmbCheckResult(false, -1, validationError);
		}

		if (string.IsNullOrWhiteSpace(localSourceDirectory))
		{
			return new SmbCheckResult(false, -1, "The local staging folder is required.");
		}

		if (!Directory.Exists(localSourceDirectory))
		{
			return new SmbCheckResult(false, -1, "The local staging folder could not be found.");
		}

		var normalizedDestinationPath = NormalizePathPart(destinationRelativePath);

		if (string.IsNullOrEmpty(normalizedDestinationPath))
		{
			return new SmbCheckResult(false, -1, "The SMB destination folder is required.");
		}

		var remotePath = BuildRemotePath(options, normalizedDestinationPath);

		try
		{
			var environment = await BuildSmbEnvironmentAsync(options, cancellationToken);

			var checkArguments = new List<string>
			{
				"check",
				Path.GetFullPath(localSourceDirectory),
				remotePath
			};
			// Uses the same filters as the copy, so verification covers exactly the set of files
			// the copy was allowed to upload.
			checkArguments.AddRange(GetPhotoStorageFilterArguments());
			checkArguments.Add("--size-only");
			// One-way checks only that each local file is present on the destination with the same
			// size. Extra remote files do not cause a failure.
			checkArguments.Add("--one-way");

			var result = await RunAsync(checkArguments, environment, cancellationToken: cancellationToken);

			if (!result.IsSuccessful)
			{
				return new SmbCheckResult(
					false,
					result.ExitCode,
					BuildFailureMessage(result.StandardError, "Network storage verification failed. Some staged photos are missing or have a different size."));
			}

			return new SmbCheckResult(true, result.ExitCode, null);
		}
		catch (OperationCanceledException)
		{
			_logger.LogWarning(
				"SMB directory check was cancelled. LocalSourceDirectory:{LocalSourceDirectory} RemotePath:{RemotePath}",
				localSourceDirectory,
				remotePath);
			throw;
		}
		catch (Exception ex)
		{
			_logger.LogError(
				ex,
				"Unexpected error checking SMB directory. LocalSourceDirectory:{LocalSourceDirectory} RemotePath:{RemotePath}",
				localSourceDirectory,
				remotePath);

			return new SmbCheckResult(false, -1, "Could not verify the photos copied to network storage.");
		}
	}

	/// <summary>
	/// Unlike the public methods, this throws on invalid input. It packages the full remote path
	/// together with the credential environment so both can be reused as one value.
	/// </summary>
	internal async Task<SmbPreparedSource> PrepareSourceAsync(
		SmbConnectionOptions options,
		string sourceRelativePath,
		CancellationToken cancellationToken = default)
	{
		var validationError = Validate(options);

		if (validationError is not null)
		{
			throw new InvalidOperationException(validationError);
		}

		var normalizedSourcePath = NormalizePathPart(sourceRelativePath);

		if (string.IsNullOrEmpty(normalizedSourcePath))
		{
			throw new InvalidOperationException("The SMB upload source folder is required.");
		}

		var environment = await BuildSmbEnvironmentAsync(options, cancellationToken);

		return new SmbPreparedSource(BuildRemotePath(options, normalizedSourcePath), environment);
	}

	private async Task<IReadOnlyDictionary<string, string>> BuildSmbEnvironmentAsync(
		SmbConnectionOptions options,
		CancellationToken cancellationToken)
	{
		// Case-insensitive keys so that a later assignment with different casing replaces the
		// entry instead of adding a duplicate.
		var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			["RCLONE_SMB_HOST"] = options.Server.Trim(),
			["RCLONE_SMB_USER"] = options.Username?.Trim() ?? string.Empty
		};

		if (!string.IsNullOrEmpty(options.Password))
		{
			// The plain password goes to rclone on standard input, and rclone obscure with "-"
			// reads it from there. No extra environment variables are added for this run.
			var obscuredPasswordResult = await RunAsync(
				["obscure", "-"],
				new Dictionary<string, string>(),
				standardInput: options.Password,
				cancellationToken: cancellationToken);

			if (!obscuredPasswordResult.IsSuccessful || string.IsNullOrWhiteSpace(obscuredPasswordResult.StandardOutput))
			{
				throw new InvalidOperationException("Rclone could not prepare the SMB credentials.");
			}

			// Trimmed because the obscured value is printed with a trailing newline.
			environment["RCLONE_SMB_PASS"] = obscuredPasswordResult.StandardOutput.Trim();
		}
		else
		{
			// Set explicitly to empty so any RCLONE_SMB_PASS inherited from the parent environment
			// is overridden.
			environment["RCLONE_SMB_PASS"] = string.Empty;
		}

		return environment;
	}

	private async Task TryDeleteProbeAsync(SmbConnectionOptions options, string probePath)
	{
		try
		{
			using var cleanupCts = new CancellationTokenSource(CleanupTimeout);
			// The environment is rebuilt, including a fresh obscure run, under the cleanup token,
			// so the whole cleanup is bounded by CleanupTimeout.
			var environment = await BuildSmbEnvironmentAsync(options, cleanupCts.Token);
			await RunAsync(["deletefile", probePath], environment, cancellationToken: cleanupCts.Token);
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "Could not delete SMB connection test probe during cleanup. ProbePath:{ProbePath}", probePath);
		}
	}

	private async Task<ProcessResult> RunAsync(
		IEnumerable<string> arguments,
		IReadOnlyDictionary<string, string> environment,
		string? standardInput = null,
		CancellationToken cancellationToken = default,
		Action<string>? standardErrorLineReceived = null)
	{
		using var process = new Process
		{
			StartInfo = new ProcessStartInfo
			{
				FileName = _rcloneExecutablePath,
				CreateNoWindow = true,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				RedirectStandardInput = standardInput is not null
			}
		};

		// Use an empty config file; the share details are passed through the environment.
		process.StartInfo.ArgumentList.Add("--config=");

		foreach (var argument in arguments)
		{
			process.StartInfo.ArgumentList.Add(argument);
		}

		// Makes rclone fail instead of waiting for an interactive password prompt that nothing
		// would answer.
		process.StartInfo.ArgumentList.Add("--ask-password=false");

		// Fail quickly on unavailable networks/timeouts instead of allowing an indefinite child process wait.
		process.StartInfo.ArgumentList.Add("--contimeout");
		process.StartInfo.ArgumentList.Add("30s");
		process.StartInfo.ArgumentList.Add("--timeout");
		process.StartInfo.ArgumentList.Add("30s");
		process.StartInfo.ArgumentList.Add("--retries");
		process.StartInfo.ArgumentList.Add("3");
		process.StartInfo.ArgumentList.Add("--low-level-retries");
		process.StartInfo.ArgumentList.Add("3");

		foreach (var (key, value) in environment)
		{
			// ProcessStartInfo.Environment starts as a copy of this process's environment, so
			// these entries are added to, or replace, inherited values.
			process.StartInfo.Environment[key] = value;
		}

		if (!process.Start())
		{
			// Uses the same -1 exit code as the validation failures, so callers treat it as an
			// unsuccessful result.
			return new ProcessResult(-1, string.Empty, "Rclone could not be started.");
		}

		// Kills the process as soon as the token fires, which also unblocks any pending writes to
		// standard input or waits for exit.
		using var cancellationRegistration = cancellationToken.Register(() => TryKill(process));
		// Both streams are read concurrently and before the wait for exit, so a full stdout or
		// stderr pipe cannot block rclone while this method waits for it.
		var standardOutputTask = process.StandardOutput.ReadToEndAsync();
		var standardErrorTask = ReadStandardErrorAsync(process.StandardError, standardErrorLineReceived);

		try
		{
			if (standardInput is not null)
			{
				await process.StandardInput.WriteLineAsync(standardInput.AsMemory(), cancellationToken);
				// Closing standard input signals end of input to rclone obscure after the single
				// line.
				process.StandardInput.Close();
			}

			await process.WaitForExitAsync(cancellationToken);
		}
		catch (OperationCanceledException)
		{
			_logger.LogWarning(
				"Rclone process was cancelled. ExecutablePath:{ExecutablePath}",
				_rcloneExecutablePath);

			TryKill(process);
			// Waiting for exit, then letting both readers finish, ensures the process and pipe
			// reads are complete before the exception leaves and the using block disposes the
			// process.
			await WaitForExitAfterCancellationAsync(process);
			await ObserveOutputTasksAsync(standardOutputTask, standardErrorTask);
			throw;
		}

		// Exit code 0 is the only success, and the output is only complete once both reader tasks
		// have finished.
		return new ProcessResult(process.ExitCode, await standardOutputTask, await standardErrorTask);
	}

	private async Task<string> ReadStandardErrorAsync(StreamReader standardError, Action<string>? lineReceived)
	{
		var output = new StringBuilder();
		string? line;

		while ((line = await standardError.ReadLineAsync()) is not null)
		{
			output.AppendLine(line);

			try
			{
				// A throwing consumer is logged and ignored, so one bad line does not stop the
				// rest of stderr from being read.
				lineReceived?.Invoke(line);
			}
			catch (Exception ex)
			{
				_logger.LogDebug(ex, "SMB rclone stderr line consumer threw while processing progress output.");
			}
		}

		return output.ToString();
	}

	private async Task WaitForExitAfterCancellationAsync(Process process)
	{
		try
		{
			// Uses no token because cancellation has already happened. An error here is only
			// logged so the original cancellation can be rethrown.
			await process.WaitForExitAsync(CancellationToken.None);
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "Could not wait for cancelled rclone process to exit.");
		}
	}

	private async Task ObserveOutputTasksAsync(params Task<string>[] outputTasks)
	{
		try
		{
			// Awaited so the reader tasks do not end with unobserved faults. Their text is
			// discarded.
			await Task.WhenAll(outputTasks);
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "Could not observe rclone output tasks after cancellation.");
		}
	}

	private static string? Validate(SmbConnectionOptions options)
	{
		if (string.IsNullOrWhiteSpace(options.Server))
		{
			return "Server is required.";
		}

		if (string.IsNullOrWhiteSpace(options.ShareName))
		{
			return "Share name is required.";
		}

		return null;
	}

	/// <summary>
	/// Example: ShareName "Photos", ShareFolder "\\Archive\\" and relativePath "Events/Spring"
	/// produce ":smb:Photos/Archive/Events/Spring". With an empty folder and no relative path, the
	/// result is ":smb:Photos".
	/// </summary>
	private static string BuildRemotePath(SmbConnectionOptions options, string? relativePath = null)
	{
		var shareName = NormalizePathPart(options.ShareName);
		var sharePath = NormalizePathPart(options.ShareFolder);
		var childPath = NormalizePathPart(relativePath);
		// Filtering out empty parts avoids a double slash when either the share folder or the
		// child path is absent.
		var combinedPath = string.Join('/', new[] { sharePath, childPath }.Where(part => part.Length > 0));

		if (combinedPath.Length > 0)
		{
			return $":smb:{shareName}/{combinedPath}";
		}

		return $":smb:{shareName}";
	}

	private static string NormalizePathPart(string? value)
	{
		// Trimming whitespace comes first, so slashes exposed after the spaces are removed are
		// also stripped. Only the ends are trimmed, and inner doubled slashes remain.
		return (value ?? string.Empty)
			.Trim()
			.Replace('\\', '/')
			.Trim('/');
	}

	private static SmbConnectionTestResult BuildConnectionTestFailureResult(string errorOutput, string fallback)
	{
		return new SmbConnectionTestResult(
			false,
			BuildFailureMessage(errorOutput, fallback),
			BuildConnectionFailureKind(errorOutput));
	}

	private static SmbConnectionFailureKind BuildConnectionFailureKind(string errorOutput)
	{
		var normalized = errorOutput.ToLowerInvariant();

		// Only this one case is told apart. Every other error maps to None.
		if (normalized.Contains("connect: no route to host"))
		{
			return SmbConnectionFailureKind.NoRouteToHost;
		}

		return SmbConnectionFailureKind.None;
	}

	private static string BuildFailureMessage(string errorOutput, string fallback)
	{
		var normalized = errorOutput.ToLowerInvariant();

		// Categories are checked in this order and the first match wins. For example, text
		// containing both "access denied" and "directory not found" gives the access message.
		if (ContainsAny(normalized, "authentication failed", "logon failure", "attempted logon is invalid", "invalid username or password"))
		{
			return "Authentication failed. Please verify the username and password.";
		}

		if (ContainsAny(normalized, "access is denied", "access denied", "permission denied"))
		{
			return "Access was denied. Please verify the account permissions for this share.";
		}

		if (ContainsAny(normalized, "no such host", "server could not be found", "name resolution"))
		{
			return "The SMB server could not be found. Please verify the server name or IP address.";
		}

		if (ContainsAny(normalized, "connection refused", "network is unreachable", "network path was not found"))
		{
			return "The SMB server could not be reached. Please verify the address and network connection.";
		}

		if (ContainsAny(normalized, "i/o timeout", "context deadline exceeded", "connection timed out"))
		{
			return "The SMB connection timed out. Please verify the server is online and reachable.";
		}

		if (ContainsAny(normalized, "directory not found", "object not found", "no such file or directory"))
		{
			return "The configured share or folder could not be found.";
		}

		// Unrecognized rclone errors fall back to the operation-specific message, so raw stderr
		// text is never returned to callers.
		return fallback;
	}

	private static IReadOnlyList<SmbRemoteFile> ParseDirectoryListing(string standardOutput, string relativePath)
	{
		// Deserializing with default options matches JSON property names to record parameters
		// exactly, including case.
		var items = JsonSerializer.Deserialize<List<RcloneListItem>>(standardOutput)
			?? throw new JsonException("Rclone returned an empty directory listing response.");

		return items
			.Select(item =>
			{
				var itemPath = NormalizePathPart(item.Path);
				var parentPath = relativePath;
				// Example: relativePath "Events" and item path "Spring/a.jpg" give
				// "Events/Spring/a.jpg". At the root, the item path is used unchanged.
				var fullPath = string.Join('/', new[] { parentPath, itemPath }.Where(part => part.Length > 0));

				return new SmbRemoteFile(
					RemotePath: fullPath,
					FileName: string.IsNullOrWhiteSpace(item.Name) ? Path.GetFileName(itemPath) : item.Name,
					Size: item.Size,
					IsDirectory: item.IsDir);
			})
			.ToArray();
	}

	private bool TryParseTransferStats(string jsonLine, [NotNullWhen(true)] out TransferStats? transferStats)
	{
		transferStats = null;

		if (string.IsNullOrWhiteSpace(jsonLine))
		{
			return false;
		}

		try
		{
			using var document = JsonDocument.Parse(jsonLine);

			if (!document.RootElement.TryGetProperty("stats", out var statsElement) ||
			    statsElement.ValueKind != JsonValueKind.Object)
			{
				return false;
			}

			var bytes = GetInt64(statsElement, "bytes");
			var totalBytes = GetInt64(statsElement, "totalBytes");
			var speedBytesPerSecond = GetDouble(statsElement, "speed");
			var estimatedSeconds = GetNullableDouble(statsElement, "eta");
			var errors = GetInt32(statsElement, "errors");
			var fatalError = GetBoolean(statsElement, "fatalError");
			var retryError = GetBoolean(statsElement, "retryError");

			// Example: 250 of 1000 bytes gives 0.25. An unknown or zero total gives 0 instead of
			// dividing by zero.
			var fraction = totalBytes <= 0
				? 0
				: Math.Clamp((double)bytes / totalBytes, 0, 1);

			transferStats = new TransferStats(
				new SmbTransferProgress(
					fraction,
					Math.Max(0, bytes),
					Math.Max(0, totalBytes),
					Math.Max(0, speedBytesPerSecond) * 8 / 1_000_000,
					estimatedSeconds is >= 0 ? estimatedSeconds : null),
				errors,
				fatalError,
				retryError);

			return true;
		}
		catch (JsonException ex)
		{
			_logger.LogDebug(ex, "Could not parse rclone transfer stats JSON.");
			return false;
		}
		catch (InvalidOperationException ex)
		{
			_logger.LogDebug(ex, "Could not parse rclone transfer stats due to invalid JSON state.");
			return false;
		}
		catch (FormatException ex)
		{
			_logger.LogDebug(ex, "Could not parse rclone transfer stats due to invalid number format.");
			return false;
		}
		catch (OverflowException ex)
		{
			_logger.LogDebug(ex, "Could not parse rclone transfer stats because a number was out of range.");
			return false;
		}
	}

	/// <summary>
	/// Missing or non-numeric properties read as 0 so partial stats objects still produce progress.
	/// </summary>
	private static long GetInt64(JsonElement element, string propertyName)
	{
		if (!element.TryGetProperty(propertyName, out var property) ||
		    property.ValueKind != JsonValueKind.Number)
		{
			return 0;
		}

		if (property.TryGetInt64(out var value))
		{
			return value;
		}

		// Reached for decimal or out-of-range numbers. For example, 12.9 becomes 12, -3.7 becomes
		// 0 and 1.5e20 becomes long.MaxValue.
		if (!property.TryGetDouble(out var doubleValue) || !double.IsFinite(doubleValue))
		{
			return 0;
		}

		// Rclone statistics may be emitted as decimal JSON numbers. Clamp before conversion
		// so unusually large values cannot throw and interrupt progress reporting.
		var clamped = Math.Clamp(doubleValue, 0, (double)long.MaxValue);
		return (long)clamped;
	}

	private static int GetInt32(JsonElement element, string propertyName)
	{
		// Any failure, including a decimal value or a number beyond the int range, yields 0
		// instead of throwing.
		return element.TryGetProperty(propertyName, out var property) &&
		       property.ValueKind == JsonValueKind.Number &&
		       property.TryGetInt32(out var value)
			? value
			: 0;
	}

	private static double GetDouble(JsonElement element, string propertyName)
	{
		return element.TryGetProperty(propertyName, out var property) &&
		       property.ValueKind == JsonValueKind.Number &&
		       property.TryGetDouble(out var value)
			? value
			: 0;
	}

	/// <summary>
	/// Returns null when the value is absent or not a number, so callers can tell "unknown" apart
	/// from zero.
	/// </summary>
	private static double? GetNullableDouble(JsonElement element, string propertyName)
	{
		return element.TryGetProperty(propertyName, out var property) &&
		       property.ValueKind == JsonValueKind.Number &&
		       property.TryGetDouble(out var value)
			? value
			: null;
	}

	private static bool GetBoolean(JsonElement element, string propertyName)
	{
		// Checks the kind first because GetBoolean throws on non-boolean values, and the
		// short-circuit means it is only called for true or false.
		return element.TryGetProperty(propertyName, out var property) &&
		       property.ValueKind is JsonValueKind.True or JsonValueKind.False &&
		       property.GetBoolean();
	}

	/// <summary>
	/// Checked only after a failed listing, against lower-cased stderr text that covers both
	/// rclone's and Windows' wording for a missing path.
	/// </summary>
	private static bool IsMissingDirectoryError(string errorOutput)
	{
		var normalized = errorOutput.ToLowerInvariant();
		return ContainsAny(
			normalized,
			"directory not found",
			"object not found",
			"no such file or directory",
			"path does not exist",
			"the system cannot find the path specified");
	}

	private static bool ContainsAny(string value, params string[] candidates)
	{
		// Matching is ordinal and case-sensitive, so callers pass text already lower-cased with
		// ToLowerInvariant.
		return candidates.Any(value.Contains);
	}

	private void TryKill(Process process)
	{
		try
		{
			// HasExited and Kill can throw once the process has exited or been disposed. Those
			// cases are only logged, because the cancellation callback and the catch block may
			// both call this method.
			if (!process.HasExited)
			{
				// Kills the whole tree so that any child processes rclone started do not outlive
				// it.
				process.Kill(entireProcessTree: true);
			}
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "Could not kill rclone process.");
		}
	}

	private static string GetRclonePath()
	{
		var isMac = OperatingSystem.IsMacOS();
		// Only macOS looks at the process architecture. Every other operating system uses the
		// win-amd64 folder and rclone.exe.
		var architecture = isMac
			? RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "macos-arm64" : "macos-amd64"
			: "win-amd64";

		var executableName = isMac ? "rclone" : "rclone.exe";
		// Expects the executable under Rclone/<platform>/ next to the application's base
		// directory.
		var path = Path.Combine(AppContext.BaseDirectory, "Rclone", architecture, executableName);

		if (!File.Exists(path))
		{
			throw new FileNotFoundException("Rclone executable not found.", path);
		}

		return path;
	}

	private sealed record ProcessResult(int ExitCode, string StandardOutput, string StandardError)
	{
		public bool IsSuccessful => ExitCode == 0;
	}

	/// <summary>
	/// Mirrors one entry of rclone lsjson output. Directories carry IsDir true.
	/// </summary>
	private sealed record RcloneListItem(string Path, string Name, long Size, bool IsDir);
	private sealed record TransferStats(SmbTransferProgress Progress, int ErrorCount, bool FatalError, bool RetryError);
}
