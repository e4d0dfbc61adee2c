namespace DalveTro;

public static partial class Global
{
    /// <summary>The GF colour-correction API's base address (DALVETRO_GF_CORRECTION_API_URL); no default.</summary>
    public static string? GfCorrectionApiUrl => Setting("DALVETRO_GF_CORRECTION_API_URL");
}
