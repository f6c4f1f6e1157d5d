using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace DortaLia
{
    // The credential provider's note to the user: a small window on a thread of its own that does not hold up
    // the logon.
    internal sealed class showmessageform : Form
    {
        private showmessageform(string title, string message)
        {
            Text = title;
            TopMost = true;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(420, 120);
            var ok = new Button { Text = "OK", Location = new Point(330, 85) };
            ok.Click += (s, e) => Close();
            Controls.Add(new Label { Text = message, Location = new Point(12, 12), Size = new Size(396, 65) });
            Controls.Add(ok);
            AcceptButton = ok;
        }

        public static void Showme(string title, string message)
        {
            var thread = new Thread(() =>
            {
                try { Application.Run(new showmessageform(title, message)); }
                catch (Exception ex) { NorriZo.MiteTiaHelper.WriteLog("Message not shown: " + ex.Message); }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
    }
}
