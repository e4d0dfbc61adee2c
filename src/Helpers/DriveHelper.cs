using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalveTro.Helpers
{
    /// <summary>
    /// Helper class for drive operations and information.
    /// </summary>
    public class DriveHelper
    {
        /// <summary>
        /// Drive details for one filesystem path.
        /// </summary>
        /// <param name="RootPath">The normalized root path of the drive.</param>
        /// <param name="DriveType">The standard .NET drive type.</param>
        /// <param name="IsReady">True when the drive is ready for use.</param>
        public sealed record DriveDetails(string RootPath, DriveType DriveType, bool IsReady)
        {
            public bool IsLocalDrive => DriveHelper.IsLocalDrive(DriveType, IsReady);
        }

        /// <summary>
        /// One drive as seen during a single enumeration, with RootPath already normalized.
        /// </summary>
        internal sealed record DriveSnapshot(string RootPath, DriveType DriveType, bool IsReady);

        /// <summary>
        /// Replaceable so the drive list can be supplied without querying the system. The default
        /// enumerates the drives afresh on every call.
        /// </summary>
        internal static Func<IEnumerable<DriveSnapshot>> DriveSnapshotProvider { get; set; } = GetSystemDriveSnapshots;

        internal static bool IsLocalDrive(DriveType driveType, bool isReady)
        {
            // A drive that is not ready is never local, whatever its type.
            return isReady && (driveType == DriveType.Fixed || driveType == DriveType.Removable);
        }

        /// <summary>
        /// Checks if the specified folder path is on the OS root drive.
        /// Returns false for unmounted external volumes, including USB volumes under /Volumes.
        /// </summary>
        /// <param name="folderPath">The full path of the folder to check.</param>
        /// <returns>True if the folder is on the OS root drive, otherwise false.</returns>
        /// <exception cref="ArgumentException">Thrown when the folder path is null or empty.</exception>
        public static bool IsOnOSRootDrive(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                throw new ArgumentException("Folder path cannot be null or empty.", nameof(folderPath));
            }

            var driveDetails = GetDriveDetails(folderPath);

            if (string.IsNullOrEmpty(driveDetails.RootPath))
            {
                throw new ArgumentException("Invalid folder path.", nameof(folderPath));
            }

            var osRootDrive = GetOSRootDrive();

            // Only physical drives (Fixed or Removable) count as local.
            // Excludes: Network shares, CD-ROMs, RAM disks, Unknown, and NoRootDirectory.
            if (!driveDetails.IsLocalDrive)
            {
                return false;
            }

            // On Windows both roots come from Path.GetPathRoot, e.g. "C:\". On Unix the OS root is
            // "/".
            return string.Equals(driveDetails.RootPath, osRootDrive, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks if the specified folder path is on a local drive.
        /// Local drives are restricted to Fixed (HDD,SSD) and Removable (USB, External).
        /// </summary>
        /// <param name="folderPath">The full path of the folder to check.</param>
        /// <returns>True if the folder is on a local drive, otherwise false.</returns>
        /// <exception cref="ArgumentException">Thrown when the folder path is null or empty.</exception>
        public static bool IsFolderOnLocalDrive(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                throw new ArgumentException("Folder path cannot be null or empty.", nameof(folderPath));
            }

            return GetDriveDetails(folderPath).IsLocalDrive;
        }

        /// <summary>
        /// Gets information about the drive containing the specified folder path.
        /// </summary>
        /// <param name="folderPath">The full path of the folder to check.</param>
        /// <returns>Drive details including root path, type, and readiness state.</returns>
        /// <exception cref="ArgumentException">Thrown when the folder path is null or empty.</exception>
        public static DriveDetails GetDriveDetails(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                throw new ArgumentException("Folder path cannot be null or empty.", nameof(folderPath));
            }

            var rootPath = GetDriveRoot(folderPath);

            if (string.IsNullOrEmpty(rootPath))
            {
                throw new ArgumentException("Invalid folder path.", nameof(folderPath));
            }

            // UNC roots such as "\\server\share" are reported as a not-ready network drive without
            // being queried, so they never count as local.
            if (OperatingSystem.IsWindows() && rootPath.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return new DriveDetails(rootPath, DriveType.Network, false);
            }

            // Snapshot roots are normalized before comparing. When no snapshot matches, DriveInfo
            // is queried directly.
            var driveSnapshot = DriveSnapshotProvider().FirstOrDefault(drive =>
                string.Equals(NormalizeDriveRoot(drive.RootPath), rootPath, GetRootComparison()));

            if (driveSnapshot is not null)
            {
                return new DriveDetails(rootPath, driveSnapshot.DriveType, driveSnapshot.IsReady);
            }

            // Any failure while creating or reading DriveInfo yields an Unknown, not-ready drive
            // instead of an exception.
            try
            {
                var driveInfo = new DriveInfo(rootPath);
                return new DriveDetails(rootPath, driveInfo.DriveType, driveInfo.IsReady);
            }
            catch
            {
                return new DriveDetails(rootPath, DriveType.Unknown, false);
            }
        }

        /// <summary>
        /// Gets the available free space of the drive containing the specified folder path.
        /// </summary>
        /// <param name="folderPath">The full path of the folder to check.</param>
        /// <returns>The amount of free space on the drive in bytes.</returns>
        /// <exception cref="ArgumentException">Thrown when the folder path is null or empty.</exception>
        /// <exception cref="IOException">Thrown when the drive is not ready.</exception>
        public static long GetFreeSpace(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                throw new ArgumentException("Folder path cannot be null or empty.", nameof(folderPath));
            }

            var rootPath = GetDriveRoot(folderPath);

            if (string.IsNullOrEmpty(rootPath))
            {
                throw new ArgumentException("Invalid folder path.", nameof(folderPath));
            }

            // Queried directly, bypassing DriveSnapshotProvider. The DriveInfo constructor can
            // throw for a root it does not accept.
            var driveInfo = new DriveInfo(rootPath);

            if (!driveInfo.IsReady)
            {
                throw new IOException("The drive is not ready.");
            }

            // AvailableFreeSpace is the space available to the current user, which can be less
            // than the drive's total free space when quotas apply.
            return driveInfo.AvailableFreeSpace;
        }

        /// <summary>
        /// Checks if two folder paths are on the same drive.
        /// </summary>
        /// <param name="folderPath1">The first folder path.</param>
        /// <param name="folderPath2">The second folder path.</param>
        /// <returns>True if both folders are on the same drive, otherwise false.</returns>
        /// <exception cref="ArgumentException">Thrown when either folder path is null or empty.</exception>
        public static bool AreFoldersOnSameDrive(string folderPath1, string folderPath2)
        {
            // Whitespace-only paths are rejected here, unlike in the other public methods.
            if (string.IsNullOrWhiteSpace(folderPath1) || string.IsNullOrWhiteSpace(folderPath2))
            {
                throw new ArgumentException("Folder paths cannot be null or empty.");
            }

            // A failure resolving either root yields false instead of an exception.
            try
            {
                var driveRoot1 = GetDriveRoot(folderPath1);
                var driveRoot2 = GetDriveRoot(folderPath2);

                return string.Equals(driveRoot1, driveRoot2, GetRootComparison());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Example: a system folder of "C:\Windows\System32" gives "C:\". The result is empty if no
        /// root can be taken.
        /// </summary>
        private static string GetOSRootDrive()
        {
            // Windows: os root is the root of the system folder
            // Unix-like systems: os root is always /
            return OperatingSystem.IsWindows()
                ? Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? string.Empty
                : "/";
        }

        /// <summary>
        /// On Windows the root is taken from the path text alone, e.g. "D:\data\x" gives "D:\". On
        /// Unix it depends on the current drive list.
        /// </summary>
        private static string GetDriveRoot(string folderPath)
        {
            // On Unix, resolve the drive root from the filesystem path and the known mount points.
            return OperatingSystem.IsWindows()
                ? Path.GetPathRoot(Path.GetFullPath(folderPath)) ?? string.Empty
                : ResolveUnixDriveRoot(folderPath, DriveSnapshotProvider());
        }

        /// <summary>
        /// Picks the mounted drive with the longest root that contains the path. For example, with
        /// mounts "/" and "/home", the path "/home/u/x" gives "/home". With useNearestExistingPath,
        /// a folder that does not exist yet is resolved through its nearest existing ancestor.
        /// </summary>
        internal static string ResolveUnixDriveRoot(string folderPath, IEnumerable<DriveSnapshot> drives, bool useNearestExistingPath = true)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                throw new ArgumentException("Folder path cannot be null or empty.", nameof(folderPath));
            }

            // Paths starting with "/" are used verbatim, so "." and ".." segments stay in place.
            // Only relative paths are resolved against the current directory.
            var fullPath = folderPath.StartsWith("/", StringComparison.Ordinal)
                ? folderPath
                : Path.GetFullPath(folderPath);
            var pathToInspect = useNearestExistingPath ? GetNearestExistingPath(fullPath) : fullPath;
            var normalizedPath = NormalizeUnixPath(pathToInspect);

            // Roots are normalized before comparing, so "/mnt/usb/" matches "/mnt/usb". Comparison
            // is case-sensitive. On equal root lengths, the first drive in enumeration order wins.
            var longestMatchingSnapshot = drives
                .Select(drive => drive with { RootPath = NormalizeDriveRoot(drive.RootPath) })
                .Where(drive => IsSameOrChildPath(normalizedPath, drive.RootPath, StringComparison.Ordinal))
                .OrderByDescending(drive => drive.RootPath.Length)
                .FirstOrDefault();

            var macVolumesRootCandidate = GetMacVolumesRootCandidate(normalizedPath);

            // When only "/" matches, prefer the /Volumes mount point; otherwise fall back to root.
            if (longestMatchingSnapshot?.RootPath == "/" && macVolumesRootCandidate is not null)
            {
                return macVolumesRootCandidate;
            }

            // The result is never empty. When no drive matches, it is the /Volumes candidate or
            // "/".
            return longestMatchingSnapshot?.RootPath ?? macVolumesRootCandidate ?? "/";
        }

        private static IEnumerable<DriveSnapshot> GetSystemDriveSnapshots()
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                bool isReady;

                try
                {
                    // A failure reading IsReady marks that drive not ready rather than ending the
                    // enumeration.
                    isReady = drive.IsReady;
                }
                catch
                {
                    isReady = false;
                }

                // Roots are stored normalized, e.g. "C:\" becomes "C:" and "/" stays "/".
                yield return new DriveSnapshot(NormalizeDriveRoot(drive.RootDirectory.FullName), drive.DriveType, isReady);
            }
        }

        /// <summary>
        /// Walks up until something exists. For example, "/data/new/sub" with only "/data" present
        /// returns "/data". The loop stops once the parent is empty or equals the current path, and
        /// fullPath is then returned unchanged.
        /// </summary>
        private static string GetNearestExistingPath(string fullPath)
        {
            var currentPath = fullPath;

            while (!string.IsNullOrEmpty(currentPath))
            {
                if (Directory.Exists(currentPath) || File.Exists(currentPath))
                {
                    return currentPath;
                }

                var parentPath = Path.GetDirectoryName(currentPath);

                if (string.IsNullOrEmpty(parentPath) || string.Equals(parentPath, currentPath, StringComparison.Ordinal))
                {
                    break;
                }

                currentPath = parentPath;
            }

            return fullPath;
        }

        private static bool IsSameOrChildPath(string path, string rootPath, StringComparison comparison)
        {
            var normalizedPath = NormalizeUnixPath(path);
            var normalizedRoot = NormalizeDriveRoot(rootPath);

            if (string.Equals(normalizedPath, normalizedRoot, comparison))
            {
                return true;
            }

            if (normalizedRoot == "/")
            {
                return normalizedPath.StartsWith("/", comparison);
            }

            // The appended "/" keeps "/mnt/usb2" from counting as inside "/mnt/usb".
            return normalizedPath.StartsWith(normalizedRoot + "/", comparison);
        }

        /// <summary>
        /// Returns the Volumes mount point (like /Volumes/Source) when a Unix path is inside
        /// a macOS external/network volume location.
        /// </summary>
        private static string? GetMacVolumesRootCandidate(string path)
        {
            const string volumesPrefix = "/Volumes/";

            if (!path.StartsWith(volumesPrefix, StringComparison.Ordinal))
            {
                return null;
            }

            // Example: "/Volumes/Source/a" gives "/Volumes/Source", and "/Volumes/Source" is
            // returned as is. "/Volumes" alone lacks the prefix's trailing slash and gives null.
            var nextPathSeparatorIndex = path.IndexOf('/', volumesPrefix.Length);

            if (nextPathSeparatorIndex < 0)
            {
                return path;
            }

            return path[..nextPathSeparatorIndex];
        }

        /// <summary>
        /// Turns backslashes into slashes and drops trailing slashes, e.g. "C:\" gives "C:" and
        /// "/mnt/usb/" gives "/mnt/usb". A path of only slashes becomes "/", and a blank one
        /// becomes empty.
        /// </summary>
        private static string NormalizeDriveRoot(string rootPath)
        {
            if (string.IsNullOrWhiteSpace(rootPath))
            {
                return string.Empty;
            }

            var normalizedPath = rootPath.Replace('\\', '/').TrimEnd('/');

            if (normalizedPath.Length > 0)
            {
                return normalizedPath;
            }

            return "/";
        }

        /// <summary>
        /// Follows the same rules as NormalizeDriveRoot, applied to any path.
        /// </summary>
        private static string NormalizeUnixPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            var normalizedPath = path.Replace('\\', '/').TrimEnd('/');

            if (normalizedPath.Length > 0)
            {
                return normalizedPath;
            }

            return "/";
        }

        private static StringComparison GetRootComparison()
        {
            // Windows roots compare case-insensitively. Elsewhere the comparison is
            // case-sensitive.
            return OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        }
    }
}
