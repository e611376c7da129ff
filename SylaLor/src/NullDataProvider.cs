using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using SylaLor;
using ModuleShared;

namespace SylaLor
{
    // This class serves as a replacement for any of the plugins that dont use a data store
    // so that in the rare case they just still call a data store method, it doesnt null pointer.
    public class NullDataProvider : IDataStoreProvider
    {
        /// <summary>
        /// Every write is discarded, so reads always come back empty whatever was added.
        /// </summary>
        public void Add<T>(T obj) where T : class, new()
        {
        }

        public void AddRange<TRecord>(IEnumerable<TRecord> Records) where TRecord : class, new()
        {
            // Still walks the sequence, so a null Records throws here rather than being ignored.
            Records.ForEach(Add);
        }

        public IAtomicOperation BeginTransaction()
        {
            // Callers get null rather than a transaction object.
            return null;
        }

        public void Close()
        {
        }

        public void Delete<T>(T obj)
        {
        }

        public T Find<T>(object PrimaryKey) where T : class, new()
        {
            // Always null, because T is a reference type.
            return default;
        }

        public IEnumerable<TRecord> Get<TRecord>(Expression<Func<TRecord, bool>> Predicate = null) where TRecord : class, new()
        {
            return Array.Empty<TRecord>();
        }

        public IEnumerable<TRecord> Table<TRecord>() where TRecord : class, new()
        {
            return Get<TRecord>();
        }

        public int DeleteRange<TRecord>(Expression<Func<TRecord, bool>> predExpr) where TRecord : class, new()
        {
            return 0;
        }

        public void RegisterRecordType<TRecord>() where TRecord : class, new()
        {
        }

        public void Set<TRecord>(IEnumerable<TRecord> Records) where TRecord : class, new()
        {
        }

        public void Update<T>(T obj) where T : class, new()
        {
        }
    }
}
