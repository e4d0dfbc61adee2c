/*
 * Checks DirectoryHelper's template translation and file-name helpers against one fixed player
 * and, where the disk matters, a temporary folder. Bracket codes in a template are filled from the
 * player, and the filled values are cleaned so they cannot add separators. The sequence number is
 * padded to four digits. Rebasing, next-free names and character cleaning are checked against
 * literal expected outputs.
 */
using System.Text.RegularExpressions;
using DalveTro.Helpers;
using DalveTro.Models;

namespace DalveTro.Tests;

public class DirectoryHelperTests
{
    /// <summary>
    /// The apostrophe in the last name and the slash in the team are there so each test can show
    /// cleaning turn them into hyphens.
    /// </summary>
    private static PlayerItem Player() => new()
    {
        FirstName = "Jo", LastName = "O'Brien", JerseyNumber = "7", AgeGroup = "U12",
        Team = "Red/Blue", EventCode = "EV1", Barcode = "B42"
    };

    [Fact]
    public void FileNameTemplateFillsPlayerCodesCleanedAndStripsSeparators()
    {
        // Traced: [S] with 7 gives 0007 and [L] gives O-Brien. The template's own '/' and ':'
        // between [J], [A] and [T] are dropped, so 7, U12 and Red-Blue run together. [O] takes
        // IMG_0001.
        var name = DirectoryHelper.GetTranslatedFileName("[S]_[L]-[F]-[J]/[A]:[T]_[E]_[B]_[O]", Player(), "IMG_0001", 7);

        Assert.Equal("0007_O-Brien-Jo-7U12Red-Blue_EV1_B42_IMG_0001", name);
    }

    [Fact]
    public void FileNameTemplateWithoutSequenceOrOriginalLeavesThoseEmpty()
    {
        // With no sequence or original name passed, [O] and [S] become empty, leaving only the
        // underscore and the jersey number; a null player gives a null name.
        Assert.Equal("_7", DirectoryHelper.GetTranslatedFileName("[O][S]_[J]", Player()));
        Assert.Null(DirectoryHelper.GetTranslatedFileName("[L]", null));
    }

    [Fact]
    public void DateTimeCodesUseFileSafeFormats()
    {
        var before = DateTime.Now;
        var name = DirectoryHelper.GetTranslatedFileName("[D]_[H]_[M]", Player())!;
        var after = DateTime.Now;

        // The date is month-day-year with hyphens, the time is hour-minute with a hyphen, and [M]
        // is three digits.
        Assert.Matches(new Regex(@"^\d{2}-\d{2}-\d{4}_\d{2}-\d{2}_\d{3}$"), name);
        // Reading the clock before and after the call lets the test pass if the date rolls over in
        // between.
        Assert.Contains(name[..10], new[] { before.ToString("MM-dd-yyyy"), after.ToString("MM-dd-yyyy") });
    }

    [Fact]
    public void SortedFolderKeepsTemplateSeparatorsButPlayerValuesCannotAddThem()
    {
        // The lowercase [team] code is still filled; the template's '/' stays a folder separator,
        // while the '/' inside the team value becomes '-'.
        var path = DirectoryHelper.GetTranslatedSortedFolderPath("Sorted/[team]/[L]_[F]", Player());

        Assert.Equal("Sorted/Red-Blue/O-Brien_Jo", path);
    }

    [Theory]
    [InlineData("/old/Sorted/[T]/[L].jpg", "/new/", "/new/[T]/[L].jpg")]
    [InlineData("/old/sorted/[Team]/x", "/new", "/new/[Team]/x")]
    [InlineData("/old/sorted/plain", "/new/", "/new")]
    [InlineData("", "/new/", "/new/")]
    public void RebaseReplacesEverythingBeforeFirstPlaceholder(string original, string newBase, string expected)
    {
        // The text before the first '[' is replaced by newBase, and a missing slash is added
        // before the placeholder ("/new" gives "/new/[Team]/x"). With no placeholder the result is
        // newBase without its trailing slash. An empty original returns newBase unchanged.
        Assert.Equal(expected, DirectoryHelper.RebaseSortedKeepPlaceholders(original, newBase));
    }

    [Fact]
    public void NextFileNameCountsUpUntilFree()
    {
        using var dir = new TempDir();
        var path = dir.File("a.jpg");
        // A free name comes back unchanged; once a.jpg and a-0001.jpg exist, the first free
        // four-digit suffix, a-0002.jpg, is returned.
        Assert.Equal(path, DirectoryHelper.GetNextFileName(path));

        File.WriteAllText(path, "");
        File.WriteAllText(dir.File("a-0001.jpg"), "");

        Assert.Equal(dir.File("a-0002.jpg"), DirectoryHelper.GetNextFileName(path));
    }

    [Fact]
    public void CleanDirectoryNameReplacesEachOtherCharacter()
    {
        // Letters, spaces and underscores are kept while é, ü and '.' each become the given
        // replacement; a null name gives null.
        Assert.Equal("Ren- M-ller_x-y", DirectoryHelper.CleanDirectoryName("René Müller_x.y", "-"));
        Assert.Null(DirectoryHelper.CleanDirectoryName(null!));
    }
}
