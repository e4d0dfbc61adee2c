namespace DalveTro.Infrastructure;

/// <summary>Reads the program's own links, such as zaldevia://login?api=KEY&amp;env=staging.</summary>
public static class AppUriHelper
{
    public const string Scheme = "zaldevia";

    public static bool IsZALDEVIAUri(string? text, out Uri uri)
    {
        if (Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var parsed)
            && string.Equals(parsed.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
        {
            uri = parsed;
            return true;
        }

        uri = null!;
        return false;
    }

    /// <summary>The link's action: its host (zaldevia://login), else its first path segment (zaldevia:login).</summary>
    public static string GetAction(Uri uri) =>
        !string.IsNullOrEmpty(uri.Host) ? uri.Host : uri.AbsolutePath.Trim('/').Split('/')[0];
}
