/*
 * Turns exceptions and HTTP status codes into ErrorClassification values, and separately into a
 * finer NetworkErrorKind. Classify(Exception) searches the exception and its inner exceptions
 * through FindException in a fixed priority order: cancellation, timeout, persistence, API HTTP,
 * HTTP with status, Google API, socket, status-less HTTP, and finally Unknown. Every status code
 * goes through the status-code overload. That overload parses the optional JSON response body
 * through ParseResponseDetails to get an error code, a server message and field validation errors.
 * No state is shared, so calls can be made in any order.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Google;
using DalveTro.Exceptions;

namespace DalveTro.Helpers;

public static class ErrorClassifier
{
    public static ErrorClassification Classify(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Cancellation is checked first, so a cancelled operation that wraps a socket or HTTP
        // failure is reported as Timeout or Cancelled, not Network. Any TaskCanceledException
        // counts as Timeout; only other OperationCanceledException types give Cancelled.
        var cancellation = FindException<OperationCanceledException>(exception);
        if (cancellation is not null)
        {
            return cancellation is TaskCanceledException
                ? new ErrorClassification(ErrorKind.Timeout)
                : new ErrorClassification(ErrorKind.Cancelled);
        }

        var timeout = FindException<TimeoutException>(exception);
        if (timeout is not null)
        {
            return new ErrorClassification(ErrorKind.Timeout);
        }

        // A persistence failure carries its own classification, which is returned unchanged and
        // takes precedence over any HTTP details further down the chain.
        var playerPersistence = FindException<PlayerPersistenceException>(exception);
        if (playerPersistence is not null)
        {
            return playerPersistence.Classification;
        }

        var apiHttpException = FindException<ApiHttpException>(exception);
        // The API exception is used only when it has a status code; its response body and
        // RetryAfter flow into the result. Without a status it falls through to the later checks.
        if (apiHttpException?.StatusCode is { } apiStatusCode)
        {
            return Classify(apiStatusCode, apiHttpException.ResponseBody, apiHttpException.RetryAfter);
        }

        var httpException = FindException<HttpRequestException>(exception);
        // A status-less HttpRequestException is kept and classified at the end, after the socket
        // check, so an inner SocketException with TimedOut can still yield Timeout instead of
        // Network.
        if (httpException?.StatusCode is { } httpStatusCode)
        {
            return Classify(httpStatusCode);
        }

        var googleApiException = FindException<GoogleApiException>(exception);
        // Requiring a status of at least 100 skips Google exceptions whose status is zero or
        // unset.
        if (googleApiException is not null && googleApiException.HttpStatusCode >= HttpStatusCode.Continue)
        {
            var response = Classify(googleApiException.HttpStatusCode);
            if (!string.IsNullOrWhiteSpace(googleApiException.Error?.Message))
            {
                // The status-only classification has no ServerMessage because no body was passed,
                // so the with-expression copies it and adds the Google error message.
                return response with { ServerMessage = googleApiException.Error.Message };
            }

            return response;
        }

        var socketException = FindException<SocketException>(exception);
        if (socketException is not null)
        {
            return new ErrorClassification(
                socketException.SocketErrorCode == SocketError.TimedOut ? ErrorKind.Timeout : ErrorKind.Network);
        }

        if (httpException is not null)
        {
            return new ErrorClassification(ErrorKind.Network);
        }

        return new ErrorClassification(ErrorKind.Unknown);
    }

    public static ErrorClassification Classify(
        HttpStatusCode statusCode,
        string? responseBody = null,
        TimeSpan? retryAfter = null)
    {
        var details = ParseResponseDetails(responseBody);
        // Specific codes are matched first. A 400 whose body has error.code "PHOTO_FETCH_FAILED"
        // (compared case-insensitively) becomes ServiceUnavailable. A 400 with a non-empty errors
        // object becomes Validation. Any other 400 falls to the 4xx arm and becomes
        // PermanentClientError. For example, 503 gives ServiceUnavailable and 302 gives Unknown.
        var kind = statusCode switch
        {
            HttpStatusCode.Unauthorized => ErrorKind.Authentication,
            HttpStatusCode.Forbidden => ErrorKind.Authorization,
            HttpStatusCode.NotFound => ErrorKind.NotFound,
            HttpStatusCode.RequestTimeout => ErrorKind.Timeout,
            HttpStatusCode.Conflict => ErrorKind.Conflict,
            HttpStatusCode.UnprocessableEntity => ErrorKind.Validation,
            HttpStatusCode.TooManyRequests => ErrorKind.RateLimited,
            HttpStatusCode.BadRequest when string.Equals(
                    details.ErrorCode,
                    "photo_fetch_failed",
                    StringComparison.OrdinalIgnoreCase) =>
                ErrorKind.ServiceUnavailable,
            HttpStatusCode.BadRequest when details.ValidationErrors is { Count: > 0 } => ErrorKind.Validation,
            _ when (int)statusCode is >= 500 and <= 599 => ErrorKind.ServiceUnavailable,
            _ when (int)statusCode is >= 400 and <= 499 => ErrorKind.PermanentClientError,
            _ => ErrorKind.Unknown
        };

        return new ErrorClassification(
            kind,
            statusCode,
            details.ServerMessage,
            retryAfter,
            details.ValidationErrors);
    }

    /// <summary>
    /// Classifies the network failure behind an exception raised while contacting a network resource.
    /// </summary>
    public static NetworkErrorKind ClassifyNetworkError(Exception? ex)
    {
        // Only the socket search walks inner and aggregated exceptions. The TimeoutException and
        // HttpRequestException checks below look at the top-level exception only, so a wrapped
        // timeout returns None. A null argument also returns None.
        var socket = FindException<SocketException>(ex);

        if (socket is not null)
        {
            return socket.SocketErrorCode switch
            {
                // DNS mishaps
                SocketError.HostNotFound or SocketError.NoData => NetworkErrorKind.DnsFailure,
                SocketError.NetworkUnreachable or SocketError.HostUnreachable => NetworkErrorKind.NoNetwork,
                SocketError.ConnectionRefused => NetworkErrorKind.EndpointUnreachable,
                SocketError.ConnectionAborted or SocketError.ConnectionReset => NetworkErrorKind.ConnectionDropped,
                SocketError.TimedOut => NetworkErrorKind.Timeout,
                _ => NetworkErrorKind.OtherNetwork
            };
        }

        if (ex is TimeoutException)
        {
            return NetworkErrorKind.Timeout;
        }

        if (ex is HttpRequestException httpException)
        {
            if (httpException.StatusCode is not { } statusCode)
            {
                return NetworkErrorKind.OtherNetwork;
            }

            // Status codes outside this list, such as 404 or 500, return None, which marks them as
            // not network failures.
            return statusCode switch
            {
                HttpStatusCode.RequestTimeout => NetworkErrorKind.Timeout,
                HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout
                    => NetworkErrorKind.EndpointUnreachable,
                _ => NetworkErrorKind.None
            };
        }

        return NetworkErrorKind.None;
    }

    public static bool IsAuthenticationError(Exception ex)
    {
        // GetValueOrDefault yields 0 when no status is present, so an HTTP exception without a
        // status never counts as an authentication error.
        var http = FindException<HttpRequestException>(ex);
        return http is not null && http.StatusCode.GetValueOrDefault() == HttpStatusCode.Unauthorized;
    }

    private static TException? FindException<TException>(Exception? ex)
        where TException : Exception
    {
        // The aggregate is flattened and each inner exception is searched in order; the first
        // match wins. If nothing matches, the chain walk below still runs from the aggregate
        // itself, which matches only when TException is the aggregate's own type or a base type.
        if (ex is AggregateException aggregate)
        {
            foreach (var inner in aggregate.Flatten().InnerExceptions)
            {
                var match = FindException<TException>(inner);
                if (match is not null)
                {
                    return match;
                }
            }
        }

        // The aggregate's InnerException is its first inner exception, which the loop above has
        // already searched, so that branch can only repeat a miss.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is TException typed)
            {
                return typed;
            }
        }

        return null;
    }

    private static ResponseDetails ParseResponseDetails(string? responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return ResponseDetails.Empty;
        }

        // Malformed JSON is caught and yields Empty, so a bad body never makes classification
        // throw.
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return ResponseDetails.Empty;
            }

            string? errorCode = null;
            string? errorMessage = null;
            // error.code and error.message are read only when "error" is an object; a string or
            // array "error" is ignored.
            if (TryGetProperty(root, "error", out var errorElement) && errorElement.ValueKind == JsonValueKind.Object)
            {
                errorCode = GetStringProperty(errorElement, "code");
                errorMessage = GetStringProperty(errorElement, "message");
            }

            // Message precedence is error.message, then message, detail and title.
            // GetStringProperty returns null for whitespace-only values, so such values pass to
            // the next candidate.
            var message = errorMessage
                          ?? GetStringProperty(root, "message")
                          ?? GetStringProperty(root, "detail")
                          ?? GetStringProperty(root, "title");

            var validationErrors = ParseValidationErrors(root);
            return new ResponseDetails(errorCode, message, validationErrors);
        }
        catch (JsonException)
        {
            return ResponseDetails.Empty;
        }
    }

    private static IReadOnlyDictionary<string, string[]>? ParseValidationErrors(JsonElement root)
    {
        if (!TryGetProperty(root, "errors", out var errorsElement) || errorsElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Field names compare case-insensitively, so if the JSON has "Name" and "name", the later
        // entry overwrites the earlier one.
        var builder = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in errorsElement.EnumerateObject())
        {
            // A string value becomes a one-element array; numbers, objects and nulls give an empty
            // array and the field is skipped. GetString cannot return null for a String kind,
            // which justifies the null-forgiving operator.
            var values = property.Value.ValueKind switch
            {
                JsonValueKind.Array => GetStringValues(property.Value),
                JsonValueKind.String => [property.Value.GetString()!],
                _ => []
            };

            if (values.Length > 0)
            {
                builder[property.Name] = values;
            }
        }

        // Returning null rather than an empty dictionary lets the BadRequest arm rely on a Count >
        // 0 pattern to detect real validation errors.
        return builder.Count == 0 ? null : new ReadOnlyDictionary<string, string[]>(builder);
    }

    private static string[] GetStringValues(JsonElement array)
    {
        var values = new List<string>();
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                var value = item.GetString();
                if (value is not null)
                {
                    values.Add(value);
                }
            }
        }

        return values.ToArray();
    }

    private static string? GetStringProperty(JsonElement root, string propertyName)
    {
        if (!TryGetProperty(root, propertyName, out var property) || property.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var value = property.GetString();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static bool TryGetProperty(
        JsonElement root,
        string propertyName,
        out JsonElement propertyValue)
    {
        // Names are matched by a case-insensitive linear scan, and the first matching property
        // wins when names differ only by case.
        foreach (var property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                propertyValue = property.Value;
                return true;
            }
        }

        propertyValue = default;
        return false;
    }

    private sealed record ResponseDetails(
        string? ErrorCode,
        string? ServerMessage,
        IReadOnlyDictionary<string, string[]>? ValidationErrors)
    {
        /// <summary>
        /// One shared immutable instance stands for "no usable body", used for empty, non-object
        /// and unparsable responses.
        /// </summary>
        public static ResponseDetails Empty { get; } = new(null, null, null);
    }
}
