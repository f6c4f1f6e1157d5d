using System;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;

namespace WelsaTia
{
    internal static class NetUserPassword
    {
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern uint NetUserChangePassword(string domainname, string username, string oldpassword, string newpassword);
    }

    // Changes a password as the user: a logon with the old password, then NetUserChangePassword.
    internal static class Impersonator
    {
        public static bool ChangePasswordAsUser(string domain, string user, string oldPassword, string newPassword, ref uint win32Result, bool localAccount)
        {
            string logonDomain = localAccount || domain == "" ? "." : domain;
            try
            {
                win32Result = ImpersonationHelper.RunAsUser(user, logonDomain, oldPassword,
                    () => NetUserPassword.NetUserChangePassword(localAccount ? null : domain, user, oldPassword, newPassword));
            }
            catch (Exception ex)
            {
                win32Result = (uint)Marshal.GetHRForException(ex);
            }
            return win32Result == 0;
        }
    }

    // Changes a local account's password on a machine ("" for this one).
    internal static class PasswordChanger
    {
        public static bool ChangeUserPassword(string machine, string user, string oldPassword, string newPassword, ref uint win32Result, bool localAccount)
        {
            try
            {
                win32Result = NetUserPassword.NetUserChangePassword(machine == "" ? null : machine, user, oldPassword, newPassword);
            }
            catch (Exception ex)
            {
                win32Result = (uint)Marshal.GetHRForException(ex);
            }
            return win32Result == 0;
        }
    }

    // Changes a domain account's password through the directory; 9999 when the domain cannot be reached (use the fallback).
    internal static class DomainPasswordChanger
    {
        private const uint ERROR_INVALID_PASSWORD = 86;

        public static bool ChangeDomainPassword(string domain, string user, string oldPassword, string newPassword, ref uint win32Result, ref string additionalInformation)
        {
            try
            {
                using (var context = new PrincipalContext(ContextType.Domain, domain))
                using (var principal = UserPrincipal.FindByIdentity(context, user))
                {
                    if (principal == null)
                    {
                        win32Result = 9999;
                        additionalInformation = "User not found: " + user;
                        return false;
                    }
                    principal.ChangePassword(oldPassword, newPassword);
                    win32Result = 0;
                    return true;
                }
            }
            catch (PasswordException ex)
            {
                win32Result = ERROR_INVALID_PASSWORD;
                additionalInformation = ex.Message;
            }
            catch (Exception ex)
            {
                win32Result = 9999;
                additionalInformation = ex.Message;
            }
            return false;
        }
    }
}
