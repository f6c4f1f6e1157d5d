using System.Drawing;
using QRCoder;

namespace PelveVik
{
    // QR code pictures (QRCoder) for the TOTP links, with an optional logo in the middle.
    internal static class qr
    {
        public static Bitmap GeneratePicture(string text, Image logo, int pixelsPerModule)
        {
            using (var generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(text, logo == null ? QRCodeGenerator.ECCLevel.M : QRCodeGenerator.ECCLevel.H))
            using (var code = new QRCode(data))
            {
                if (logo == null)
                    return code.GetGraphic(pixelsPerModule);
                using (var icon = new Bitmap(logo))
                    return code.GetGraphic(pixelsPerModule, Color.Black, Color.White, icon, 15, 6, true);
            }
        }
    }
}
