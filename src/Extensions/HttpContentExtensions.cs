using System.Net.Http.Json;
using System.Text.Json;

namespace DalveTro.Extensions;

public static class HttpContentExtensions
{
    /// <summary>Reads a JSON body into T; property names match without regard to case.</summary>
    public static Task<T?> ReadAsAsync<T>(this HttpContent content, CancellationToken cancellationToken = default) =>
        content.ReadFromJsonAsync<T>(JsonSerializerOptions.Web, cancellationToken);
}
