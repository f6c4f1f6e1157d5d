// Stand-in for System.DirectoryServices.AccountManagement.UserPrincipal (.NET Framework): a user account
// of the domain's directory, found by sAMAccountName, DOMAIN\name, userPrincipalName or DN.
// ChangePassword binds as the user with the old password, then replaces the user's userPassword with the
// new one in an LDAP modify made as that user (the directory stand-in keeps passwords in userPassword).
// Members: what the password changers use (FindByIdentity, ChangePassword, Dispose).
using System;
using System.DirectoryServices;
using Novell.Directory.Ldap;

namespace System.DirectoryServices.AccountManagement
{
    public class UserPrincipal : IDisposable
    {
        private readonly PrincipalContext context;
        private readonly string distinguishedName;

        private UserPrincipal(PrincipalContext context, string distinguishedName)
        {
            this.context = context;
            this.distinguishedName = distinguishedName;
        }

        // null when no user (or more than one) has that identity
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            string dn;
            try
            {
                dn = context.Server.ResolveAccountDn(identityValue, "user");
            }
            catch (LdapException e)
            {
                throw PrincipalContext.Translate(e);
            }
            return dn == null ? null : new UserPrincipal(context, dn);
        }

        // PasswordException: the old password is wrong, or the directory refuses the new one.
        public void ChangePassword(string oldPassword, string newPassword)
        {
            LdapConnection conn = null;
            try
            {
                try
                {
                    conn = context.Server.BindDn(distinguishedName, oldPassword);
                }
                catch (LdapException e) when (e.ResultCode == LdapException.INVALID_CREDENTIALS)
                {
                    throw new PasswordException("The specified network password is not correct.", unchecked((int)0x80070056), e);
                }
                try
                {
                    conn.Modify(distinguishedName, new LdapModification(LdapModification.REPLACE, new LdapAttribute("userPassword", newPassword)));
                }
                catch (LdapException e) when (e.ResultCode == LdapException.CONSTRAINT_VIOLATION || e.ResultCode == LdapException.INVALID_ATTRIBUTE_SYNTAX)
                {
                    throw new PasswordException("The password does not meet the password policy requirements. Check the minimum password length, password complexity and password history requirements.",
                        unchecked((int)0x800708C5), e);
                }
            }
            catch (LdapException e)
            {
                throw PrincipalContext.Translate(e);
            }
            finally
            {
                DirectoryServer.Close(conn);
            }
        }

        public void Dispose()
        {
        }
    }
}
