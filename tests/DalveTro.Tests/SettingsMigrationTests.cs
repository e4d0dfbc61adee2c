/*
 * Tests JSON import and export of settings through SettingsMigration against the program's
 * ISettingsService. Import writes a JSON text to a temp file and imports it, so results are seen
 * only through the service. The Preferences collection, defined here, turns off parallel runs so
 * no two tests change the stored settings at once.
 */
using System.Text.Json;
using DalveTro.Enums;
using DalveTro.Interfaces;
using DalveTro.Models;
using DalveTro.Services;

namespace DalveTro.Tests;

[CollectionDefinition("Preferences", DisableParallelization = true)]
public class PreferencesCollection;

[Collection("Preferences")]
public class SettingsMigrationTests
{
    private readonly ISettingsService _settings = TestApp.Get<ISettingsService>();
    private readonly SettingsMigration _migration = TestApp.Get<SettingsMigration>();

    private void Import(TempDir dir, string json)
    {
        var path = dir.File("settings.json");
        File.WriteAllText(path, json);
        _migration.ImportFromJsonFile(path);
    }

    [Fact]
    public void ImportStoresTheFileValuesAndDefaultsForMissingKeys()
    {
        using var dir = new TempDir();
        // This is set to a non-default value first. The later check for 0 then shows that a key
        // missing from the file resets the value rather than keeping the earlier one.
        _settings.MaxConcurrentLowResUploadJobs = 5;

        Import(dir, """
            {"TetherHotFolderPath":"/hot","MaxConcurrentHiResUploadJobs":4,"IsQueueHiRes":true,"TetherDataSourceMode":2,
             "PhotoLookList":[{"Id":3,"PhotoLookName":"Home","Sorted":false,"Upload":true,"Flat":true}]}
            """);

        Assert.Equal("/hot", _settings.TetherHotFolderPath);
        Assert.Equal(4, _settings.MaxConcurrentHiResUploadJobs);
        Assert.True(_settings.IsQueueHiRes);
        // The file holds the mode as a number, and it is read back as the enum member.
        Assert.Equal(DataSourceMode.GoogleSheets, _settings.TetherDataSourceMode);
        Assert.Equal(("Home", true), (_settings.PhotoLookList.Single().PhotoLookName, _settings.PhotoLookList.Single().Flat));
        Assert.Equal(0, _settings.MaxConcurrentLowResUploadJobs);
        Assert.Equal("[S]_[L]-[J].jpg", _settings.TetherFileNameExpression);
    }

    /// <summary>
    /// The legacy flag chooses between online database and local CSV only when the file has no
    /// TetherDataSourceMode. When both are present, the explicit mode wins.
    /// </summary>
    [Theory]
    [InlineData("""{"TetherUseOnlineCSV":true}""", DataSourceMode.OnlineDatabase)]
    [InlineData("""{"TetherUseOnlineCSV":true,"TetherDataSourceMode":3}""", DataSourceMode.MainEvent)]
    [InlineData("""{"TetherUseOnlineCSV":false}""", DataSourceMode.LocalCsv)]
    public void LegacyOnlineCsvFlagAppliesOnlyWithoutDataSourceMode(string json, DataSourceMode expected)
    {
        using var dir = new TempDir();
        // Starting from Offline, which no case expects, shows that each import did set the mode.
        _settings.TetherDataSourceMode = DataSourceMode.Offline;

        Import(dir, json);

        Assert.Equal(expected, _settings.TetherDataSourceMode);
    }

    [Fact]
    public void ExportThenImportRestoresSettingsAndLeavesStationAlone()
    {
        using var dir = new TempDir();
        // The sub folder does not exist yet, so the export has to create it. No .tmp file is left
        // beside the export afterwards.
        var path = Path.Combine(dir.Path, "sub", "export.json");
        _settings.TetherSortedDestinationPath = "/sorted/[T]";
        _settings.TetherDataSourceMode = DataSourceMode.OnlineDatabase;
        _settings.SkipUpdateCheckUntil = new DateTime(2030, 1, 2, 3, 4, 5);
        _settings.PhotoLookList = [new PhotoLook { Id = 2, PhotoLookName = "Away", Upload = true }];
        _migration.ExportToJsonFile(path);

        _settings.TetherSortedDestinationPath = "changed";
        _settings.TetherDataSourceMode = DataSourceMode.LocalCsv;
        _settings.SkipUpdateCheckUntil = DateTime.MinValue;
        _settings.PhotoLookList = [];
        // StationId is changed after the export and keeps that value after the import, so import
        // leaves the station's own id alone.
        _settings.StationId = "GF-KEEP01";
        _migration.ImportFromJsonFile(path);

        Assert.Equal("/sorted/[T]", _settings.TetherSortedDestinationPath);
        Assert.Equal(DataSourceMode.OnlineDatabase, _settings.TetherDataSourceMode);
        Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5), _settings.SkipUpdateCheckUntil);
        Assert.Equal("Away", _settings.PhotoLookList.Single().PhotoLookName);
        Assert.Equal("GF-KEEP01", _settings.StationId);
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public void ImportRejectsMissingFileAndNullDocument()
    {
        using var dir = new TempDir();

        // A missing file, a JSON null document and malformed JSON each raise a different exception
        // type.
        Assert.Throws<FileNotFoundException>(() => _migration.ImportFromJsonFile(dir.File("none.json")));
        Assert.Throws<InvalidOperationException>(() => Import(dir, "null"));
        Assert.Throws<JsonException>(() => Import(dir, "{not json"));
    }
}
