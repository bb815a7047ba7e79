// Stand-in for System.DirectoryServices off Windows, where Mono's DirectoryEntry.NativeObject and
// Domain.GetComputerDomain throw NotImplementedException. The directory is a sign-in service: here
// NativeObject binds for real to the LDAP server in the path (slapd with stubs/ldap) through Mono's
// Novell.Directory.Ldap, and this computer is joined to no domain. Only the members the program
// calls are here.
using System.Linq;
using System.Runtime.InteropServices;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public class DirectoryEntry
    {
        private readonly string path;
        private readonly string username;
        private readonly string password;

        public DirectoryEntry(string path, string username, string password)
        {
            this.path = path;
            this.username = username;
            this.password = password;
        }

        // Binds to the server of the path (LDAP://host[:port]) as the user and gives the user's DN.
        // A user name that is not a DN is looked up as (uid=NAME) under the server's naming contexts.
        public object NativeObject
        {
            get
            {
                Uri server = new Uri(path.Trim());
                LdapConnection connection = new LdapConnection();
                connection.Connect(server.Host, server.Port);
                try
                {
                    string dn = username.Contains("=") ? username : FindUser(connection);
                    // Novell binds anonymously when the password is empty; the directory refuses that
                    if (dn == null || password == "")
                        throw new DirectoryServicesCOMException("The user name or password is incorrect.");
                    connection.Bind(dn, password);
                    return dn;
                }
                catch (LdapException e)
                {
                    throw new DirectoryServicesCOMException(e.Message);
                }
                finally
                {
                    connection.Disconnect();
                }
            }
        }

        private string FindUser(LdapConnection connection)
        {
            string filter = "(uid=" + string.Concat(username.Select(c => "\\*()\0".IndexOf(c) >= 0 ? "\\" + ((int)c).ToString("x2") : c.ToString())) + ")";
            foreach (string context in connection.Read("", new[] { "namingContexts" }).getAttribute("namingContexts").StringValueArray)
            {
                LdapSearchResults results = connection.Search(context, LdapConnection.SCOPE_SUB, filter, new[] { "1.1" }, false);
                if (results.hasMore())
                    return results.next().DN;
            }
            return null;
        }
    }

    public class DirectoryServicesCOMException : COMException
    {
        public DirectoryServicesCOMException(string message) : base(message)
        {
        }
    }
}

namespace System.DirectoryServices.ActiveDirectory
{
    public class Domain
    {
        private Domain()
        {
        }

        public string Name { get; private set; }

        public static Domain GetComputerDomain()
        {
            throw new ActiveDirectoryObjectNotFoundException("This computer is not joined to a domain.");
        }
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message) : base(message)
        {
        }
    }
}
