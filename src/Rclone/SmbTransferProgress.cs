/*
 * Immutable progress snapshot with percentage, byte counts, speed and an optional ETA in seconds.
 */
namespace DalveTro.Rclone;

public sealed record SmbTransferProgress(
    double Percentage,
    long BytesTransferred,
    long TotalBytes,
    double SpeedMbps,
    double? EtaSeconds);
