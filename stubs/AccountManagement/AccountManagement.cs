// Stand-in for System.DirectoryServices.AccountManagement, which Mono doesn't have. This computer
// is joined to no domain, so a Domain context finds no server; a Machine context holds the local
// accounts and groups of /etc/passwd and /etc/group. A group with gid 0 or named sudo, wheel or
// admin has the BuiltinAdministrators SID, any other group the BuiltinUsers SID. Only the members
// the program calls are here.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message)
        {
        }
    }

    public class PrincipalContext
    {
        public PrincipalContext(ContextType contextType)
        {
            if (contextType == ContextType.Domain)
                throw new PrincipalServerDownException("The server could not be contacted.");
        }
    }

    public class Principal
    {
        public SecurityIdentifier Sid { get; internal set; }
    }

    public class UserPrincipal : Principal
    {
        private string name;
        private string groupId;

        public string DisplayName { get; private set; }

        public static UserPrincipal Current
        {
            get { return FindByIdentity(new PrincipalContext(ContextType.Machine), Environment.UserName); }
        }

        // The local account in /etc/passwd (name:password:uid:gid:full name,...:home:shell), or null
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return Entries("/etc/passwd", 7).Where(account => account[0] == identityValue)
                .Select(account => new UserPrincipal { name = account[0], groupId = account[3], DisplayName = account[4].Split(',')[0] })
                .FirstOrDefault();
        }

        // The user's primary group and the groups that list the user in /etc/group (name:password:gid:members)
        public IEnumerable<Principal> GetAuthorizationGroups()
        {
            string[] administrators = { "sudo", "wheel", "admin" };
            return Entries("/etc/group", 4).Where(group => group[2] == groupId || group[3].Split(',').Contains(name))
                .Select(group => new Principal
                {
                    Sid = new SecurityIdentifier(group[2] == "0" || administrators.Contains(group[0])
                        ? WellKnownSidType.BuiltinAdministratorsSid : WellKnownSidType.BuiltinUsersSid, null)
                })
                .ToList();
        }

        private static IEnumerable<string[]> Entries(string file, int fields)
        {
            return File.ReadAllLines(file).Select(line => line.Split(':')).Where(entry => entry.Length >= fields);
        }
    }
}
