using DalveTro.Helpers;

namespace DalveTro.Exceptions;

/// <summary>A player could not be saved to the roster source; Classification says why.</summary>
public class PlayerPersistenceException(string message, ErrorClassification classification, Exception? innerException = null)
    : Exception(message, innerException)
{
    public ErrorClassification Classification { get; } = classification;
}
