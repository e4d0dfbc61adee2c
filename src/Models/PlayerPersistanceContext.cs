using DalveTro.Enums;

namespace DalveTro.Models;

/// <summary>
/// Which roster a save goes to, fixed when the job is made: a later change of source on the page
/// does not redirect a queued save.
/// </summary>
public class PlayerPersistanceContext
{
    public DataSourceMode DataSourceMode { get; set; }
    public string? LocalCsvFile { get; set; }
    public string? SpreadsheetId { get; set; }
    public string? SpreadsheetName { get; set; }
    public string? MainEventId { get; set; }
    public string? MainEventCode { get; set; }
    public string? MainEventName { get; set; }
}
