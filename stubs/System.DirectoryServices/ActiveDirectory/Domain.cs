// Stand-in for System.DirectoryServices.ActiveDirectory.Domain and ActiveDirectoryObjectNotFoundException
// (.NET Framework): the domain that the machine is joined to (MITETIA_DOMAIN in stubs/standin.env; unset:
// not joined), found through its domain controller, whose root DSE names the domain (defaultNamingContext).
// Members: those that the project's sources call.
using System;
using Novell.Directory.Ldap;

namespace System.DirectoryServices.ActiveDirectory
{
    public class Domain
    {
        private readonly string name;

        private Domain(string name)
        {
            this.name = name;
        }

        // the domain's DNS name, e.g. corp.example.test
        public string Name
        {
            get { return name; }
        }

        public static Domain GetComputerDomain()
        {
            string netbios = DirectoryServer.Setting("MITETIA_DOMAIN");
            if (netbios.Length == 0)
            {
                throw new ActiveDirectoryObjectNotFoundException(
                    "The local computer is not joined to a domain or the domain cannot be contacted.", typeof(Domain), null);
            }
            string dns = DirectoryServer.Setting("MITETIA_DNS_DOMAIN");
            string domainName = dns.Length > 0 ? dns : netbios;
            string namingContext;
            LdapConnection conn = null;
            try
            {
                conn = DirectoryServer.DomainController().BindService();
                namingContext = DirectoryServer.DefaultNamingContext(conn);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // no controller named for the domain
                throw new ActiveDirectoryObjectNotFoundException(
                    "The specified domain either does not exist or could not be contacted.", typeof(Domain), domainName);
            }
            catch (LdapException e)
            {
                if (DirectoryServer.IsServerDown(e) || e.ResultCode == LdapException.NO_SUCH_OBJECT)
                {
                    throw new ActiveDirectoryObjectNotFoundException(
                        "The specified domain either does not exist or could not be contacted.", typeof(Domain), domainName);
                }
                throw DirectoryServer.ToComException(e);
            }
            finally
            {
                DirectoryServer.Close(conn);
            }
            return new Domain(DirectoryServer.DnsNameFromDn(namingContext));
        }
    }

    [Serializable]
    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message, Type type, string name)
            : base(message)
        {
        }
    }
}
