// Stand-in for the maker's runpackage.exe: starts the installer named by the first argument with
// the installer's own arguments, waits for it and exits with its exit code. The launcher's own
// options (/log, /productname:, /lang:, /downloadurl:) are accepted and not acted on.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RunPackage
{
    public static class Program
    {
        private static readonly string[] OwnOptions = { "/log", "/productname:", "/lang:", "/downloadurl:" };

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: runpackage \"installer\" [installer arguments] [/log \"file\"] [/productname:name] [/lang:code] [/downloadurl:url]");
                return 1;
            }

            List<string> installerArgs = new List<string>();
            foreach (string arg in args.Skip(1))
            {
                if (OwnOptions.Any(option => arg.StartsWith(option, StringComparison.OrdinalIgnoreCase)))
                    break;
                installerArgs.Add(arg.Contains(" ") ? "\"" + arg + "\"" : arg);
            }

            using (Process installer = Process.Start(new ProcessStartInfo(args[0], string.Join(" ", installerArgs)) { UseShellExecute = false }))
            {
                installer.WaitForExit();
                return installer.ExitCode;
            }
        }
    }
}
