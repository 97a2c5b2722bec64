using System;
using System.IO;
using Microsoft.Win32;

namespace Lorbenia.Beldebex.DUpdater.Utils
{
   /// <summary>
   /// A factory from which you can obtain ILogger instances.
   /// </summary>
   
   internal class LoggerFactory
   {
      private static readonly bool ENABLE_LOGGING = true;
      private static readonly string LOGGING_PATH = @"D:\temp\dupdater\log";

      /// <summary>
      /// Get a <code>ILogger</code> with the given class name as the logger name
      /// </summary>
      /// <param name="className"></param>
      /// <returns></returns>
      public static ILogger GetLogger(string className)
      {
         // The directory's existence decides whether logging is on, so logging starts only once
         // the Log folder has been created.
         string path = GetLogPath();
         return new FileLogger(path, Directory.Exists(path), className);
      }

      private static string GetLogPath()
      {
         string path = null;
         // The registry value is read first. If it is missing or blank, the known-folder API is
         // used instead.
         RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders");
         if (key != null)
         {
            path = key.GetValue("Local AppData", "").ToString();
            key.Close();
         }

         if (string.IsNullOrWhiteSpace(path))
         {
            path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
         }

         if (string.IsNullOrWhiteSpace(path))
            throw new Exception("Unable to retrieve LocalApplicationData path.");

         // Example: C:\Users\x\AppData\Local gives C:\Users\x\AppData\Local\Lorbenia\DUpdater\Log.
         return Path.Combine(path, "Lorbenia", "DUpdater", "Log");
      }
   }
}
