using System;
using System.IO;

namespace Lorbenia.Beldebex.DUpdater.Tests
{
    /// <summary>
    /// Points %LOCALAPPDATA% (XDG_DATA_HOME under Mono) at a new temporary folder before the
    /// program's classes first ask for it, and gives the program's work dir there.
    /// </summary>
    internal static class LocalAppData
    {
        public static readonly string WorkDir;

        static LocalAppData()
        {
            string root = Path.Combine(Path.GetTempPath(), "dupdater-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
            WorkDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorbenia", "DUpdater");
        }
    }
}
