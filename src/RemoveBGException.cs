/*
 * Defines an exception holding only a message, plus two classes that System.Text.Json fills from
 * JSON shaped like {"errors":[{"title":...}]}.
 */
using System;

public class RemoveBGException : System.Exception
{
    public RemoveBGException(string message) : base(message)
    {
    }
}

public class ApiErrorResponse
{
    /// <summary>
    /// Errors stays null if the JSON has no "errors" key.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("errors")]
    public System.Collections.Generic.List<ApiError> Errors { get; set; }
}

public class ApiError
{
    [System.Text.Json.Serialization.JsonPropertyName("title")]
    public string Title { get; set; }
}
