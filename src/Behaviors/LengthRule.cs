namespace DalveTro.Behaviors;

/// <summary>The check behind the *LengthInvalidBehavior classes.</summary>
internal static class LengthRule
{
    /// <summary>Why the text is invalid, or null when it is valid. Empty text is valid (nothing typed yet).</summary>
    public static string? Check(string? text, int minLength, int maxLength, bool isNumbersOnly)
    {
        if (string.IsNullOrEmpty(text)) return null;
        if (isNumbersOnly && !text.All(char.IsAsciiDigit)) return "Digits only";
        if (text.Length < minLength || text.Length > maxLength)
            return minLength == maxLength ? $"{minLength} characters" : $"{minLength} to {maxLength} characters";
        return null;
    }
}
