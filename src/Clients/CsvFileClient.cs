/*
 * Reads and writes a player roster kept as a CSV file whose first line is a header and whose data
 * rows need at least 14 columns, each addressed by position rather than by header name. Readers
 * build each PlayerItem from column indices 0 to 13 and number data rows from 1, so a RowNumber
 * equals the row's index in the array File.ReadAllLinesAsync returns, with the header at index 0.
 * Updates depend on that: they read all lines, replace the one at RowNumber and write the lines
 * back, while additions append at the end. Writing goes through PlayerItemMap, which keeps the
 * readers' column order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using DalveTro.Exceptions;
using DalveTro.Extensions;
using DalveTro.Models;
using Microsoft.Extensions.Logging;

namespace DalveTro.Clients;

public class CsvFileClient
{
    /// <summary>
    /// Every use goes through ?., so a null logger only turns logging off.
    /// </summary>
    private readonly ILogger<CsvFileClient> _logger;
    /// <summary>
    /// Matches the fourteen column indices 0 to 13 read and mapped in this file; headers or rows
    /// with more columns pass, fewer fail.
    /// </summary>
    private const int RequiredColumnCount = 14;

    public CsvFileClient( ILogger<CsvFileClient> logger )
    {
        _logger = logger;
    }

    /// <summary>
    /// Loads every data row in file order after checking the header, failing with
    /// GfSheetFormatException on the first row that is short of columns. Any exception is logged
    /// and rethrown, so a caller never receives a partial list.
    /// </summary>
    public async Task<List<PlayerItem>> GetAllPlayersDataAsync( string filePath )
    {
        var playerItems = new List<PlayerItem>();

        try
        {
            _logger?.LogInformation( "Reading CSV file asynchronously: {FilePath}", filePath );

            using var reader = new StreamReader( filePath );
            // HasHeaderRecord is set, but the header is consumed explicitly by
            // ReadAndValidateHeaderAsync before the data loop starts.
            using var csv = new CsvReader( reader, new CsvConfiguration( System.Globalization.CultureInfo.InvariantCulture ) { HasHeaderRecord = true } );

            await ReadAndValidateHeaderAsync( csv );

            var rowNumber = 1;
            while( await csv.ReadAsync() )
            {
                ValidateColumnCount( csv.Parser.Count, rowNumber + 1 );

                // Asterisks are stripped from both ends of the barcode, so *12345* reads as 12345.
                // Column 10 counts as photographed only when it lowercases to exactly yes, and
                // that one test sets both Photographed and Status; a missing field becomes an
                // empty string, except Updated, which is left to ParseUpdatedTimestampOrNull.
                var playerItem = new PlayerItem
                {
                    RowNumber = rowNumber,
                    Barcode = csv.GetField( 0 )?.Trim( '*' ) ?? string.Empty,
                    FirstName = csv.GetField( 1 ) ?? string.Empty,
                    LastName = csv.GetField( 2 ) ?? string.Empty,
                    JerseyNumber = csv.GetField( 3 ) ?? string.Empty,
                    AgeGroup = csv.GetField( 4 ) ?? string.Empty,
                    Team = csv.GetField( 5 ) ?? string.Empty,
                    MainEventCode = csv.GetField( 6 ) ?? string.Empty,
                    EventCode = csv.GetField( 7 ) ?? string.Empty,
                    Location = csv.GetField( 8 ) ?? string.Empty,
                    Updated = csv.GetField( 9 ).ParseUpdatedTimestampOrNull(),
                    Photographed = csv.GetField( 10 )?.ToLower() == "yes",
                    PhotoUrl = csv.GetField( 11 ) ?? string.Empty,
                    Status = csv.GetField( 10 )?.ToLower() == "yes" ? PlayerItemStatus.AlreadyPhotographed : PlayerItemStatus.NotCompleted,
                    PhotoFileName = csv.GetField( 12 ) ?? string.Empty,
                    PhotoSequence = csv.GetField( 13 ) ?? string.Empty
                };

                playerItem.TrimStrings();
                playerItems.Add( playerItem );
                rowNumber++;
            }

            _logger?.LogInformation( "Successfully read {Count} rows from CSV file", playerItems.Count );
        }
        catch( Exception ex )
        {
            _logger?.LogError( ex, "Error reading data from csv file" );
            throw;
        }

        return playerItems;
    }

    /// <summary>
    /// Replaces one data row in place, picked by updatedPlayer.RowNumber used as a line index. The
    /// line is rebuilt from the model through PlayerItemMap, so it holds exactly the 14 mapped
    /// columns, and RowNumber and Status themselves are not written. The index matches the row only
    /// while every record sits on one physical line, because File.ReadAllLinesAsync splits on line
    /// breaks, not on CSV records.
    /// </summary>
    public async Task UpdatePlayerAsync( string filePath, PlayerItem updatedPlayer )
    {
        try
        {
            updatedPlayer?.TrimStrings();

            // Read all lines
            var originalLines = await File.ReadAllLinesAsync( filePath );

            // A header plus at least one data row must exist before any index is used.
            if( originalLines.Length < 2 )
            {
                throw new Exception( "CSV file is empty or contains only header" );
            }

            // Row number corresponds to file line number (1-based, header is 0)
            // RowNumber 1 = file line 1 (first data line)
            var lineIndex = updatedPlayer.RowNumber;

            // Validate the row number is within bounds
            if( lineIndex >= originalLines.Length )
            {
                throw new Exception( $"Player with row number {updatedPlayer.RowNumber} not found in the file.");
            }

            // Write the updated player record back to the array
            using( var stringWriter = new StringWriter() )
            {
                // No header is written, so the writer's output is the single record.
                var config = new CsvConfiguration( System.Globalization.CultureInfo.InvariantCulture ) { HasHeaderRecord = false };
                using var csvWriter = new CsvWriter( stringWriter, config );
                // The map pins each written member to the column index the readers use.
                csvWriter.Context.RegisterClassMap<PlayerItemMap>();

                // Write only the player record (no header)
                csvWriter.WriteRecord( updatedPlayer );
                await csvWriter.NextRecordAsync();

                // NextRecordAsync ends the record with a line break; it is trimmed because
                // WriteAllLinesAsync adds its own line ending after every element, including the
                // last.
                var updatedLineContent = stringWriter.ToString().TrimEnd( '\r', '\n' );
                originalLines[lineIndex] = updatedLineContent;

                // Write all lines back to the file at once
                await File.WriteAllLinesAsync( filePath, originalLines );
            }
        }
        catch( Exception ex )
        {
            _logger?.LogError( ex, "Error updating player with row number {RowNumber}", updatedPlayer.RowNumber);
            throw;
        }
    }

    /// <summary>
    /// Appends one player as the new last row and returns its RowNumber, which is also set on
    /// newPlayer. With a header and three data rows, ReadAllLinesAsync gives 4 lines, so the new
    /// row is 4, the index it will occupy.
    /// </summary>
    public async Task<int> AddNewPlayerAsync(string filePath, PlayerItem newPlayer)
    {
        try
        {
            newPlayer?.TrimStrings();

            // Check if file exists
            if( !string.IsNullOrEmpty( filePath ) && !File.Exists( filePath ) )
            {
                throw new Exception( "csv file not valid or do not exists." );
            }

            // Read current file lines to determine next row number and whether header exists
            var originalLines = await File.ReadAllLinesAsync(filePath);
            // Only a zero-line file counts as empty and gets a header; a header-only file has 1
            // line, so it gets no second header and its new row is 1.
            var fileIsEmpty = originalLines.Length == 0;

            // RowNumber corresponds to the data row index (0 is the header row).
            var newRowNumber = fileIsEmpty ? 1 : originalLines.Length;
            newPlayer.RowNumber = newRowNumber; // Assign the newly computed RowNumber in memory

            // The whole text is read again because ReadAllLinesAsync drops the final line break,
            // so the line array cannot show whether the last row was terminated.
            var lastRowUnterminated = !fileIsEmpty && !(await File.ReadAllTextAsync(filePath)).EndsWith('\n');

            // Open file for appending (keep the file open while writing to avoid race conditions)
            using var stream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.None);
            using var writer = new StreamWriter(stream, Encoding.UTF8);

            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = false
            };

            // Declared last, the CsvWriter is disposed first when the method exits, flushing its
            // buffered output through the StreamWriter before the stream closes.
            using var csv = new CsvWriter(writer, config);

            // A file whose last row has no line ending (as spreadsheet exports often do) gets one,
            // so the new row starts on a line of its own.
            if( lastRowUnterminated )
            {
                // This goes straight to the StreamWriter before the CsvWriter has produced
                // anything, so the line break lands ahead of the new record.
                await writer.WriteLineAsync();
            }

            // If file is empty write header first
            if( fileIsEmpty )
            {
                csv.Context.RegisterClassMap<PlayerItemMap>();
                // The header row comes from the mapped members, giving the same 14 columns in
                // index order.
                csv.WriteHeader<PlayerItem>();
                await csv.NextRecordAsync();
            }

            // Register class map and write the player record
            csv.Context.RegisterClassMap<PlayerItemMap>();
            csv.WriteRecord(newPlayer);
            await csv.NextRecordAsync();

            _logger?.LogInformation( "Successfully appended a new player row (RowNumber={Row}) to CSV: {FilePath}", newPlayer.RowNumber, filePath );

            return newRowNumber;
        }
        catch( Exception ex )
        {
            _logger?.LogError( ex, "Error adding a new player to CSV: {FilePath}", filePath );
            throw;
        }
    }

    /// <summary>
    /// Returns the data row whose 1-based position equals rowNumber, or null when the file has
    /// fewer data rows. Unlike GetAllPlayersDataAsync it does not check column counts or assign
    /// Status, and it stops reading once the row is found.
    /// </summary>
    public async Task<PlayerItem?> GetPlayerItemByRowNumberAsync(string filePath, int rowNumber )
    {
        try
        {
            if( string.IsNullOrWhiteSpace( filePath ) )
            {
                throw new ArgumentNullException( nameof( filePath ) );
            }

            if( rowNumber < 1 )
            {
                throw new ArgumentOutOfRangeException( nameof( rowNumber ), "RowNumber must be >= 1 (header is row 0)." );
            }

            using var reader = new StreamReader( filePath );
            using var csv = new CsvReader( reader, new CsvConfiguration( System.Globalization.CultureInfo.InvariantCulture ) { HasHeaderRecord = true } );

            // This read plus ReadHeader consumes the header, so the loop's first record is data
            // row 1.
            await csv.ReadAsync();
            csv.ReadHeader();

            var currentRowNumber = 1;
            while( await csv.ReadAsync() )
            {
                if( currentRowNumber == rowNumber )
                {
                    var playerItem = new PlayerItem
                    {
                        RowNumber = currentRowNumber,
                        Barcode = csv.GetField( 0 )?.Trim( '*' ) ?? string.Empty,
                        FirstName = csv.GetField( 1 ) ?? string.Empty,
                        LastName = csv.GetField( 2 ) ?? string.Empty,
                        JerseyNumber = csv.GetField( 3 ) ?? string.Empty,
                        AgeGroup = csv.GetField( 4 ) ?? string.Empty,
                        Team = csv.GetField( 5 ) ?? string.Empty,
                        MainEventCode = csv.GetField( 6 ) ?? string.Empty,
                        EventCode = csv.GetField( 7 ) ?? string.Empty,
                        Location = csv.GetField( 8 ) ?? string.Empty,
                        Updated = csv.GetField( 9 ).ParseUpdatedTimestampOrNull(),
                        Photographed = ( csv.GetField( 10 ) ?? string.Empty ).Equals( "yes", StringComparison.OrdinalIgnoreCase ),
                        PhotoUrl = csv.GetField( 11 ) ?? string.Empty,
                        PhotoFileName = csv.GetField( 12 ) ?? string.Empty,
                        PhotoSequence = csv.GetField( 13 ) ?? string.Empty
                    };

                    playerItem.TrimStrings();
                    return playerItem;
                }

                currentRowNumber++;
            }

            return null;
        }
        catch( Exception ex )
        {
            _logger?.LogError( ex, "Error reading player by row number {RowNumber} from csv file {FilePath}", rowNumber, filePath );
            throw;
        }
    }
    
    /// <summary>
    /// Scans rows in file order and returns the first whose barcode, with asterisks stripped,
    /// equals barCode ignoring case, or null if none does. The match runs on the raw field before
    /// TrimStrings, and RowNumber and Status are not assigned on the result.
    /// </summary>
    public async Task<PlayerItem?> GetPlayerItemAsync( string filePath, string barCode )
    {
        try
        {
            if( string.IsNullOrEmpty( filePath ) || string.IsNullOrEmpty( barCode ) )
            {
                throw new ArgumentNullException("one of the parameter is null");
            }

            using var reader = new StreamReader( filePath );
            using var csv = new CsvReader( reader, new CsvConfiguration( System.Globalization.CultureInfo.InvariantCulture ) { HasHeaderRecord = true } );

            // Read header
            await csv.ReadAsync();
            csv.ReadHeader();
            
            // Read records and construct PlayerItem objects from requested barcode
            while( await csv.ReadAsync() )
            {
                // Only the barcode column is read before the match test; the other columns are
                // read just for the matching row.
                string? csvBarcode = csv.GetField( 0 )?.Trim( '*' ) ?? string.Empty;

                if( !string.Equals( csvBarcode, barCode, StringComparison.OrdinalIgnoreCase ) )
                {
                    continue;
                }

                var internalPlayerItemObj = new PlayerItem { Barcode = csvBarcode! };
                                
                internalPlayerItemObj.FirstName = csv.GetField( 1 ) ?? string.Empty;
                internalPlayerItemObj.LastName = csv.GetField( 2 ) ?? string.Empty;
                internalPlayerItemObj.JerseyNumber = csv.GetField( 3 ) ?? string.Empty;
                internalPlayerItemObj.AgeGroup = csv.GetField( 4 ) ?? string.Empty;
                internalPlayerItemObj.Team = csv.GetField( 5 ) ?? string.Empty;
                internalPlayerItemObj.MainEventCode = csv.GetField( 6 ) ?? string.Empty;
                internalPlayerItemObj.EventCode = csv.GetField( 7 ) ?? string.Empty;
                internalPlayerItemObj.Location = csv.GetField( 8 ) ?? string.Empty;
                internalPlayerItemObj.Updated = csv.GetField( 9 ).ParseUpdatedTimestampOrNull();
                internalPlayerItemObj.Photographed = csv.GetField( 10 )?.ToLower() == "yes";
                internalPlayerItemObj.PhotoUrl = csv.GetField( 11 ) ?? string.Empty;
                internalPlayerItemObj.PhotoFileName = csv.GetField( 12 ) ?? string.Empty;
                internalPlayerItemObj.PhotoSequence = csv.GetField( 13 ) ?? string.Empty;

                internalPlayerItemObj.TrimStrings();
                return internalPlayerItemObj;
            }
        }
        catch( Exception ex )
        {
            _logger?.LogError( ex, "Error reading data from csv file" );
            throw;
        }

        return null;
    }

    /// <summary>
    /// Parses and validates the whole file through GetAllPlayersDataAsync and returns the barcode
    /// of the last data row in file order; a header-only file gives an empty string, and read or
    /// format errors propagate.
    /// </summary>
    public async Task<string> GetLastBarcodeAsync( string filePath )
    {
        var playerItems = await GetAllPlayersDataAsync( filePath );

        if( playerItems != null && playerItems.Any() )
        {
            var lastRowItem = playerItems.LastOrDefault();
            return lastRowItem?.Barcode ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Updates the team name for multiple players at once (batch operation)
    /// </summary>
    /// <param name="filePath">Path to the CSV file</param>
    /// <param name="rowNumbers">Collection of row numbers to update</param>
    /// <param name="newTeamName">The new team name to set</param>
    /// <returns>True once the file has been written</returns>
    public async Task<bool> UpdateTeamNameAsync( string filePath, IEnumerable<int> rowNumbers, string newTeamName )
    {
        // Read all lines
        var originalLines = await File.ReadAllLinesAsync( filePath );

        if( originalLines.Length < 2 )
        {
            throw new Exception( "CSV file is empty or contains only header" );
        }

        // The set collapses duplicate row numbers, and filtering the parsed rows drops numbers
        // that match no data row, so those are skipped rather than failing. Parsing also checks
        // that every row has at least 14 columns, so fields[5] exists below.
        var rowsToUpdate = new HashSet<int>( rowNumbers );
        var playerItems = await GetAllPlayersDataAsync( filePath );

        // Patch the Team field of each chosen row's original line
        foreach( var player in playerItems.Where( p => rowsToUpdate.Contains( p.RowNumber ) ) )
        {
            using( var stringWriter = new StringWriter() )
            {
                var config = new CsvConfiguration( System.Globalization.CultureInfo.InvariantCulture ) { HasHeaderRecord = false };
                string[] fields;
                // The stored line is re-parsed and only column 5 replaced, rather than writing the
                // PlayerItem, so every other field keeps its stored value, including any columns
                // past the 14 mapped ones.
                using( var lineParser = new CsvParser( new StringReader( originalLines[player.RowNumber] ), config ) )
                {
                    lineParser.Read();
                    fields = lineParser.Record!;
                }
                fields[5] = newTeamName;
                using( var csv = new CsvWriter( stringWriter, config ) )
                {
                    foreach( var field in fields )
                    {
                        // CsvWriter quotes a field only when it needs to, so a team name
                        // containing a comma comes out quoted and stays one field.
                        csv.WriteField( field );
                    }
                    await csv.NextRecordAsync();
                }

               // As in UpdatePlayerAsync, the record's line break is trimmed because
               // WriteAllLinesAsync supplies one.
               var updatedLineContent = stringWriter.ToString().TrimEnd( '\r', '\n' );
               originalLines[player.RowNumber] = updatedLineContent;
            }
        }

        // Write all lines back to the file at once
        await File.WriteAllLinesAsync( filePath, originalLines );

        // True is the only value returned; failures surface as exceptions, which this method does
        // not log itself.
        return true;
    }

    /// <summary>
    /// Reads the first row (header) and ensures the file contains at least the 14 columns
    /// the app expects. Extra columns are ignored by the index-based mapping; only
    /// missing columns are fatal.
    /// </summary>
    private static async Task ReadAndValidateHeaderAsync( CsvReader csv )
    {
        if( !await csv.ReadAsync() )
        {
            throw new GfSheetFormatException( "The selected CSV is empty or does not contain a header row." );
        }

        csv.ReadHeader();

        // Passing 1 makes the message name the header row; a missing header record counts as 0
        // columns.
        ValidateColumnCount( csv.Context.Reader.HeaderRecord?.Length ?? 0, 1 );
    }

    private static void ValidateColumnCount( int columnCount, int rowNumber )
    {
        if( columnCount >= RequiredColumnCount )
        {
            return;
        }

        var rowLabel = rowNumber == 1 ? "header row" : $"line {rowNumber}";
        throw new GfSheetFormatException(
            $"The selected CSV {rowLabel} has {columnCount} columns but requires at least {RequiredColumnCount}. " +
            "Please use a CSV with all 14 required columns, then reload the roster." );
    }
}


/// <summary>
/// Pins each written member to the column index the readers use; RowNumber and Status are not
/// mapped, so they are never written.
/// </summary>
public sealed class PlayerItemMap : ClassMap<PlayerItem>
{
    public PlayerItemMap()
    {
        Map( m => m.Barcode ).Index( 0 );
        Map( m => m.FirstName ).Index( 1 );
        Map( m => m.LastName ).Index( 2 );
        Map( m => m.JerseyNumber ).Index( 3 );
        Map( m => m.AgeGroup ).Index( 4 );
        Map( m => m.Team ).Index( 5 );
        Map( m => m.MainEventCode ).Index( 6 );
        Map( m => m.EventCode ).Index( 7 );
        Map( m => m.Location ).Index( 8 );
        Map( m => m.Updated ).Index( 9 ).TypeConverter<UpdatedTimestampConverter>();
        Map( m => m.Photographed ).Index( 10 ).TypeConverter<YesNoBooleanConverter>();
        Map( m => m.PhotoUrl ).Index( 11 );
        Map( m => m.PhotoFileName ).Index( 12 );
        Map( m => m.PhotoSequence ).Index( 13 );
    }
}

/// <summary>
/// Only writing is changed: true writes Yes and false writes No, which the readers'
/// case-insensitive yes test reads back as true and false; other values fall through to the default
/// converter.
/// </summary>
public class YesNoBooleanConverter : CsvHelper.TypeConversion.DefaultTypeConverter
{
    public override string? ConvertToString( object? value, IWriterRow row, MemberMapData memberMapData )
    {
        if( value is bool booleanValue )
        {
            return booleanValue ? "Yes" : "No";
        }

        return base.ConvertToString( value, row, memberMapData );
    }
}

/// <summary>
/// Writes a DateTimeOffset to whole seconds with its offset as +hh:mm or -hh:mm; any other value,
/// null included, becomes an empty field.
/// </summary>
public class UpdatedTimestampConverter : CsvHelper.TypeConversion.DefaultTypeConverter
{
    public override string? ConvertToString( object? value, IWriterRow row, MemberMapData memberMapData )
    {
        if( value is DateTimeOffset dto )
        {
            return dto.ToString( "yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture );
        }

        return string.Empty;
    }
}
