/*
 * Keeps the objects handed to the host in a concurrent dictionary under int handles, so the host
 * can name an object by number and later fetch, drop or dispose it. Handles come from an atomic
 * counter, so each Allocate gives a fresh number, even for an object that is already in the table,
 * and a released number is not handed out again.
 */
using System.Collections.Concurrent;

namespace GroupDocs.Bridge;

/// <summary>Objects handed to the host, by handle; handles start at 1.</summary>
public static class HandleTable
{
    static readonly ConcurrentDictionary<int, object> _objects = new();
    static int _lastHandle;

    public static int Count => _objects.Count;

    public static int Allocate(object obj)
    {
        int handle = Interlocked.Increment(ref _lastHandle);
        _objects[handle] = obj;
        return handle;
    }

    public static object Get(int handle)
        => _objects.TryGetValue(handle, out var obj) ? obj : throw new InvalidOperationException($"Handle not found: {handle}");

    public static T Get<T>(int handle) => (T)Get(handle);

    public static bool TryGet(int handle, out object? obj) => _objects.TryGetValue(handle, out obj);

    public static void Release(int handle) => _objects.TryRemove(handle, out _);

    /// <summary>
    /// Returns false when the handle is absent, for example because it was already released. Unlike
    /// Release, it also disposes the object when that object is IDisposable.
    /// </summary>
    public static bool ReleaseAndDispose(int handle)
    {
        if (!_objects.TryRemove(handle, out var obj)) return false;
        (obj as IDisposable)?.Dispose();
        return true;
    }
}
