/*
 * Keeps text records in LiteDB file storage, with an in-memory write cache in front of it. Insert
 * and Update only place an item in the cache under its Id. Flush writes the cached item as a file
 * at "$/{fileName}/{Id}" and then evicts it. Get returns a cached item first and otherwise reads
 * the stored file back through CreateItem, so readers can see changes that have not been flushed
 * yet.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using LiteDB;
using PowerShellUniversal;

namespace UniversalAutomation;

public abstract class FileStorage<T> where T : IModel
{
    private LiteRepository _liteRepository;
    private readonly string _fileName;

    /// <summary>
    /// Holds pending, not yet uploaded items keyed by Id and is shared by every thread using this
    /// instance.
    /// </summary>
    private ConcurrentDictionary<long, T> _cache = new ConcurrentDictionary<long, T>();

    public FileStorage(string fileName, LiteRepository liteRepository)
    {
        _liteRepository = liteRepository;
        _fileName = fileName;
    }

    protected abstract T CreateItem(long id, string data);
    protected abstract string GetData(T item);

    public int Count()
    {
        throw new NotImplementedException();
    }

    public void Delete(T item)
    {
        // Removes only the stored file, so a cached copy of the item stays and a later Flush would
        // upload it again.
        _liteRepository.Database.FileStorage.Delete($"$/{_fileName}/{item.Id}");
    }

    public bool Exists()
    {
        throw new NotImplementedException();
    }

    public T First()
    {
        throw new NotImplementedException();
    }

    public T FirstOrDefault()
    {
        throw new NotImplementedException();
    }

    public IEnumerable<T> Get()
    {
        throw new NotImplementedException();
    }

    public T Get(long id)
    {
        if (_cache.TryGetValue(id, out var cached))
        {
            return cached;
        }

        var fileInfo = _liteRepository.Database.FileStorage.FindById($"$/{_fileName}/{id}");

        // With no cached item and no file, the caller gets default(T).
        if (fileInfo is null)
        {
            return default;
        }

        string data = string.Empty;

        using (StreamReader streamReader = new StreamReader(fileInfo.OpenRead()))
        {
            data = streamReader.ReadToEnd();
        }

        // An item read from storage is built fresh each time and is not added to the cache.
        return CreateItem(id, data);
    }

    public IUaQueryable<T> Include<K>(Expression<Func<T, K>> dbref)
    {
        throw new NotImplementedException();
    }

    public T Insert(T item)
    {
        // Replaces any cached item with the same Id, so the last write before a flush wins.
        if (_cache.ContainsKey(item.Id))
        {
            _cache[item.Id] = item;
        }
        else
        {
            _cache.TryAdd(item.Id, item);
        }

        return item;
    }

    public IEnumerable<T> Page<K>(Expression<Func<T, K>> orderBy, OrderDirection orderDirection, int skip, int take)
    {
        throw new NotImplementedException();
    }

    public IUaQueryable<T> Skip(int skip)
    {
        throw new NotImplementedException();
    }

    public T[] ToArray()
    {
        throw new NotImplementedException();
    }

    public IEnumerable<T> ToEnumerable()
    {
        throw new NotImplementedException();
    }

    public List<T> ToList()
    {
        throw new NotImplementedException();
    }

    public void Update(T item)
    {
        if (_cache.ContainsKey(item.Id))
        {
            _cache[item.Id] = item;
        }
        else
        {
            _cache.TryAdd(item.Id, item);
        }
    }

    public IUaQueryable<T> Where(Expression<Func<T, bool>> predicate)
    {
        throw new NotImplementedException();
    }

    public void Flush(T item)
    {
        if (!_cache.ContainsKey(item.Id))
        {
            return;
        }

        // Uploads the cached copy rather than the passed instance, so the newest Insert or Update
        // for this Id is what gets stored.
        item = _cache[item.Id];

        using (MemoryStream memoryStream = new MemoryStream())
        using (StreamWriter streamWriter = new StreamWriter(memoryStream))
        {
            streamWriter.Write(GetData(item));
            streamWriter.Flush();
            // Rewinds the stream so Upload reads the text from the start instead of from the end.
            memoryStream.Position = 0;

            _liteRepository.Database.FileStorage.Upload($"$/{_fileName}/{item.Id}", $"{_fileName}.{item.Id}.txt", memoryStream);
        }

        // The item is dropped from the cache only after the upload succeeds, and only while it is
        // still the cached one: newer data inserted during the upload stays cached. If Upload
        // throws, the item stays cached.
        _cache.TryRemove(new KeyValuePair<long, T>(item.Id, item));
    }

    public IUaQueryable<T> NewQuery()
    {
        throw new NotImplementedException();
    }

    public IEnumerable<T> Query(Func<IUaQueryable<T>, IEnumerable<T>> query)
    {
        throw new NotImplementedException();
    }

    public void DeleteRange(Func<IQueryable<T>, IEnumerable<T>> query)
    {
        throw new NotImplementedException();
    }

    public bool Exists(Expression<Func<T, bool>> predicate)
    {
        throw new NotImplementedException();
    }
}
