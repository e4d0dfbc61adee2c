namespace DalveTro.Enums;

/// <summary>
/// Where the tether roster comes from. LocalCsv is the zero value and the default.
/// </summary>
public enum DataSourceMode
{
    LocalCsv,
    OnlineDatabase,
    GoogleSheets,
    MainEvent,
    Offline
}
