/*
 * Checks how ErrorClassifier maps HTTP status codes, response bodies and exceptions onto ErrorKind
 * values, including an API error nested inside other exceptions.
 */
using System.Net;
using System.Net.Sockets;
using DalveTro.Exceptions;
using DalveTro.Helpers;

namespace DalveTro.Tests;

public class ErrorClassifierTests
{
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, ErrorKind.Authentication)]
    [InlineData(HttpStatusCode.Forbidden, ErrorKind.Authorization)]
    [InlineData(HttpStatusCode.TooManyRequests, ErrorKind.RateLimit)]
    [InlineData(HttpStatusCode.ServiceUnavailable, ErrorKind.ServiceUnavailable)]
    [InlineData(HttpStatusCode.BadRequest, ErrorKind.PermanentClientError)]
    public void StatusCodesMapToKinds(HttpStatusCode status, ErrorKind expected)
    {
        // Each status is classified with no body; a 400 without field errors counts as a permanent
        // client error.
        Assert.Equal(expected, ErrorClassifier.Classify(status).Kind);
    }

    [Fact]
    public void BadRequestWithFieldErrorsIsValidation()
    {
        // A 400 body with an "errors" object of field-to-message lists makes the kind Validation
        // and exposes those lists by field name.
        var result = ErrorClassifier.Classify(HttpStatusCode.BadRequest, """{"message":"bad","errors":{"name":["required"]}}""");

        Assert.Equal(ErrorKind.Validation, result.Kind);
        Assert.Equal(["required"], result.ValidationErrors!["name"]);
    }

    [Fact]
    public void WrappedApiErrorIsFoundInsideAggregate()
    {
        // The ApiHttpException sits two levels deep, inside an InvalidOperationException inside an
        // AggregateException, and its 404 still decides the kind.
        var wrapped = new AggregateException(new InvalidOperationException("outer", new ApiHttpException("x", HttpStatusCode.NotFound)));

        Assert.Equal(ErrorKind.NotFound, ErrorClassifier.Classify(wrapped).Kind);
    }

    [Fact]
    public void CancellationOutranksTimeoutAndSocketErrorsAreNetwork()
    {
        // TaskCanceledException derives from OperationCanceledException yet is classified as
        // Timeout, while the base type alone is Cancelled. A SocketException under an
        // HttpRequestException gives NetworkConnection, and a refused connection gives the
        // EndpointUnreachable network kind.
        Assert.Equal(ErrorKind.Cancelled, ErrorClassifier.Classify(new OperationCanceledException()).Kind);
        Assert.Equal(ErrorKind.Timeout, ErrorClassifier.Classify(new TaskCanceledException()).Kind);
        Assert.Equal(ErrorKind.NetworkConnection, ErrorClassifier.Classify(new HttpRequestException("x", new SocketException((int)SocketError.ConnectionRefused))).Kind);
        Assert.Equal(NetworkErrorKind.EndpointUnreachable, ErrorClassifier.ClassifyNetworkError(new HttpRequestException("x", new SocketException((int)SocketError.ConnectionRefused))));
    }
}
