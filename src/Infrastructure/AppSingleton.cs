namespace DalveTro.Infrastructure;

/// <summary>
/// One running copy per user: the first start holds an exclusive lock on a file in the app-data
/// folder until it ends; a later start sees the lock taken.
/// </summary>
public static class AppSingleton
{
    private static FileStream? _lock;

    public static bool IsPrimaryInstance()
    {
        if (_lock is not null)
            return true;

        try
        {
            Directory.CreateDirectory(Global.BaseAppDataDir);
            _lock = new FileStream(Path.Combine(Global.BaseAppDataDir, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    public static void Release()
    {
        _lock?.Dispose();
        _lock = null;
    }
}
