/*
 * Nullable data for one main event: its name, ID, location, code and display name.
 */
namespace DalveTro.Models;

public class MainEvents
{
    public string? MainEventName { get; set; }
    public string? MainEventID { get; set; }
    public string? MainEventLocation { get; set; }
    public string? MainEventCode { get; set; }
    public string? MainEventDisplayName { get; set; }
}
