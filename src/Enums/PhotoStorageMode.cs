namespace DalveTro.Enums;

/// <summary>
/// Where the processed photos are kept: a local folder or an SMB network share.
/// </summary>
public enum PhotoStorageMode
{
    LocalFolder,
    NetworkShare
}
