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
    /// Stays null when the reply carries no matching errors field.
    /// </summary>
    public System.Collections.Generic.List<ApiError> Errors { get; set; }
}

public class ApiError
{
    public string Title { get; set; }
}
