// Stand-in for System.DirectoryServices.AccountManagement.PrincipalContext and ContextType (.NET Framework):
// a domain's directory (the domain controller that stubs/standin.env names, for the domain's NetBIOS or
// DNS name), contacted when the context is made. ValidateCredentials is an LDAP simple bind as that user.
// Members: those that the project's sources call, and what the password changers use.
using System;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using Novell.Directory.Ldap;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain = 1,
    }

    public class PrincipalContext : IDisposable
    {
        private readonly DirectoryServer server;
        private bool disposed;

        public PrincipalContext(ContextType contextType, string name)
        {
            try
            {
                server = DirectoryServer.DomainControllerOf(name);
            }
            catch (COMException e)
            {
                throw new PrincipalServerDownException("The server could not be contacted.", e);
            }
            // as on Windows, the server is contacted (and its naming context read) when the context is made
            LdapConnection conn = null;
            try
            {
                conn = server.BindService();
                DirectoryServer.DefaultNamingContext(conn);
            }
            catch (LdapException e)
            {
                throw Translate(e);
            }
            finally
            {
                DirectoryServer.Close(conn);
            }
        }

        // true when the directory accepts that password for that account (name, DOMAIN\name, UPN or DN)
        public bool ValidateCredentials(string userName, string password)
        {
            CheckDisposed();
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
            {
                return false;
            }
            LdapConnection conn = null;
            try
            {
                conn = server.BindAs(userName, password);
                return true;
            }
            catch (LdapException e) when (e.ResultCode == LdapException.INVALID_CREDENTIALS || e.ResultCode == LdapException.UNWILLING_TO_PERFORM)
            {
                return false;
            }
            catch (LdapException e)
            {
                throw Translate(e);
            }
            finally
            {
                DirectoryServer.Close(conn);
            }
        }

        public void Dispose()
        {
            disposed = true;
        }

        internal DirectoryServer Server
        {
            get
            {
                CheckDisposed();
                return server;
            }
        }

        internal void CheckDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().ToString());
            }
        }

        // The exception that AccountManagement raises for a directory failure
        internal static Exception Translate(LdapException e)
        {
            if (DirectoryServer.IsServerDown(e))
            {
                return new PrincipalServerDownException("The server could not be contacted.", e);
            }
            if (e.ResultCode == LdapException.INSUFFICIENT_ACCESS_RIGHTS)
            {
                return new UnauthorizedAccessException("Access is denied.", e);
            }
            return new PrincipalOperationException(DirectoryServer.ToComException(e).Message, e);
        }
    }
}
