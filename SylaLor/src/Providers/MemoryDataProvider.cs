/*
 * Keeps records as live object references, one list per registered type, with nothing written
 * anywhere. Get, Add and Delete throw KeyNotFoundException for an unregistered type, and after
 * Close the calls that touch the store fail because the dictionary is gone.
 */
using ModuleShared;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SylaLor.Providers
{
	/// <summary>
	/// An in-memory only data provider. Data will not persist between restarts. Useful for environments where data integrity is not required.
	/// </summary>
	public class MemoryDataProvider : IDataStoreProvider
	{
		public Dictionary<Type, IList<object>> Backing = new Dictionary<Type, IList<object>>();

		public void Add<T>(T obj) where T : class, new()
		{
			Backing[typeof(T)].Add(obj);
		}

		public void AddRange<TRecord>(IEnumerable<TRecord> Records) where TRecord : class, new()
			=> Records.ForEach(Add);

		public IAtomicOperation BeginTransaction() => null;

		public void Close()
		{
			Backing = null;
		}

		public void Delete<T>(T obj)
		{
			// List.Remove drops the first stored item equal to obj, by reference unless the type
			// overrides Equals.
			Backing[typeof(T)].Remove(obj);
		}

		public T Find<T>(object ObjectOrPrimaryKey) where T : class, new()
		{
			Type t = typeof(T);

			// Unlike the JSON provider, a [PrimaryKey] property takes priority over Id here.
			PropertyInfo IdProp = t.GetProperties().SingleOrDefault(p =>
				 p.GetCustomAttribute<PrimaryKeyAttribute>() != null)
				?? t.GetProperty("Id");

			if (IdProp == null)
			{
				return null;
			}

			// Either a stored object or a raw key is accepted; the key's boxed type must match for
			// Equals to succeed.
			var primaryKey = ObjectOrPrimaryKey is T ? IdProp.GetValue(ObjectOrPrimaryKey) : ObjectOrPrimaryKey;

			return Get<T>().FirstOrDefault(o => IdProp.GetValue(o).Equals(primaryKey));
		}

		public IEnumerable<TRecord> Get<TRecord>(Expression<Func<TRecord, bool>> Predicate = null) where TRecord : class, new()
		{
			var records = Backing[typeof(TRecord)].Cast<TRecord>();

			if (Predicate != null)
			{
				return records.AsQueryable().Where(Predicate);
			}
			return records;
		}

		public IEnumerable<TRecord> Table<TRecord>() where TRecord : class, new()
			=> Get<TRecord>(null);

		public int DeleteRange<TRecord>(Expression<Func<TRecord, bool>> predExpr) where TRecord : class, new()
		{
			// The matches are listed first, then deleted one by one from the backing list.
			var filtered = Get<TRecord>(null).AsQueryable().Where(predExpr).ToList();
			int count = filtered.Count;
			// Get enumerates the live list, so deleting while still enumerating it would throw.
			filtered.ForEach(Delete);
			return count;
		}

		public void RegisterRecordType<TRecord>() where TRecord : class, new()
			=> Backing.Add(typeof(TRecord), new List<object>());

		public void Set<TRecord>(IEnumerable<TRecord> Records) where TRecord : class, new()
		{
			Backing[typeof(TRecord)] = Records.Cast<object>().ToList();
		}

		public void Update<T>(T obj) where T : class, new()
		{
			// If no stored record has obj's key, Find returns null, Remove(null) removes nothing
			// and obj is simply added, so Update also inserts.
			var o = Find<T>(obj);
			Delete(o);
			Add(obj);
		}
	}
}
