// Stand-in for the maker's DUpdaterSch.exe: "/DELETE" has schtasks delete the task DUpdaterTask,
// "/CREATE <task xml>" has schtasks create it from that XML; it exits with schtasks' exit code.
using System;
using System.Diagnostics;
using System.IO;

namespace DUpdaterSch
{
    public static class Program
    {
        private const string TaskName = "DUpdaterTask";

        public static int Main(string[] args)
        {
            string arguments;
            if (args.Length == 1 && args[0].Equals("/DELETE", StringComparison.OrdinalIgnoreCase))
                arguments = "/Delete /TN \"" + TaskName + "\" /F";
            else if (args.Length == 2 && args[0].Equals("/CREATE", StringComparison.OrdinalIgnoreCase))
                arguments = "/Create /TN \"" + TaskName + "\" /XML \"" + args[1] + "\" /F";
            else
            {
                Console.Error.WriteLine("usage: DUpdaterSch /DELETE | /CREATE \"task.xml\"");
                return 1;
            }

            string schtasks = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe");
            using (Process process = Process.Start(new ProcessStartInfo(schtasks, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
