using DalveTro.Enums;
using DalveTro.Messages;

namespace DalveTro;

/// <summary>
/// Program-wide state: the folders the program writes to, its version, and the signed-in
/// partner (tenant) with the pages that partner may open. The tenant part is filled at log-in
/// and cleared at log-out.
/// </summary>
public static partial class Global
{
    public static string BaseAppDataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "DalveTro");

    public static string LogFolderPath => Path.Combine(BaseAppDataDir, "Logs");
    public static string DatabaseFilePath => Path.Combine(BaseAppDataDir, "UploadJobs.db");
    public static string TetherDbFilePath => Path.Combine(BaseAppDataDir, "TetherJobs.db");
    public static string PrintPreviewTempDir => Path.Combine(BaseAppDataDir, "Temp", "PrintPreview");
    public static string AutoPrintTempDir => Path.Combine(BaseAppDataDir, "Temp", "AutoPrint");

    public static Version? AppVersion { get; private set; }
    public static void SetVersion(Version version) => AppVersion = version;

    /// <summary>The GF web API's base addresses (DALVETRO_GF_API_URL, DALVETRO_GF_STAGING_API_URL).</summary>
    public static string? GfApiUrl => Setting("DALVETRO_GF_API_URL");
    public static string? GfStagingApiUrl => Setting("DALVETRO_GF_STAGING_API_URL");

    /// <summary>The update feed's base address (DALVETRO_UPDATE_URL).</summary>
    public static string UpdateFeedUrl => Setting("DALVETRO_UPDATE_URL") ?? "https://updates.example/";

    /// <summary>The internet probe (DALVETRO_CONNECTIVITY_URL).</summary>
    public static string ConnectivityProbeUrl => Setting("DALVETRO_CONNECTIVITY_URL") ?? "http://www.msftconnecttest.com/connecttest.txt";

    /// <summary>An S3-compatible server to use instead of AWS (DALVETRO_S3_URL); unset means AWS itself.</summary>
    public static string? S3ServiceUrl => Setting("DALVETRO_S3_URL");
    public static string AwsRegion => Setting("AWS_REGION") ?? "us-east-1";

    public static string HiResAwsBucket { get; set; } = "gf-events-hires";
    public static string LowResAwsBucket { get; set; } = "gf-events-lowres";
    public static string LogAwsBucket { get; set; } = "gf-app-logs";

    public static string? TenantID { get; set; }
    public static string? TenantInitials { get; set; }
    public static string? TenantName { get; set; }
    public static ZALDEVIAAppType AppType { get; set; }
    public static bool IsGalriRio { get; set; }
    public static UploadModuleStatus UploadStatus { get; set; } = UploadModuleStatus.Completed;

    public static bool IsTetherPageAllowed { get; set; }
    public static bool IsGetOrdersPageAllowed { get; set; }
    public static bool IsAutoPrintPageAllowed { get; set; }
    public static bool IsTeamPhotosPageAllowed { get; set; }
    public static bool IsOnSitePrintingPageAllowed { get; set; }
    public static bool IsSetLogoPageAllowed { get; set; }

    private static string? Setting(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;
}
