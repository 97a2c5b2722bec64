/*
 * A logger that prefixes each message with its level and hands it to an ErrorLog, tagged with the
 * class name given at construction. The ErrorLog is set up with the log path and the enable flag.
 * Error and Warn add the exception's full text on a new line when one is given.
 */
using System;

namespace Lorbenia.Beldebex.DUpdater.Utils
{
   internal class FileLogger : ILogger
   {
      private string className;
      private ErrorLog err = new ErrorLog();

      public FileLogger(string loggingPath, bool enableLogging, string className)
      {
         this.className = className;
         err.Initialize(loggingPath, enableLogging);
      }

      public bool IsLoggingEnabled()
      {
         return err.IsLoggingEnabled;
      }

      public void Error(string message, Exception e = null)
      {
         err.Log(className, "ERROR: " + message + (e != null ? Environment.NewLine + "Exception: " + e.ToString() : ""));
      }

      public void Warn(string message, Exception e = null)
      {
         err.Log(className, "Warning: " + message + (e != null ? Environment.NewLine + "Exception: " + e.ToString() : ""));
      }

      public void Info(string message)
      {
         err.Log(className, "Info: " + message);
      }
   }
}
