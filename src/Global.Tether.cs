namespace DalveTro;

/// <summary>Tethered shooting: the outside servers' addresses and the Google app's identity.</summary>
public static partial class Global
{
    /// <summary>Google sign-in (DALVETRO_GOOGLE_OAUTH_URL, DALVETRO_GOOGLE_TOKEN_URL).</summary>
    public static string GoogleOAuthUrl => Setting("DALVETRO_GOOGLE_OAUTH_URL") ?? "https://accounts.google.com/o/oauth2/v2/auth";
    public static string GoogleTokenUrl => Setting("DALVETRO_GOOGLE_TOKEN_URL") ?? "https://oauth2.googleapis.com/token";

    /// <summary>The Sheets REST API's base address (DALVETRO_GOOGLE_SHEETS_URL).</summary>
    public static string GoogleSheetsUrl => Setting("DALVETRO_GOOGLE_SHEETS_URL") ?? "https://sheets.googleapis.com/";

    /// <summary>The Google app (DALVETRO_GOOGLE_CLIENT_ID, _CLIENT_SECRET, _API_KEY, _APP_ID); no built-in values.</summary>
    public static string GoogleClientId => Setting("DALVETRO_GOOGLE_CLIENT_ID") ?? string.Empty;
    public static string GoogleClientSecret => Setting("DALVETRO_GOOGLE_CLIENT_SECRET") ?? string.Empty;
    public static string GoogleApiKey => Setting("DALVETRO_GOOGLE_API_KEY") ?? string.Empty;
    public static string GoogleAppId => Setting("DALVETRO_GOOGLE_APP_ID") ?? string.Empty;

    /// <summary>Where the Google sign-in is kept (one token file).</summary>
    public static string GoogleCredentialDir => Path.Combine(BaseAppDataDir, "GoogleAuth");

    /// <summary>The Templified API's base address (DALVETRO_TEMPLIFIED_API_URL); no built-in value.</summary>
    public static string? TemplifiedApiUrl => Setting("DALVETRO_TEMPLIFIED_API_URL");

    /// <summary>The SignalR queue hub (DALVETRO_QUEUE_HUB_URL, DALVETRO_QUEUE_HUB_KEY).</summary>
    public static string QueueHubUrl => Setting("DALVETRO_QUEUE_HUB_URL") ?? "https://queue-socket.example/hubs/queue";
    public static string QueueHubKey => Setting("DALVETRO_QUEUE_HUB_KEY") ?? "YOUR_SOCKET_ACCESS_KEY";
}
