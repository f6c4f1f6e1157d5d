using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using Xunit;

namespace WelsaTia.Tests
{
    // A private data folder (and remote folder) per test, set in the registry of this run (MONO_REGISTRY_PATH).
    internal sealed class TestFolders : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "mitetia-" + Guid.NewGuid().ToString("N"));
        public string Local => Root + "/local\\";
        public string Remote => Root + "/remote\\";

        public TestFolders(bool withRemote = false)
        {
            Directory.CreateDirectory(Root + "/local");
            Directory.CreateDirectory(Root + "/remote");
            PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\DataFolder", true, false, Local);
            PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\RemoteDataFolder", true, false, withRemote ? Remote : "");
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }
    }

    internal static class Cli
    {
        // Calls one of Module1's private command methods, as Main does behind the licence check.
        public static object Call(string method, params object[] args)
        {
            return typeof(Module1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        public static string Output(Action action)
        {
            var previous = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try { action(); } finally { Console.SetOut(previous); }
            return writer.ToString();
        }
    }

    internal static class Forms
    {
        // Runs the action and lets the form's background work come back until done; returns the message boxes shown
        // on the way as "caption: text", each closed (Mono's box keeps its text in msgbox_text).
        public static List<string> Messages(Action action, Func<bool> done = null)
        {
            var shown = new List<string>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        shown.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        box.Close();
                    }
                };
                timer.Start();
                action();
                for (DateTime until = DateTime.UtcNow.AddSeconds(30); done != null && !done() && DateTime.UtcNow < until; Thread.Sleep(20))
                    Application.DoEvents();
            }
            return shown;
        }

        // Clicks a button and returns the texts of the message boxes it showed, each closed.
        public static List<string> Click(Button button) =>
            Messages(button.PerformClick).Select(m => m.Substring(m.IndexOf(": ") + 2)).ToList();
    }

    internal static class Domain
    {
        // Both TokenSerialManager copies keep the domain's and the controller's answers for minutes; a test asks again.
        public static void ForgetController()
        {
            foreach (Type manager in new[] { typeof(PelveVik.TokenSerialManager), typeof(DortaLia.TokenSerialManager) })
            {
                manager.GetField("dcCheckedUtc", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
                manager.GetField("dcCheckTask", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
            cacher.set_Second_Cacher("IsDomainMember", 60, "");
        }

        // Takes the TOTP data a test stored (the worker_ values) off a user's altSecurityIdentities again.
        public static void RemoveWorkerValues(string user)
        {
            var entry = DortaLia.TokenSerialManager.ReadUserEntry(user);
            var values = entry.Properties["altSecurityIdentities"];
            foreach (object value in values.Cast<object>().Where(v => v.ToString().StartsWith("worker_", StringComparison.OrdinalIgnoreCase)).ToList())
                values.Remove(value);
            entry.CommitChanges();
        }
    }

    [CollectionDefinition("registry", DisableParallelization = true)]
    public class RegistryCollection { }
}
