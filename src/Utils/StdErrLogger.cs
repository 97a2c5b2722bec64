/*
 * A logger that writes timestamped lines to standard error and always reports logging as enabled.
 */
using System;

namespace Lorbenia.Beldebex.DUpdater.Utils
{
   public class StdErrLogger : ILogger
   {
      private string className;

      public StdErrLogger(string className)
      {
         this.className = className;
      }

      public bool IsLoggingEnabled()
      {
         return true;
      }

      public void Error(string message, Exception e = null)
      {
         // Only Error lines include the class name. Warn and Info lines give just the timestamp to
         // the millisecond, the level word and the message. Any exception text is appended on the
         // same line.
         Console.Error.WriteLine(String.Format("[{0}] ERROR: {1}: {2}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff"), className, message + (e != null ? " Exception: " + e.ToString() : "")));
      }

      public void Warn(string message, Exception e = null)
      {
         Console.Error.WriteLine(String.Format("[{0}] Warning: {1}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff"), message + (e != null ? " Exception: " + e.ToString() : "")));
      }

      public void Info(string message)
      {
         Console.Error.WriteLine(string.Format("[{0}] Information: {1}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff"), message));
      }
   }
}
