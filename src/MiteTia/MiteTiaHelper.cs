using System;
using System.Diagnostics;

namespace MiteTiaCredProvider
{
    // Credential provider helpers used by the TOTP logon check.
    internal class MiteTiaHelper
    {
        private const string EventSource = "MiteTia";

        // A card token's status changed to "log off" for this user: tell the local administrators through the
        // Application event log (where LAPS and the admins' monitoring read it), and keep a line in the MiteTia log.
        public void AlertLocalAdminsByUsername(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
                return;
            string message = "MiteTia: the card token logoff action is now active for user " + userName.Trim() + " on " + Environment.MachineName + ".";
            PelveVik.TOTPHelper.WriteLog(message, "MiteTiaHelper.AlertLocalAdminsByUsername");
            try
            {
                if (!EventLog.SourceExists(EventSource))
                    EventLog.CreateEventSource(EventSource, "Application");
                EventLog.WriteEntry(EventSource, message, EventLogEntryType.Warning, 4101);
            }
            catch (Exception ex)
            {
                PelveVik.TOTPHelper.WriteLog("event log: " + ex.Message, "MiteTiaHelper.AlertLocalAdminsByUsername");
            }
        }
    }
}
