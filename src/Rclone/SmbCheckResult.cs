/*
 * Immutable check outcome holding a success flag, exit code and error text.
 */
namespace DalveTro.Rclone;

public sealed record SmbCheckResult(bool IsSuccessful, int ExitCode, string SanitizedError);
