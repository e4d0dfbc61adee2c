/*
 * Runs the CSV roster client against real temporary files: each test writes a roster into a
 * TempDir, calls the client, then checks the result through the client or the raw file lines. The
 * shared header has 15 columns and each row has 14 fields, so they meet the column minimum (13
 * columns fail). The read tests cover trimming, asterisk stripping, status and timestamp parsing,
 * and 1-based data row numbers. The write tests cover single-row rewrites, appends and team
 * renames that leave every other line unchanged.
 */
using DalveTro.Clients;
using DalveTro.Exceptions;
using DalveTro.Models;

namespace DalveTro.Tests;

public class CsvFileClientTests
{
    /// <summary>
    /// Fifteen headings, one more than each row below: a header wider than the rows reads without
    /// error.
    /// </summary>
    private const string Header = "Barcode,First,Last,Jersey,Age,Team,Main,Event,Location,Updated,Photographed,PhotoUrl,File,Seq,Extra";
    /// <summary>
    /// Row1 covers the read-side edge cases: the asterisks around the barcode and the spaces around
    /// the first name come back as B1 and Ana, and the timestamp keeps its +02:00 offset.
    /// </summary>
    private const string Row1 = "*B1*, Ana ,Lee,7,U12,Red,M1,E1,Field,2024-05-01T10:00:00+02:00,Yes,,a.jpg,1";
    /// <summary>
    /// The lowercase "no" and the empty Updated field read back as not photographed and a null
    /// timestamp; the trailing commas keep the row at 14 fields.
    /// </summary>
    private const string Row2 = "B2,Bo,Kim,9,U12,Red,M1,E1,Field,,no,,,";
    private const string Row3 = "B3,Cy,Day,3,U14,Blue,M1,E2,Field,,No,,,";

    private readonly CsvFileClient _client = TestApp.Get<CsvFileClient>();

    /// <summary>
    /// Writes a newline after every line, so the last row is terminated; the test for a file
    /// without a final newline builds its file by hand.
    /// </summary>
    private static string Roster(TempDir dir, params string[] lines)
    {
        var path = dir.File("roster.csv");
        File.WriteAllLines(path, lines);
        return path;
    }

    [Fact]
    public async Task ReadsRowsWithStatusTimestampAndRowNumbers()
    {
        using var dir = new TempDir();

        var players = await _client.GetAllPlayersDataAsync(Roster(dir, Header, Row1, Row2));

        var (a, b) = (players[0], players[1]);
        // Row numbers count data rows from 1, skipping the header, so Row1 is row 1 and Row2 is
        // row 2.
        Assert.Equal((1, "B1", "Ana"), (a.RowNumber, a.Barcode, a.FirstName));
        Assert.True(a.Photographed);
        Assert.Equal(PlayerItemStatus.AlreadyPhotographed, a.Status);
        Assert.Equal(new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.FromHours(2)), a.Updated);
        Assert.Equal(2, b.RowNumber);
        Assert.False(b.Photographed);
        Assert.Equal(PlayerItemStatus.NotCompleted, b.Status);
        Assert.Null(b.Updated);
    }

    [Theory]
    [InlineData("", "empty")]
    [InlineData("a,b,c,d,e,f,g,h,i,j,k,l,m", "header row has 13 columns")]
    [InlineData(Header + "\nB1,Ana,Lee,7,U12,Red,M1,E1,Field,,No,,", "line 2 has 13 columns")]
    public async Task TooFewColumnsOrEmptyFileIsAFormatError(string content, string messagePart)
    {
        using var dir = new TempDir();
        var path = dir.File("roster.csv");
        File.WriteAllText(path, content);

        var ex = await Assert.ThrowsAsync<GfSheetFormatException>(() => _client.GetAllPlayersDataAsync(path));
        Assert.Contains(messagePart, ex.Message);
    }

    [Fact]
    public async Task UpdatePlayerRewritesOnlyItsRow()
    {
        using var dir = new TempDir();
        var path = Roster(dir, Header, Row1, Row2, Row3);
        var player = (await _client.GetAllPlayersDataAsync(path))[1];
        player.Photographed = true;
        // The spaces are trimmed on write, giving Green, and the -05:00 offset is written back as
        // given.
        player.Team = " Green ";
        player.Updated = new DateTimeOffset(2024, 6, 2, 8, 30, 0, TimeSpan.FromHours(-5));

        await _client.UpdatePlayerAsync(path, player);

        // Only Row2's line changes; Row1 keeps its asterisks and spaced name, so the update
        // rewrites one line rather than every player.
        Assert.Equal(new[] { Header, Row1, "B2,Bo,Kim,9,U12,Green,M1,E1,Field,2024-06-02T08:30:00-05:00,Yes,,,", Row3 },
            File.ReadAllLines(path));
    }

    [Fact]
    public async Task UpdatePlayerPastTheLastRowThrowsAndLeavesFile()
    {
        using var dir = new TempDir();
        var path = Roster(dir, Header, Row1);

        // RowNumber 2 is past the only data row; any exception type passes, but the file must be
        // left untouched.
        await Assert.ThrowsAnyAsync<Exception>(() => _client.UpdatePlayerAsync(path, new PlayerItem { RowNumber = 2 }));
        Assert.Equal(new[] { Header, Row1 }, File.ReadAllLines(path));
    }

    [Fact]
    public async Task AddNewPlayerAppendsAndReturnsItsRowNumber()
    {
        using var dir = new TempDir();
        var path = Roster(dir, Header, Row1);

        var row = await _client.AddNewPlayerAsync(path, new PlayerItem { Barcode = "B9", FirstName = "Di", LastName = "Ng" });

        var players = await _client.GetAllPlayersDataAsync(path);
        // The returned number matches the RowNumber a later read gives: one existing row plus the
        // appended one makes 2.
        Assert.Equal(2, row);
        Assert.Equal(("B9", 2), (players[^1].Barcode, players[^1].RowNumber));
    }

    [Fact]
    public async Task AddNewPlayerToEmptyFileWritesA14ColumnHeaderFirst()
    {
        using var dir = new TempDir();
        var path = Roster(dir);

        var row = await _client.AddNewPlayerAsync(path, new PlayerItem { Barcode = "B1", FirstName = "Ana" });

        // A header under 14 columns would make the read below fail, so a successful read confirms
        // the header written before the row.
        Assert.Equal(1, row);
        Assert.Equal("Ana", Assert.Single(await _client.GetAllPlayersDataAsync(path)).FirstName);
    }

    [Fact]
    public async Task AddNewPlayerAfterALastLineWithoutNewlineStartsANewLine()
    {
        using var dir = new TempDir();
        var path = dir.File("roster.csv");
        File.WriteAllText(path, Header + "\n" + Row1); // spreadsheet exports often end without a newline

        // The appended row must begin on its own line; if it were joined to Row1's last field, the
        // read would show only B1.
        await _client.AddNewPlayerAsync(path, new PlayerItem { Barcode = "B9", FirstName = "Di" });

        var players = await _client.GetAllPlayersDataAsync(path);
        Assert.Equal(new[] { "B1", "B9" }, players.Select(p => p.Barcode));
    }

    [Fact]
    public async Task UpdateTeamNameChangesOnlyTheGivenRows()
    {
        using var dir = new TempDir();
        var path = Roster(dir, Header, Row1, Row2, Row3);

        // Row 3 given twice and row 99 past the end are accepted without an exception.
        await _client.UpdateTeamNameAsync(path, new[] { 1, 3, 3, 99 }, "Gold");

        var players = await _client.GetAllPlayersDataAsync(path);
        Assert.Equal(new[] { "Gold", "Red", "Gold" }, players.Select(p => p.Team));
        // Row2 must stay identical as text, not just keep its team name.
        Assert.Equal(Row2, File.ReadAllLines(path)[2]);
        Assert.StartsWith("*B1*,", File.ReadAllLines(path)[1]); // the barcode's asterisks stay in the file
    }
}
