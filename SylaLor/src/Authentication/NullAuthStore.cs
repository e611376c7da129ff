/*
 * Satisfies IInternalAuthStore without persistence: saves discard their dictionaries and loads
 * return new empty dictionaries.
 */
namespace SylaLor.Authentication;

public class NullAuthStore : IInternalAuthStore
{
    public void SaveUsers(Dictionary<Guid, AuthUser> UserData)
    {

    }

    public Dictionary<Guid, AuthUser> LoadUsers()
    {
        return [];
    }

    public void SaveRoles(Dictionary<Guid, AuthRole> RoleData)
    {

    }

    public Dictionary<Guid, AuthRole> LoadRoles()
    {
        return [];
    }
}
