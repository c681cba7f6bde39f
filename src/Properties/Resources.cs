/*
 * Gives each locale's FTL file as bytes, copying its manifest resource through a MemoryStream anew
 * on every property read, so each caller gets a fresh array.
 */
using System.IO;

namespace LiqpayQRCodesPlugin.Properties
{
    // The localization files embedded from Resources/*.ftl.
    internal class Resources
    {
        internal static byte[] en_ftl => Read("en.ftl");

        internal static byte[] uk_ftl => Read("uk.ftl");

        internal static byte[] ru_ftl => Read("ru.ftl");

        private static byte[] Read(string name)
        {
            // For en.ftl, the resource read is LiqpayQRCodesPlugin.Resources.en.ftl.
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("LiqpayQRCodesPlugin.Resources." + name))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
