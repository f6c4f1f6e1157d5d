using System.Drawing;
using System.Windows.Forms;

namespace PelveVik
{
    // Shows a QR code picture in a square window of the given size.
    internal class qrshow : Form
    {
        private readonly PictureBox picture;

        public qrshow(ref Bitmap qrcode, int size)
        {
            picture = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                Image = qrcode
            };
            Controls.Add(picture);
            ClientSize = new Size(size, size);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = "TOTP";
        }
    }
}
