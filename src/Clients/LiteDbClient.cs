using LiteDB;

namespace DalveTro.Clients;

/// <summary>
/// A thin wrapper over one LiteDB 5 collection, named after <typeparamref name="T"/>, in the
/// database file <c>dbPath</c> (the file and its folder are made by the constructor). The entity's
/// key is its <c>[BsonId]</c> member (or a member called Id).
/// The file is opened in LiteDB's shared mode: each call opens it, works under a named mutex and
/// closes it again. Two clients on one file (a second service provider, a test next to the
/// program) therefore see each other's writes; in direct mode on Linux both would open the file
/// without a lock and each keep its own stale copy. All members are safe to call from any thread.
/// </summary>
public sealed partial class LiteDbClient<T> : IDisposable
{
    private readonly LiteDatabase _database;
    private readonly ILiteCollection<T> _collection;

    public LiteDbClient(string dbPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dbPath);
        var fullPath = Path.GetFullPath(dbPath);
        if (Path.GetDirectoryName(fullPath) is { Length: > 0 } folder)
            Directory.CreateDirectory(folder);

        DbPath = fullPath;
        _database = new LiteDatabase(new ConnectionString { Filename = fullPath, Connection = ConnectionType.Shared });
        _collection = _database.GetCollection<T>(typeof(T).Name);
        // Opens (and so creates) the file now, so a bad path fails here rather than at the first job.
        _collection.Count();
    }

    /// <summary>The full path of the database file.</summary>
    public string DbPath { get; }

    /// <summary>Every stored item, read into a list (so the caller may change the collection while walking it).</summary>
    public IEnumerable<T> GetAll() => _collection.FindAll().ToList();

    /// <summary>The item with this key, or default when there is none.</summary>
    public T? FindById(BsonValue id) => _collection.FindById(id);

    /// <summary>Stores a new item and returns its key; an empty Guid/ObjectId key is filled in.
    /// Throws <see cref="LiteException"/> when the key is already taken.</summary>
    public BsonValue Insert(T item) => _collection.Insert(item);

    /// <summary>Overwrites the stored item with the same key. False when no such item is stored
    /// (nothing is written then).</summary>
    public bool Update(T item) => _collection.Update(item);

    /// <summary>Inserts or overwrites; true when the item was new.</summary>
    public bool Upsert(T item) => _collection.Upsert(item);

    /// <summary>Removes the item with this key (a Guid converts implicitly); false when there was none.</summary>
    public bool Delete(BsonValue id) => _collection.Delete(id);

    /// <summary>The number of stored items.</summary>
    public int Count() => _collection.Count();

    public void Dispose() => _database.Dispose();
}
