/*
 * Keeps job logs and pipeline output as text files in the LiteDB file storage of a shared
 * LiteRepository, one file per item under the id "$/{fileName}/{id}". FileStorage holds the shared
 * logic, and each subclass supplies a file prefix and the mapping between its model and the file
 * text. Insert only puts an item into an in-memory cache keyed by Id, and Flush uploads that
 * cached item and then drops it from the cache. Get checks the cache before the stored file, so an
 * item can be read both before and after Flush.
 */
using System;
using PowerShellUniversal;
using LiteDB;
using System.IO;
using System.Linq.Expressions;

namespace UniversalAutomation
{
    public class JobPipelineOutputStorage : FileStorage<JobPipelineOutput>
    {
        public JobPipelineOutputStorage(LiteRepository liteRepository) : base("pipelineoutput", liteRepository)
        {

        }

        /// <summary>
        /// Rebuilds an item read from storage with only Id and Data set; any other property keeps
        /// its default.
        /// </summary>
        protected override JobPipelineOutput CreateItem(long id, string data)
        {
            return new JobPipelineOutput 
            {
                Id = id,
                Data = data
            };
        }

        protected override string GetData(JobPipelineOutput item)
        {
            return item.Data;
        }
    }

    public class JobLogStorage : FileStorage<JobLog>
    {
        public JobLogStorage(LiteRepository liteRepository) : base("joblog", liteRepository)
        {

        }

        /// <summary>
        /// Same mapping as JobPipelineOutputStorage, with the text held in Log; for Id 42 the file
        /// id is "$/joblog/42".
        /// </summary>
        protected override JobLog CreateItem(long id, string data)
        {
            return new JobLog
            {
                Id = id,
                Log = data
            };
        }

        protected override string GetData(JobLog item)
        {
            return item.Log;
        }
    }

    public abstract class FileStorage<T> : ITable<T> where T : IModel
    {
        private LiteRepository _liteRepository;
        private readonly string _fileName;
        /// <summary>
        /// Holds items between Insert and Flush, keyed by Id.
        /// </summary>
        private System.Collections.Concurrent.ConcurrentDictionary<long, T> _cache = new System.Collections.Concurrent.ConcurrentDictionary<long, T>();
      
        public FileStorage(string fileName, LiteRepository liteRepository)
        {
            _liteRepository = liteRepository;
            _fileName = fileName;
        }

        /// <summary>
        /// CreateItem is used by Get to turn file text into a model, and GetData is used by Flush
        /// to turn a model into file text.
        /// </summary>
        protected abstract T CreateItem(long id, string data);
        protected abstract string GetData(T item);

        public int Count()
        {
            throw new NotImplementedException();
        }

        public void Delete(T item)
        {
            // Removes only the stored file; an entry still in the cache stays there, and Get keeps
            // returning it.
            _liteRepository.Database.FileStorage.Delete( $"$/{_fileName}/{item.Id}");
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

        public System.Collections.Generic.IEnumerable<T> Get()
        {
            throw new NotImplementedException();
        }

        public T Get(long id)
        {
            // An unflushed item takes precedence, so Get sees the latest Insert even if an older
            // file exists for the same Id.
            if ( _cache.TryGetValue(id, out var cached))
            {
                return cached;
            }

            var data = _liteRepository.Database.FileStorage.FindById($"$/{_fileName}/{id}");

            if ( data == null )
            {
                return default(T);
            }

            string fileData;

            using (var streamReader = new StreamReader(data.OpenRead()))
            {
                fileData = streamReader.ReadToEnd();
            }

            // Builds a new instance on each call; changing it affects neither the cache nor the
            // file.
            return CreateItem(id, fileData);
        }

        public IUaQueryable<T> Include<K>(Expression<Func<T, K>> dbref)
        {
            throw new NotImplementedException();
        }

        public T Insert(T item)
        {
            // An existing entry for the Id is replaced, so the last Insert before Flush is the one
            // that gets written.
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

        public IUaQueryable<T> Limit(int limit)
        {
            throw new NotImplementedException();
        }

        public System.Collections.Generic.IEnumerable<T> Page<K>(Expression<Func<T, K>> orderBy, OrderDirection orderDirection, int skip, int take)
        {
            throw new NotImplementedException();
        }

        public T Single()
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

        public System.Collections.Generic.IEnumerable<T> ToEnumerable()
        {
            throw new NotImplementedException();
        }

        public System.Collections.Generic.List<T> ToList()
        {
            throw new NotImplementedException();
        }

        public void Update(T item)
        {
        }

        public IUaQueryable<T> Where(Expression<Func<T, bool>> predicate)
        {
            throw new NotImplementedException();
        }

        public void Flush(T item)
        {
            // Nothing is written for an Id that was never inserted or has already been flushed.
            if ( _cache.ContainsKey(item.Id) == false)
            {
                return; 
            }

            // The cached instance is written, not the argument, so the caller only has to pass an
            // object with the right Id.
            item = _cache[item.Id];

            using (var stream = new MemoryStream())
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(GetData(item));
                // Flushing moves the buffered text into the MemoryStream, and the rewind lets
                // Upload read from the start; skipping either step would store an empty file.
                writer.Flush();
                stream.Position = 0;

                // Afterwards the cache entry is removed only if both key and value still match the
                // item just written, so a newer Insert made during the upload stays cached for the
                // next Flush.
                _liteRepository.Database.FileStorage.Upload($"$/{_fileName}/{item.Id}", $"{_fileName}.{item.Id}.txt", stream);
            }

            ((System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<long, T>>)_cache).Remove(new System.Collections.Generic.KeyValuePair<long, T>(item.Id, item));
        }
    }
}
