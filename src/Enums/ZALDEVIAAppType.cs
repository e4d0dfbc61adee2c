namespace DalveTro.Enums;

/// <summary>
/// The signed-in partner's kind of account.
/// </summary>
public enum ZALDEVIAAppType
{
    Standard,
    Lite,
    Brandup
}
