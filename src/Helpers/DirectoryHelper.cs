/*
 * Static helpers for folders of photos: they list visible files, fill path and file-name templates
 * from a PlayerItem, pick a non-colliding file name, and build folder trees. Template filling
 * cleans each player field with CleanDirectoryName, substitutes it for bracketed placeholders,
 * then strips characters invalid for paths or file names. BuildFolderTree reads a whole tree
 * eagerly. CreateNodeWithDummy and SyncChildren support lazy loading instead: a "Loading..." dummy
 * child marks a node whose subfolders are not yet read. SyncChildren then reconciles a node's
 * children in place against a fresh directory listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

using DalveTro.Models;

using Serilog;

namespace DalveTro.Helpers;

internal class DirectoryHelper {
    /// <summary>
    /// The platform list can be short (on Unix it holds only the null character), so wildcard and
    /// shell characters are added. ':' is left out so drive prefixes like C: survive.
    /// </summary>
    private static readonly char[] InvalidPathChars = Path.GetInvalidPathChars()
                .Concat(new char[] { '*', '?', '"', '<', '>', '|' })
                .Distinct()
                .ToArray();
    /// <summary>
    /// Unlike the path list, this one includes ':' and the directory separators, so a file name can
    /// never introduce a subfolder or a drive.
    /// </summary>
    private static readonly char[] InvalidFileChars = Path.GetInvalidFileNameChars()
                .Concat(new char[] { ':', '*', '?', '"', '<', '>', '|' })
                .Distinct()
                .ToArray();
    /// <summary>
    /// Used only by RebaseSortedKeepPlaceholders to find where the template part of a path begins.
    /// The file-name-only tokens [D], [H], [M], [O] and [S] are not included.
    /// </summary>
    private static readonly string[] Placeholders = new[] {
            "[F]","[L]","[J]","[A]","[agegroup]","[B]",
            "[team]","[T]","[event]","[E]"
        };
    /// <summary>
    /// A missing folder yields an empty list. Files are dropped if they carry the Hidden attribute
    /// or their name starts with a dot.
    /// </summary>
    public static List<FileInfo> GetNonHiddenPhotos(string folder) {
		List<FileInfo> list = new List<FileInfo>();
		DirectoryInfo dirInfo = new DirectoryInfo(folder);
		if (dirInfo.Exists) {
			foreach (FileInfo fileInfo in dirInfo.GetFiles("*.jpg").Concat(dirInfo.GetFiles("*.jpeg"))) {
				if (!fileInfo.Attributes.HasFlag(FileAttributes.Hidden) && !fileInfo.Name.StartsWith(".")) {
					list.Add(fileInfo);
				}
			}
		}
		return list;
	} // End of Method GetNonHiddenPhotos

	/// <summary>
	/// Blank patterns are skipped. Results are not de-duplicated, so a file matched by both "*.jpg"
	/// and "*.*" appears twice.
	/// </summary>
	public static List<FileInfo> GetNonHiddenFiles(string folder, params string[] searchPatterns) {
		List<FileInfo> list = new List<FileInfo>();
		DirectoryInfo dirInfo = new DirectoryInfo(folder);

		if (!dirInfo.Exists || searchPatterns == null || searchPatterns.Length == 0) {
			return list;
		}

		foreach (FileInfo fileInfo in
                searchPatterns.Where(p => !string.IsNullOrWhiteSpace(p))
                              .SelectMany(pattern => dirInfo.GetFiles(pattern))) {
			if (!fileInfo.Attributes.HasFlag(FileAttributes.Hidden) && !fileInfo.Name.StartsWith(".")) {
				list.Add(fileInfo);
			}
		}

		return list;
	} // End of Method GetNonHiddenFiles

	/// <summary>
	/// Every character outside ASCII letters, digits, '-', '_' and space is replaced one for one.
	/// For example, "O'Brien Jr." with "-" becomes "O-Brien Jr-". Null or empty input is returned
	/// unchanged.
	/// </summary>
	public static string CleanDirectoryName(string folderName, string replaceChar = "_") {
        if (string.IsNullOrEmpty(folderName))
            return folderName;

        // Pattern allows English letters, numbers, hyphens, underscores and spaces.
        string pattern = @"[^a-zA-Z0-9\-_ ]";
        return Regex.Replace(folderName, pattern, replaceChar);
    }

    public static string RemoveInvalidPathChars(string path) {
        foreach (char c in InvalidPathChars)
            path = path.Replace(c.ToString(), string.Empty);
        return path;
    }

    /// <summary>
    /// Returns null when there is no player. For example, "C:\Sorted\[T]\[L]_[F]" with Team "U12
    /// Red", LastName "Smith" and FirstName "Ann" becomes "C:\Sorted\U12 Red\Smith_Ann". Replace is
    /// case-sensitive, so "[agegroup]" is not touched by the "[A]" step. A null field makes
    /// CleanDirectoryName return null, and Replace with null simply removes the placeholder.
    /// </summary>
    static public string? GetTranslatedSortedFolderPath(string sortedDestinationPathTemplate, PlayerItem selectedPlayer) {

        if ((selectedPlayer == null)) {
            return null;
        }
        return RemoveInvalidPathChars(
            sortedDestinationPathTemplate.Replace("[F]", CleanDirectoryName(selectedPlayer.FirstName, "-"))
            .Replace("[L]", CleanDirectoryName(selectedPlayer.LastName, "-"))
            .Replace("[J]", CleanDirectoryName(selectedPlayer.JerseyNumber, "-"))
            .Replace("[A]", CleanDirectoryName(selectedPlayer.AgeGroup, "-"))
            .Replace("[agegroup]", CleanDirectoryName(selectedPlayer.AgeGroup, "-"))
            .Replace("[B]", CleanDirectoryName(selectedPlayer.Barcode, "-"))
            .Replace("[team]", CleanDirectoryName(selectedPlayer.Team, "-"))
            .Replace("[T]", CleanDirectoryName(selectedPlayer.Team, "-"))
            .Replace("[event]", CleanDirectoryName(selectedPlayer.EventCode, "-"))
            .Replace("[E]", CleanDirectoryName(selectedPlayer.EventCode, "-")));
    }

    public static string RebaseSortedKeepPlaceholders(string originalPath, string newBasePath) {
        // If either argument is blank, newBasePath is returned untrimmed.
        if (string.IsNullOrWhiteSpace(originalPath) || string.IsNullOrWhiteSpace(newBasePath))
            return newBasePath;

        char[] sep = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

        // Splitting on both separator kinds with RemoveEmptyEntries discards the root and any
        // doubled separators. Only segments from the first placeholder onward are kept.
        string[] segs = originalPath.Split(sep, StringSplitOptions.RemoveEmptyEntries);

        // Find the first segment that contains ANY known placeholder
        int i = Array.FindIndex(segs, segment => Placeholders.Any(ph => segment.Contains(ph, StringComparison.OrdinalIgnoreCase)));
        // Placeholder matching here ignores case, while the template fillers replace
        // case-sensitively. For example, "D:\Old\[T]\[L]" rebased onto "E:\New\" gives
        // "E:\New\[T]\[L]".
        if (i < 0) {
            // No placeholders found → just return the new base as-is
            return newBasePath.TrimEnd(sep);
        }

        // Tail = from the placeholder folder through the end (filename included)
        IEnumerable<string> tail = segs.Skip(i);
        string tailPath = string.Join(Path.DirectorySeparatorChar.ToString(), tail);

        // Combine with the new base
        return Path.Combine(newBasePath.TrimEnd(sep), tailPath);
    }

    /// <summary>
    /// Substituted player values are cleaned first, and CleanDirectoryName strips '[' and ']', so
    /// they cannot form new placeholders. Only the single-letter player tokens are recognized here,
    /// not [team], [event] or [agegroup].
    /// </summary>
    public static string? GetTranslatedFileName(string fileNameTemplate,
                                            PlayerItem? selectedPlayer,
                                            string? originalPhotoName = null,
                                            int? photoSequence = null) {
        if (selectedPlayer == null)
            return null;

        // Captured once per call so [D]/[H]/[M] are consistent across a single file
        var now = DateTime.Now;
        // At 14:05:07.042, [H] becomes "14-05" and [M] becomes "042". The '-' separators keep ':'
        // out of file names.
        string datePart = now.ToString("MM-dd-yyyy");
        string timePart = now.ToString("HH-mm"); // filesystem-safe
        string msPart = now.Millisecond.ToString("D3"); // 000–999

        // New placeholder inputs
        string originalName = originalPhotoName ?? string.Empty; // no ext/path
        // A sequence of 7 becomes "0007". Null removes [S]. [O] is inserted raw and only passes
        // through RemoveInvalidFileChars.
        string seqPart = photoSequence.HasValue ? photoSequence.Value.ToString("0000") : string.Empty;

        return RemoveInvalidFileChars(
            fileNameTemplate
                // existing
                .Replace("[F]", CleanDirectoryName(selectedPlayer.FirstName, "-"))
                .Replace("[L]", CleanDirectoryName(selectedPlayer.LastName, "-"))
                .Replace("[J]", CleanDirectoryName(selectedPlayer.JerseyNumber, "-"))
                .Replace("[A]", CleanDirectoryName(selectedPlayer.AgeGroup, "-"))
                .Replace("[T]", CleanDirectoryName(selectedPlayer.Team, "-"))
                .Replace("[E]", CleanDirectoryName(selectedPlayer.EventCode, "-"))
                .Replace("[B]", CleanDirectoryName(selectedPlayer.Barcode, "-"))

                // new
                .Replace("[D]", datePart)
                .Replace("[H]", timePart)
                .Replace("[M]", msPart)
                .Replace("[O]", originalName)
                .Replace("[S]", seqPart)
        );
    }

    /// <summary>
    /// Returns filePath unchanged when nothing exists there. Otherwise it tries numbered variants
    /// in order: if photo.jpg and photo-0001.jpg both exist, the result is photo-0002.jpg. Past
    /// 9999 the number just grows wider.
    /// </summary>
    public static string GetNextFileName(string filePath) {
        string fileExtension = Path.GetExtension(filePath);
        string baseFilePath = Path.Combine(
            Path.GetDirectoryName(filePath)!,
            Path.GetFileNameWithoutExtension(filePath));

        int counter = 0;
        string nextFilePath = filePath;

        while (File.Exists(nextFilePath)) {
            counter++;
            // zero-padded, no space:  e.g.  photo-0001.jpg
            nextFilePath = $"{baseFilePath}-{counter:0000}{fileExtension}";
        }

        return nextFilePath;
    }


    /// <summary>
    /// Each listed character is removed rather than replaced, so "a/b:c" becomes "abc".
    /// </summary>
    public static string RemoveInvalidFileChars(string fileName) {
        foreach (char c in InvalidFileChars)
            fileName = fileName.Replace(c.ToString(), string.Empty);
        return fileName;
    }

    /// <summary>
    /// Reads the whole tree eagerly and includes hidden and dot folders, unlike GetSubDirsSafe. An
    /// invalid root throws. A listing failure is logged, and the node keeps the children collected
    /// before the failure; a child's own failure is caught in its own call, so its siblings still
    /// load.
    /// </summary>
    public static FileSystemFolderNode BuildFolderTree(string folderPath) {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            throw new ArgumentException("The provided folder path is invalid.", nameof(folderPath));

        var rootNode = new FileSystemFolderNode {
            FullPath = folderPath,
            Name = Path.GetFileName(folderPath)
        };

        // For a root such as "C:\", GetFileName returns an empty string, so the full path is used
        // as the name instead.
        if (string.IsNullOrEmpty(rootNode.Name))
            rootNode.Name = folderPath;

        try {
            var subDirectories = Directory.GetDirectories(folderPath);
            foreach (var subDir in subDirectories) {
                FileSystemFolderNode childNode = BuildFolderTree(subDir);
                rootNode.Children.Add(childNode);
            }
        } catch (Exception ex) {
            Log.Error(ex, "Error processing folder '" + folderPath + "'");
        }
        return rootNode;
    } // End of method BuildFolderTree

    // ----------------------------------------------------------------
    //  Disk helpers
    // ----------------------------------------------------------------
    public static string[] GetSubDirsSafe(string path) {
        // Dot-prefixed folders and $RECYCLE.BIN are skipped, and the rest are sorted by folder
        // name with the default string comparer. Any exception yields an empty array.
        try {
            return Directory.GetDirectories(path)
                            .Where(d =>
                            {
                                string name = Path.GetFileName(d);
                                return !name.StartsWith(".") &&
                                       !name.Equals("$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase);
                            })
                            .OrderBy(Path.GetFileName)
                            .ToArray();
        } catch { return Array.Empty<string>(); }
    }

    public static FileSystemFolderNode? CreateNodeWithDummy(string folderPath) {
        // Trimming the trailing separator first makes "/a/b/" yield "b" rather than an empty name.
        FileSystemFolderNode? node = new FileSystemFolderNode() {
            FullPath = folderPath,
            Name = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar)) // work for both /folder/path and /folder/path/
        };
        if (string.IsNullOrEmpty(node.Name)) {
            node.Name = folderPath;
        }

        try {
            // Only add the dummy if we detect at least one subdirectory.
            if (GetSubDirsSafe(folderPath).Length > 0) {
                node.Children.Add(new FileSystemFolderNode { Name = "Loading...", IsDummy = true });
            }
        } catch (UnauthorizedAccessException uaEx) {
            Log.Warning(uaEx, "Skipping inaccessible folder: '" + folderPath + "'");
            return null;
        } catch (Exception ex) {
            Log.Error(ex, "Error creating dummy for '" + folderPath + "'");
            return null;
        }

        return node;
    }

    // Keep children as the desired set (folders only), remove strays, and move items into name order.
    public static void SyncChildren(FileSystemFolderNode node, string[] desiredDirs) {
        // Drop the lazy-load dummy if present
        if (node.Children.Count == 1 && node.Children[0].IsDummy)
            node.Children.Clear();

        // Paths are compared ignoring case. A dummy is cleared only when it is the sole child. The
        // lookup is built before removals and throws on two children whose FullPath differs only
        // in case.
        var want = new HashSet<string>(desiredDirs, StringComparer.OrdinalIgnoreCase);
        var have = node.Children.Where(c => !c.IsDummy).ToDictionary(c => c.FullPath, StringComparer.OrdinalIgnoreCase);

        // 1) Remove any children that are no longer desired
        for (int i = node.Children.Count - 1; i >= 0; i--) {
            var c = node.Children[i];
            if (!c.IsDummy && !want.Contains(c.FullPath))
                node.Children.RemoveAt(i);
        }

        // 2) Ensure every desired folder exists as a child (mark brand-new ones as not loaded)
        foreach (var path in desiredDirs) {
            // New folders get a fresh lazy node. Existing ones only refresh Name, so their loaded
            // state and grandchildren are kept.
            if (!have.TryGetValue(path, out var cNode)) {
                cNode = CreateNodeWithDummy(path);
                cNode.IsChildrenLoaded = false;
                node.Children.Add(cNode);
            } else {
                // ensure name/path are up to date
                cNode.Name = Path.GetFileName(path);
                // IMPORTANT: DO NOT reset IsChildrenLoaded here
            }
        }

        // 3) Reorder by name (so FS order is reflected immediately after create/rename)
        var orderedChildren = node.Children
                                  .Where(c => !c.IsDummy)
                                  .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                                  .ToList();

        // Move children into place without rebinding the whole collection
        for (int i = 0; i < orderedChildren.Count; i++) {
            // Each pass moves the i-th sorted child to index i, and any remaining dummy drifts
            // past the sorted ones. For example, [b, a] becomes [a, b] with one Move from index 1
            // to 0. Sorting here ignores case, whereas GetSubDirsSafe uses the default comparer.
            var desired = orderedChildren[i];
            int curIdx = node.Children.IndexOf(desired);
            if (curIdx != i)
                node.Children.Move(curIdx, i);
        }

        // If there are no child directories, ensure the node itself is treated as "loaded"
        if (node.Children.Count == 0)
            node.IsChildrenLoaded = true;
    }

}
