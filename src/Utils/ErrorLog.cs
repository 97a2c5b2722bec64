using System;
using System.IO;

namespace Lorbenia.Beldebex.DUpdater.Utils
{
   /// <summary>
   /// Appends one timestamped line per message to DUpdater.log in the logging folder. The loggers
   /// of all classes share that file; nothing is written while logging is disabled.
   /// </summary>
   internal class ErrorLog
   {
      private const string LOG_FILE_NAME = "DUpdater.log";
      private static readonly object fileLock = new object();

      private string logFilePath;

      public bool IsLoggingEnabled { get; private set; }

      public void Initialize(string loggingPath, bool enableLogging)
      {
         IsLoggingEnabled = enableLogging && !string.IsNullOrWhiteSpace(loggingPath);
         logFilePath = IsLoggingEnabled ? Path.Combine(loggingPath, LOG_FILE_NAME) : null;
      }

      public void Log(string className, string message)
      {
         if (!IsLoggingEnabled)
            return;

         string line = string.Format("[{0}] {1}: {2}{3}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff"), className, message, Environment.NewLine);
         try
         {
            lock (fileLock)
               File.AppendAllText(logFilePath, line);
         }
         catch (IOException)
         {
            // A log that can't be written must not stop the update run.
         }
         catch (UnauthorizedAccessException)
         {
         }
      }
   }
}
