/*
 * Holds an SMB source's remote files split into HiRes, Thumbs and Preview lists.
 */
using DalveTro.Models;
using DalveTro.Utility;
using Serilog;

namespace DalveTro.Rclone;

public sealed record SmbPhotoGroups(
    IReadOnlyList<SmbRemoteFile> HiRes,
    IReadOnlyList<SmbRemoteFile> Thumbs,
    IReadOnlyList<SmbRemoteFile> Preview);
