namespace DalveTro.Models;

public sealed class MacPrinterOptionSelection
{
    public bool Include { get; set; }

    /// <summary>Raw CUPS PPD ChoiceCode, e.g. "Glossy_Paper_BR7" or "Premium (sRGB)_4x6in"</summary>
    public string? ChoiceCode { get; set; }

    /// <summary>
    /// Copies both fields, so editing the copy leaves this selection unchanged.
    /// </summary>
    public MacPrinterOptionSelection Clone()
    {
        return new MacPrinterOptionSelection
        {
            Include = Include,
            ChoiceCode = ChoiceCode
        };
    }
}
