using System.Drawing;
using System.Resources;

namespace PelveVik.My.Resources
{
    // The PelveVik project's resources (VB My.Resources): the logo drawn into the TOTP QR codes.
    internal static class Resources
    {
        private static ResourceManager resourceMan;

        private static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("PelveVik.My.Resources.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static Bitmap mitetia => (Bitmap)ResourceManager.GetObject("mitetia");
    }
}
