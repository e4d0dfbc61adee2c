/*
 * Immutable record pairing an integration name with its message, compared by value.
 */
namespace DalveTro.Models;

public sealed record TetherIntegrationFailure(string Integration, string Message);
