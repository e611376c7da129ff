/*
 * Holds every record in one in-memory JObject, with one property per record type name whose value
 * is a JArray of serialized objects. Reads deserialize fresh copies, so changes to returned
 * objects reach the store only through Add, Update, Set or Delete. Keys are found by reflection:
 * the Id property, else the single [PrimaryKey] property.
 */
using ModuleShared;
using Newtonsoft.Json.Linq;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SylaLor.Providers
{
	public class JSONDataProvider : IDataStoreProvider
	{
		private readonly JObject DataStore;

		public JSONDataProvider() => DataStore = new JObject();

		public void Add<T>(T obj) where T : class, new()
		{
			string recordTypeName = typeof(T).Name;
			// Add does nothing for a type that was never registered or Set.
			if (DataStore[recordTypeName] != null)
			{
				((JArray)DataStore[recordTypeName]).Add(JObject.FromObject(obj));
			}
		}

		public void AddRange<TRecord>(IEnumerable<TRecord> Records) where TRecord : class, new()
			=> Records.ForEach(Add);

		public IAtomicOperation BeginTransaction() => null;

		public void Close() { }

		public void Delete<T>(T obj)
		{
			JToken primaryKey = JToken.FromObject(GetPrimaryKey(obj));
			string recordTypeName = typeof(T).Name;

			if (DataStore[recordTypeName] != null)
			{
				// The key is Id or, failing that, the [PrimaryKey] property, as in GetPrimaryKey.
				PropertyInfo keyProperty = typeof(T).GetProperty("Id") ?? typeof(T).GetProperties().SingleOrDefault(p =>
					 p.GetCustomAttribute<PrimaryKeyAttribute>() != null);
				if (keyProperty == null)
				{
					throw new ArgumentException("Object does not have an Id field!", nameof(obj));
				}

				// Matches are gathered first because removing items from a JArray while
				// enumerating it would break the foreach.
				List<JToken> removedItems = new List<JToken>();

				foreach (JToken item in (JArray)DataStore[recordTypeName])
				{
					// Keys are compared as JSON text, so every stored item whose key text equals
					// the object's key is removed, not just the first.
					if (item[keyProperty.Name].ToString() == primaryKey.ToString())
					{
						removedItems.Add(item);
					}
				}

				removedItems.ForEach(r => r.Remove());
			}
		}

		private static object GetPrimaryKey(object source)
		{
			Type type = source.GetType();

			PropertyInfo primaryKeyProperty = type.GetProperty("Id") ?? type.GetProperties().SingleOrDefault(p =>
				 p.GetCustomAttribute<PrimaryKeyAttribute>() != null);

			if (primaryKeyProperty == null)
			{
				throw new ArgumentException("Object does not have an Id field!", nameof(source));
			}

			return primaryKeyProperty.GetValue(source);
		}

		public T Find<T>(object PrimaryKey) where T : class, new()
		{
			Type type = typeof(T);

			string recordTypeName = type.Name;
			if (DataStore[recordTypeName] != null)
			{
				PropertyInfo primaryKeyProperty = type.GetProperty("Id") ?? type.GetProperties().SingleOrDefault(p =>
				 p.GetCustomAttribute<PrimaryKeyAttribute>() != null);

				if (primaryKeyProperty == null)
				{
					throw new ArgumentException("Object does not have an Id field!");
				}

				foreach (var item in (JArray)DataStore[recordTypeName])
				{
					var record = item.ToObject<T>();
					var primaryKey = primaryKeyProperty.GetValue(record);
					// Equals needs the same boxed type: a Guid key never matches a string holding
					// the same Guid.
					if (primaryKey.Equals(PrimaryKey))
					{
						return record;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Returns a collection of stored data matching the specified predeciate expression. If no expression is provided, all records of the desired type are returned.
		/// </summary>
		/// <typeparam name="TRecord">The type of object to return records for</typeparam>
		/// <param name="Predicate">(Optional) Criteria to be used for filtering the records, if omitted or null, all records are returned.</param>
		/// <returns>A list of the stored objects</returns>
		public IEnumerable<TRecord> Get<TRecord>(Expression<Func<TRecord, bool>> Predicate = null) where TRecord : class, new()
		{
			string typeName = typeof(TRecord).Name;
			if (DataStore[typeName] != null)
			{
				// ToObject builds new objects on each call; a predicate is compiled and run in
				// memory through AsQueryable.
				IEnumerable<TRecord> records = DataStore[typeName].ToObject<List<TRecord>>();

				if (Predicate != null)
				{
					return records.AsQueryable().Where(Predicate);
				}
				return records;
			}

			return Array.Empty<TRecord>();
		}

		public IEnumerable<TRecord> Table<TRecord>() where TRecord : class, new()
			=> Get<TRecord>(null);

		public int DeleteRange<TRecord>(Expression<Func<TRecord, bool>> predExpr) where TRecord : class, new()
		{
			// Get returns copies, but Delete matches by key, so each copy still removes its stored
			// item.
			var filtered = Get<TRecord>(null).AsQueryable().Where(predExpr).ToList();
			int count = filtered.Count;
			filtered.ForEach(Delete);
			return count;
		}

		public void RegisterRecordType<TRecord>() where TRecord : class, new()
		{
			string typeName = typeof(TRecord).Name;

			if (DataStore[typeName] == null)
			{
				// Registering is idempotent here: an existing array is left as it is.
				DataStore.Add(typeName, new JArray());
			}
		}

		public void Update<T>(T obj) where T : class, new()
		{
			// Only a record whose key already exists is replaced; an unknown key adds nothing. The
			// new version is appended, so it moves to the end of the array.
			var currentRecord = Find<T>(GetPrimaryKey(obj));

			if (currentRecord != null)
			{
				Delete(currentRecord);
				Add(obj);
			}
		}

		public void Set<TRecord>(IEnumerable<TRecord> Records) where TRecord : class, new()
		{
			string typeName = typeof(TRecord).Name;

			// The whole array is replaced, and it is created if the type was never registered.
			DataStore[typeName] = JToken.FromObject(Records);
		}
	}
}
