// Stands in for the external 2FA program's form (Link2FA.Form1), which provider.Launch2FA opens: a plain form.
using System.Drawing;
using System.Windows.Forms;

namespace Link2FA
{
    public class Form1 : Form
    {
        public Form1()
        {
            Text = "Link2FA";
            ClientSize = new Size(320, 120);
            StartPosition = FormStartPosition.CenterScreen;
            var close = new Button { Text = "Close", Location = new Point(230, 85) };
            close.Click += (s, e) => Close();
            Controls.Add(new Label { Text = "Second factor", Location = new Point(12, 12), AutoSize = true });
            Controls.Add(close);
        }
    }
}
