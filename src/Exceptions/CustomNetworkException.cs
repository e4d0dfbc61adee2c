namespace DalveTro.Exceptions;

/// <summary>An outside server could not be reached.</summary>
public class CustomNetworkException(string message, Exception? innerException = null) : Exception(message, innerException);
