/*
 * Pairs a source path with environment variables, keeping both out of its text form.
 */
using System.Collections.Generic;

namespace DalveTro.Rclone;

internal sealed record SmbPreparedSource(
    string SourcePath,
    IReadOnlyDictionary<string, string> Environment)
{
    /// <summary>
    /// Replaces the record's generated ToString, so formatting this record does not print the path
    /// or the environment values.
    /// </summary>
    public override string ToString() => "SMB prepared source (connection details redacted)";
}
