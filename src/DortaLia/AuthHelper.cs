/*
 * Checks a Windows username and password by trying up to three methods in turn (an interactive
 * LogonUser, a network LogonUser, then a domain PrincipalContext check) and stopping at the first
 * that succeeds. ValidateUser first settles the domain and then hands the same username, domain
 * and password to each step. Every step sits in its own try block, so a failure is logged through
 * TOTPHelper.LogAdError and the later steps still run. Any token handle that LogonUser returns is
 * closed before the result goes back.
 */
using System;
using System.Security.Cryptography;

namespace DortaLia
{
    class AuthHelper
    {
        const int LOGON32_LOGON_INTERACTIVE = 2,
            LOGON32_PROVIDER_DEFAULT = 0,
            LOGON32_LOGON_NETWORK = 3,
            ERROR_PASSWORD_MUST_CHANGE = 1907;

        [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint = "LogonUser", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern bool LogonUser(
            string lpszUsername,
            string lpszDomain,
            string lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            ref IntPtr phToken);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        static extern bool CloseHandle(IntPtr handle);

        public static bool ValidateUser(string username, string password, string domain = ".")
        {
            IntPtr tokenHandle = IntPtr.Zero;
            string machineName = "";
            bool isValidUser = false;

            try
            {
                if (username.Contains("\\"))
                {
                    domain = username.Split('\\')[0].Trim();
                    username = username.Split('\\')[1].Trim();
                }
            }
            catch (Exception ex)
            {
                PelveVik.TOTPHelper.LogAdError(ex , "AuthHelper.ValidateUser");
            }

            try
            {
                if (domain == null)
                {
                    domain = "";
                }
                // A blank domain takes the current user's domain. If that is also blank, "." is
                // used, which LogonUser reads as the local account database.
                if (domain.Trim() == "")
                {
                    domain = Environment.UserDomainName;
                    if (domain == null)
                    {
                        domain = ".";
                    }
                    if (domain.Trim() == "")
                    {
                        domain = ".";
                    }
                }
            }
            catch (Exception ex)
            {
                PelveVik.TOTPHelper.LogAdError(ex , "AuthHelper.ValidateUser");
            }

            try
            {
                machineName = Environment.MachineName;
                // The comparison ignores case, so a user typed as MYPC\bob on machine mypc is
                // checked as a local account.
                if (machineName != null && machineName != "" && machineName.Trim().ToLower() == domain.Trim().ToLower())
                {
                    domain = ".";
                }
            }
            catch (Exception ex)
            {
                PelveVik.TOTPHelper.LogAdError(ex , "AuthHelper.ValidateUser");
            }

            try
            {
                isValidUser = LogonUser(username, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref tokenHandle);
                // GetLastWin32Error has to be read straight after the call, before other interop
                // can overwrite it. A correct password on an account that must change it fails
                // logon but is still reported as valid.
                if (!isValidUser && System.Runtime.InteropServices.Marshal.GetLastWin32Error() == ERROR_PASSWORD_MUST_CHANGE)
                {
                    isValidUser = true;
                }
            }
            catch (Exception ex)
            {
                PelveVik.TOTPHelper.LogAdError(ex , "AuthHelper.ValidateUser");
            }

            try
            {
                if (!isValidUser)
                {
                    // This step runs only when the interactive logon failed, and it retries the
                    // check as a network logon.
                    isValidUser = ValidateCredentials(username, domain, password);
                }
            }
            catch (Exception ex)
            {
                PelveVik.TOTPHelper.LogAdError(ex , "AuthHelper.ValidateUser");
            }

            try
            {
                if (!isValidUser)
                {
                    // This is the last fallback and is reached only when both LogonUser attempts
                    // failed.
                    isValidUser = ValidateADUser(username, domain, password);
                }
            }
            catch (Exception ex)
            {
                PelveVik.TOTPHelper.LogAdError(ex , "AuthHelper.ValidateUser");
            }

            try
            {
                // Only the token from the interactive attempt is closed here, because
                // ValidateCredentials closes its own.
                if (tokenHandle != IntPtr.Zero)
                {
                    CloseHandle(tokenHandle);
                }
            }
            catch (Exception ex)
            {
                PelveVik.TOTPHelper.LogAdError(ex , "AuthHelper.ValidateUser");
            }

            return isValidUser;
        }

        static bool ValidateADUser(string username, string domain, string password)
        {
            if (username == null)
            {
                username = "";
            }
            if (domain == null)
            {
                domain = "";
            }
            if (password == null)
            {
                password = "";
            }

            // The single & evaluates all three checks. If any value is empty, the method returns
            // false without contacting a domain.
            if (domain != "" & password != "" & username != "")
            {
                try
                {
                    using (var pc = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, domain))
                    {
                        // The using block disposes the context even though the method returns from
                        // inside it.
                        return pc.ValidateCredentials(username, password);
                    }
                }
                catch (Exception ex)
                {
                    PelveVik.TOTPHelper.LogAdError(ex , "AuthHelper.ValidateADUser");
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// This version has no catch, so its exceptions reach the handler in ValidateUser. The
        /// finally block still closes any token it obtained.
        /// </summary>
        static bool ValidateCredentials(string username, string domain, string password)
        {
            IntPtr tokenHandle = new IntPtr(0);
            bool returnValue = false;
            try
            {
                returnValue = LogonUser(username, domain, password, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, ref tokenHandle);
                if (!returnValue && System.Runtime.InteropServices.Marshal.GetLastWin32Error() == ERROR_PASSWORD_MUST_CHANGE)
                {
                    returnValue = true;
                }
            }
            finally
            {
                if (tokenHandle != IntPtr.Zero)
                {
                    CloseHandle(tokenHandle);
                }
            }

            return returnValue;
        }
    }
}
