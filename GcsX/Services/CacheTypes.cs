namespace GcsX.Services;

/// <summary>One clearable cache location listed by CacheStore.Enumerate.</summary>
public sealed record CacheEntry(
    CacheKind Kind,
    string Title,
    string Path,
    bool IsDirectory,
    bool ClearedByClearAll,
    string Note);

public readonly record struct CacheSize(long Bytes, int Files)
{
    public static CacheSize Empty => new(0, 0);

    public bool IsEmpty => Files == 0;
}

/// <summary>What a clear freed; FilesLocked counts files that were in use and stayed.</summary>
public readonly record struct CacheClearResult(long BytesFreed, int FilesDeleted, int FilesLocked);
