/*
 * Loads and saves auth roles and users through an injected data store provider, which must accept
 * the four record types registered once in the constructor; saving replaces every stored record of
 * that type with the dictionary's values.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SylaLor.Authentication
{
	/// <summary>
	/// Default local file store using SQLite
	/// </summary>
	public class DatastoreAuthStore : IInternalAuthStore
	{
		private readonly IDataStoreProvider datastore;

		public DatastoreAuthStore(IDataStoreProvider datastore)
		{
			this.datastore = datastore;

			// A second registration of the same type on one SQLite or memory provider throws.
			datastore.RegisterRecordType<AuthRole>();
			datastore.RegisterRecordType<AuthUser>();
			datastore.RegisterRecordType<AuthToken>();
			datastore.RegisterRecordType<WebauthnCredential>();
		}

		/// <summary>
		/// ToDictionary throws ArgumentException if two stored records share an id.
		/// </summary>
		public Dictionary<Guid, AuthRole> LoadRoles()
			=> datastore.Get<AuthRole>().ToDictionary(r => r.Id, r => r);

		public Dictionary<Guid, AuthUser> LoadUsers()
			=> datastore.Get<AuthUser>().ToDictionary(r => r.ID, r => r);

		public void SaveRoles(Dictionary<Guid, AuthRole> RoleData)
			=> datastore.Set(RoleData.Values);

		public void SaveUsers(Dictionary<Guid, AuthUser> UserData)
			=> datastore.Set(UserData.Values);
	}
}
