/*
 * Counts JPEG photos under a root folder by walking its directory tree with an explicit stack
 * instead of recursion. A subfolder whose name matches a wanted name has only its own files
 * counted and is not descended into; any other subfolder is pushed for later traversal. The root
 * itself is only traversed, never counted, even if its name matches. Folders that can't be listed
 * are skipped without error, and a blank or missing root or an empty name list returns zero.
 */
namespace DalveTro.Helpers
{
    public static class PhotoCounter
    {
        /// <summary>
        /// Walks the photo directory tree and counts JPEG files inside any folder whose
        /// leaf name matches one of the given values, case-insensitively.
        /// </summary>
        /// <param name="rootPath">Path to the root photo directory.</param>
        /// <param name="leafFolderNames">One or more leaf-folder names to find.</param>
        /// <returns>Total number of photos across all matching folders.</returns>
        public static int CountPhotosInFolders(string rootPath, params string[] leafFolderNames)
        {
            if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
            {
                return 0;
            }

            if (leafFolderNames == null || leafFolderNames.Length == 0)
            {
                return 0;
            }

            // Duplicate names collapse in the set, so a folder matched by two entries is still
            // counted once.
            var wantedFolders = new HashSet<string>(leafFolderNames, StringComparer.OrdinalIgnoreCase);
            var stack = new Stack<string>();
            stack.Push(rootPath);
            var total = 0;

            while (stack.Count > 0)
            {
                var currentDir = stack.Pop();

                IEnumerable<string> subDirs;
                try
                {
                    subDirs = Directory.EnumerateDirectories(currentDir);
                }
                catch
                {
                    continue;
                }

                foreach (var subDir in subDirs)
                {
                    string folderName;
                    try
                    {
                        folderName = Path.GetFileName(subDir);
                    }
                    catch
                    {
                        continue;
                    }

                    // Matching stops the descent: with wanted name "Raw", JPEGs directly in a Raw
                    // folder count, but files in a Raw/Extra subfolder are never seen.
                    if (wantedFolders.Contains(folderName))
                    {
                        total += CountJpegsInThisDirectory(subDir);
                    }
                    else
                    {
                        stack.Push(subDir);
                    }
                }
            }

            return total;
        }

        private static int CountJpegsInThisDirectory(string folder)
        {
            var count = 0;
            // An enumeration error ends the count for this folder early, keeping whatever was
            // tallied before it.
            try
            {
                foreach (var file in Directory.EnumerateFiles(folder))
                {
                    var name = Path.GetFileName(file);
                    // Names starting with a dot, such as "._photo.jpg", are skipped even though
                    // they carry a JPEG extension.
                    if (name.StartsWith(".", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var ext = Path.GetExtension(name);
                    if (ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                        || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
                    {
                        count++;
                    }
                }
            }
            catch { }

            return count;
        }
    }
}
