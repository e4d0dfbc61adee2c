using System.Net;

namespace DalveTro.Exceptions;

/// <summary>An API call that the server answered with an error status.</summary>
public class ApiHttpException(string message, HttpStatusCode? statusCode = null, string? responseBody = null, TimeSpan? retryAfter = null, Exception? innerException = null)
    : HttpRequestException(message, innerException, statusCode)
{
    public string? ResponseBody { get; } = responseBody;
    public TimeSpan? RetryAfter { get; } = retryAfter;
}
