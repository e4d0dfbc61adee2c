namespace DalveTro;

public static partial class Global
{
    /// <summary>The remove.bg endpoint (DALVETRO_REMOVEBG_URL).</summary>
    public static string RemoveBgApiUrl => Setting("DALVETRO_REMOVEBG_URL") ?? "https://api.remove.bg/v1.0/removebg";
}
