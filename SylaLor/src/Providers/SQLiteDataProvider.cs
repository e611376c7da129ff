using ModuleShared;
using SQLite;
using SQLiteNetExtensions.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SylaLor.Providers
{
	public sealed class SQLiteDataProvider : IDataStoreProvider, IDisposable
	{
		private readonly SQLiteConnection db;
		private readonly List<Type> registeredTypes;

		/// <summary>
		/// The default filename for the default conenction string selection.
		/// </summary>
		private const string DefaultConnectionString = "./datastore.dat";

		public SQLiteDataProvider()
		{
			// open a database in the file system
			db = new SQLiteConnection(DefaultConnectionString, true);
			registeredTypes = new List<Type>();
		}

		/// <summary>
		/// Optionally providing a connection string as part of the initialization to make use of a specific database file outside of the application working directory.
		/// </summary>
		/// <param name="ConnectionString">The file name/path to create or open as a database.</param>
		public SQLiteDataProvider(string ConnectionString)
		{
			db = new SQLiteConnection(ConnectionString, true);
			registeredTypes = new List<Type>();
		}

		public void Close()
		{
			if (db.IsInTransaction)
			{
				throw new InvalidOperationException("Any pending tranactions must be completed before closing the datastore");
			}
			db.Close();
		}

		/// <summary>
		/// Creates the schema for the record type if it doesnt already exist in the store.
		/// </summary>
		/// <typeparam name="TRecord">The type of object to be stored</typeparam>
		public void RegisterRecordType<TRecord>() where TRecord : class, new()
		{
			var rType = typeof(TRecord);
			if (registeredTypes.Contains(rType))
			{
				throw new ArgumentException($"Record type `{rType}` has already been registered.");
			}
			db.CreateTable<TRecord>();
            registeredTypes.Add(rType);
		}

		/// <summary>
		/// Returns a collection of stored data matching the specified predeciate expression. If no expression is provided, all records of the desired type are returned.
		/// </summary>
		/// <typeparam name="TRecord">The type of object to return records for</typeparam>
		/// <param name="Predicate">(Optional) Criteria to be used for filtering the records, if omitted or null, all records are returned.</param>
		/// <returns>A list of the stored objects</returns>
		public IEnumerable<TRecord> Get<TRecord>(Expression<Func<TRecord, bool>> Predicate = null) where TRecord : class, new()
		{
            // Only Get enforces registration; the other members go straight to the connection.
            if (!registeredTypes.Contains(typeof(TRecord)))
            {
                throw new ArgumentException($"Record type `{typeof(TRecord)}` has not been registered for use in the datastore.");
            }
            return db.GetAllWithChildren(Predicate, false);
		}

		public IEnumerable<TRecord> Table<TRecord>() where TRecord : class, new()
			=> db.Table<TRecord>();

		public int DeleteRange<TRecord>(Expression<Func<TRecord, bool>> predExpr) where TRecord : class, new()
			=> db.Table<TRecord>().Delete(predExpr);

		public void Set<TRecord>(IEnumerable<TRecord> Records) where TRecord : class, new()
		{
			// Disposing the operation commits, so the delete and insert land together. An
			// exception rolls both back first, so the stored records are kept.
			using (IAtomicOperation operation = BeginTransaction())
			{
				try
				{
					db.DeleteAll<TRecord>();
					// Children are inserted non-recursively; only direct relations are written.
					db.InsertAllWithChildren(Records, false);
				}
				catch
				{
					operation.Rollback();
					throw;
				}
			}
		}

		public void Delete<T>(T obj)
			=> db.Delete(obj);

		public void Add<T>(T obj) where T : class, new()
			=> db.InsertWithChildren(obj, false);

		public void Update<T>(T obj) where T : class, new()
			=> db.UpdateWithChildren(obj);

		public T Find<T>(object PrimaryKey) where T : class, new()
			=> db.FindWithChildren<T>(PrimaryKey, false);

		public IAtomicOperation BeginTransaction()
			=> new AtomicOperation(db);

		/// <summary>
		/// The true flag runs this in its own transaction, so it cannot be nested inside
		/// BeginTransaction.
		/// </summary>
		public void AddRange<TRecord>(IEnumerable<TRecord> Records) where TRecord : class, new()
			=> db.InsertAll(Records, true);

        public void Dispose()
        {
            db?.Dispose();
        }
    }

    public sealed class AtomicOperation : IAtomicOperation, IDisposable
    {
        private readonly SQLiteConnection _db;

        internal AtomicOperation(SQLiteConnection db)
        {
            _db = db;
            // The transaction starts on construction and lasts until Dispose, which commits unless
            // Rollback was called first.
            _db.BeginTransaction();
        }

        /// <summary>
        /// After Rollback, Dispose still calls Commit on a connection with no transaction open.
        /// </summary>
        public void Rollback() => _db.Rollback();

        public void Dispose()
        {
            _db?.Commit();
            GC.SuppressFinalize(this);
        }
    }
}
