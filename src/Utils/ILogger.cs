/*
 * Logging contract with error and warning entries taking an optional exception, plus info.
 */
using System;

namespace Lorbenia.Beldebex.DUpdater.Utils
{
    interface ILogger
    {
        void Error(string message, Exception e = null);

        void Warn(string message, Exception e = null);

        void Info(string message);

        bool IsLoggingEnabled();
    }
}
