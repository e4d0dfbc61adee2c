namespace DalveTro.Tests;

/// <summary>Where the uploader tests find the stand-in server: the host of DALVETRO_GF_API_URL.</summary>
internal static class UploaderStandIn
{
    /// <summary>The uploader's own tenant in the stand-in (AreaRoutes.Uploader.cs).</summary>
    public const string ApiKey = "upload-key-0003";
    public const string MainEventId = "513";

    public static string BaseUrl
    {
        get
        {
            var api = Global.GfApiUrl ?? throw new InvalidOperationException("DALVETRO_GF_API_URL is not set: source stubs/.run/env first.");
            return new Uri(api).GetLeftPart(UriPartial.Authority);
        }
    }
}
