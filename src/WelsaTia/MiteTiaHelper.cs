/*
 * Appends timestamped diagnostic lines to a log file, but only while IsDebugging is true. The log
 * path is resolved once and kept in the AppDomain slot "MiteTia.aLog.path", so every writer in the
 * domain appends to the same file, UserDataProperties included. WriteLog builds the record, then
 * takes the signal lock to resolve the path, echo the record to the console and append it as
 * UTF-8. Every failure is swallowed, so logging never throws into the caller.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Windows.Forms;
using System.Threading;
using Strings     = Microsoft.VisualBasic.Strings;
using Operators   = Microsoft.VisualBasic.CompilerServices.Operators;
using Conversions = Microsoft.VisualBasic.CompilerServices.Conversions;

namespace NorriZo
{
    [Serializable]
    [Microsoft.VisualBasic.CompilerServices.StandardModule]
    internal sealed partial class MiteTiaHelper
    {
        /// <summary>
        /// An empty logFilePath means no path has been resolved yet; GetFilePath fills it on first
        /// use and returns the cached value after that.
        /// </summary>
        private static string isdebug="", logFilePath="";
        /// <summary>
        /// WriteLog holds this lock while it resolves the path and appends, so records from
        /// different threads are written whole and one after another.
        /// </summary>
        public  static object signal= new object();

        // PID/SessionId captured once at type initialisation
        private static readonly int cbLogPid= CbSafeProcessValue(false);
        /// <summary>
        /// Static readonly initialisers run once per type. A failed lookup leaves -1, which then
        /// shows up in every record as P-1 or S-1.
        /// </summary>
        private static readonly int cbLogSid= CbSafeProcessValue(true);

        public static string GetFilePath()
        {
            string result;
            try
            {
                if (logFilePath== null) logFilePath= "";
                if (Operators.CompareString(logFilePath, "", false)== 0)
                {
                    // If another writer in this AppDomain already stored a path, reusing it keeps
                    // all output in one file.
                    string sharedPath= AppDomain.CurrentDomain.GetData("MiteTia.aLog.path") as string;
                    if (!string.IsNullOrEmpty(sharedPath))
                    {
                        logFilePath= sharedPath;
                    }
                    else
                    {
                        string logFolder= string.Format("{0}\\Logs\\MiteTiaProvider", Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                        try { if (!Directory.Exists(logFolder)) Directory.CreateDirectory(logFolder); } catch { }
                        // The tick count makes the file name differ for each AppDomain that
                        // resolves its own path. Storing the name in the slot makes later calls
                        // and other writers reuse it.
                        logFilePath= string.Format("{0}\\aLog-{1}.txt", logFolder, DateTime.Now.Ticks);
                        AppDomain.CurrentDomain.SetData("MiteTia.aLog.path", logFilePath);
                    }
                }
                result= logFilePath;
            }
            catch { result= string.Empty; }
            return result;
        }

        // safe PID/SessionId lookup
        private static int CbSafeProcessValue(bool sessionId)
        {
            try
            {
                using (Process process= Process.GetCurrentProcess())
                    return sessionId ? process.SessionId : process.Id;
            }
            catch { return -1; }
        }

        // WriteLog with optional caller
        public static void WriteLog(string line=null, string caller=null)
        {
            try
            {
                if (IsDebugging)
                {
                    // Aufrufer bestimmen, falls nicht explizit übergeben
                    if (string.IsNullOrWhiteSpace(caller))
                    {
                        // Frame 1 is the method that called WriteLog, so the tag names the real
                        // caller. A null DeclaringType leaves only "." in front of the method
                        // name.
                        var method= new System.Diagnostics.StackTrace().GetFrame(1).GetMethod();
                        caller= string.Format("{0}.{1}", method.DeclaringType?.Name, method.Name);
                    }

                    // The "u" format writes UTC in sortable form ending in Z. A record looks like
                    // "<time> INFO P1234 S1 T7 [Form1.Load] text".
                    string record= string.Format("{0:u} INFO P{1} S{2} T{3} [{4}]",
                        DateTimeOffset.UtcNow, cbLogPid, cbLogSid, Thread.CurrentThread.ManagedThreadId, caller);
                    if (!string.IsNullOrWhiteSpace(line)) record+= " "+ line;

                    lock (signal)
                    {
                        string path= GetFilePath();
                        Console.WriteLine(record);
                        try
                        {
                            // FileShare.ReadWrite|Delete lets other handles keep the file open
                            // while this one appends, such as the writer in UserDataProperties
                            // under its own lock.
                            using (FileStream fs= new FileStream(path, FileMode.Append, FileSystemRights.AppendData, FileShare.ReadWrite|FileShare.Delete, 4096, FileOptions.None))
                            {
                                // UTF8Encoding(false) emits no byte-order mark, so each append
                                // adds only the text bytes.
                                byte[] buf= new System.Text.UTF8Encoding(false).GetBytes(record+ Environment.NewLine);
                                fs.Write(buf,0,buf.Length);
                            }
                        }
                        catch { /* Logging crasht nie die App */ }
                    }
                }
            }
            catch { }
        }
    }
}
