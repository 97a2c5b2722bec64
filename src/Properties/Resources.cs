/*
 * Reads programs stored as manifest resources of this assembly. Each property access reads the
 * stream again and returns a new byte array.
 */
using System.IO;
using System.Reflection;

namespace Lorbenia.Beldebex.DUpdater.Properties
{
    /// <summary>
    /// The programs embedded in DUpdater.exe that DownloadUpdateDialogWPF writes beside a
    /// downloaded installer.
    /// </summary>
    internal static class Resources
    {
        internal static byte[] runpackage
        {
            get { return read("runpackage.exe"); }
        }

        internal static byte[] Lorbenia_Commons_UI
        {
            get { return read("Lorbenia.Commons.UI.dll"); }
        }

        private static byte[] read(string name)
        {
            // The resource name is this prefix plus the file name; a name that matches no resource
            // gives a null stream, and copying it throws.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Lorbenia.Beldebex.DUpdater.Resources." + name))
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
