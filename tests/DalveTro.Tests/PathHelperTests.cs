/*
 * Checks that GetPathType looks at the disk before the extension: a folder named like a JPEG is a
 * Folder, a missing path is Invalid, and extension case is ignored.
 */
using DalveTro.Helpers;

namespace DalveTro.Tests;

public class PathHelperTests
{
    [Theory]
    [InlineData("photo.JPEG", PathType.ImageFile)]
    [InlineData("photo.gif", PathType.OtherFile)]
    [InlineData("folder.jpg", PathType.Folder)]
    [InlineData("missing.jpg", PathType.Invalid)]
    public void PathTypeComesFromDiskAndExtension(string name, PathType expected)
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir.File("folder.jpg"));
        File.WriteAllText(dir.File("photo.JPEG"), "");
        File.WriteAllText(dir.File("photo.gif"), "");

        Assert.Equal(expected, PathHelper.GetPathType(dir.File(name)));
    }
}
