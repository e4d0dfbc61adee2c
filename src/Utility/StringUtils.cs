namespace DalveTro.Utility;

public static class StringUtils
{
    /// <summary>True when the text is non-empty and every character is an ASCII digit.</summary>
    public static bool IsDigitsOnly(string? text) => !string.IsNullOrEmpty(text) && text.All(char.IsAsciiDigit);
}
