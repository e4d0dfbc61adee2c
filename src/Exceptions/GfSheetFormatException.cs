namespace DalveTro.Exceptions;

/// <summary>A roster sheet or CSV whose layout is not the expected one.</summary>
public class GfSheetFormatException(string message) : Exception(message);
