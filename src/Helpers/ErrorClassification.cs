using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace DalveTro.Helpers
{
    /// <summary>
    /// Category of an API failure.
    /// </summary>
    public enum ErrorKind
    {
        /// <summary>
        /// Members take implicit values in declaration order, so NetworkUnreachable is the
        /// default ErrorKind. New kinds added at the end keep the existing values.
        /// </summary>
        NetworkUnreachable,
        Timeout,
        ServerError,
        RateLimited,
        ClientError,
        AuthError,
        ValidationError,
        Cancelled,
        Unknown,
        Authorization,
        NotFound,
        Conflict,

        // The classifier and the tether page name some kinds otherwise; these are the same kinds.
        Network = NetworkUnreachable,
        NetworkConnection = NetworkUnreachable,
        ServiceUnavailable = ServerError,
        RateLimit = RateLimited,
        PermanentClientError = ClientError,
        Authentication = AuthError,
        Validation = ValidationError
    }

    /// <param name="Kind">The category of the failure.</param>
    /// <param name="StatusCode">HTTP status code when there was one; null otherwise.</param>
    /// <param name="ServerMessage">The message returned by the server; null if none was parsed.</param>
    /// <param name="RetryAfter">Suggested delay before retrying; null if absent.</param>
    /// <param name="ValidationErrors">Field-level validation errors, keyed by field name.</param>
    public sealed record ErrorClassification(
        ErrorKind Kind,
        HttpStatusCode? StatusCode = null,
        string? ServerMessage = null,
        TimeSpan? RetryAfter = null,
        IReadOnlyDictionary<string, string[]>? ValidationErrors = null);
}
