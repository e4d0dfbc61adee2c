// Stand-in server, uploader area: no routes of its own (the uploader uses the GF event status,
// colour-correction and webhook routes of Program.cs), but a tenant of its own, so the uploader's
// tests can change event statuses without touching the seed events other tests read:
// API key upload-key-0003 (T300, "Uploader Test Studio"), main event 513 "UPLOAD26" with events
// 3001 (queued), 3002 (lowres uploaded) and 3003 (highres uploaded).
namespace StandInServer;

public static partial class AreaRoutes
{
    public const string UploaderApiKey = "upload-key-0003";

    static partial void MapUploader(WebApplication app, RouteGroupBuilder gf, State state)
    {
        lock (state.Gate)
        {
            if (state.Partners.Any(p => p.ZALDEVIAKey == UploaderApiKey))
                return;

            state.Partners.Add(new Partner
            {
                TenantID = "T300", TenantInitials = "UT", TenantName = "Uploader Test Studio",
                ZALDEVIAKey = UploaderApiKey, Type = "Standard", Event = 1, Pages = [],
            });

            Event NewEvent(int id, string status) => new()
            {
                EventID = id, EventCode = id.ToString(), AgeGroup = "U12", TeamName1 = $"Upload Team {id}",
                PG = "PG1", MainEventCode = "UPLOAD26", Active = true,
                ZALDEVIAStatus = status, StatusCode = State.StatusCodeOf(status),
            };

            state.MainEvents.Add(new StoredMainEvent
            {
                TenantID = "T300",
                Info = new MainEvent
                {
                    MainEventName = "Upload Test Cup", MainEventID = "513", MainEventLocation = "Test Field",
                    MainEventCode = "UPLOAD26", MainEventDisplayName = "Upload Test Cup 2026",
                },
                Events = [NewEvent(3001, "queued"), NewEvent(3002, "lowres uploaded"), NewEvent(3003, "highres uploaded")],
            });
        }
    }
}
