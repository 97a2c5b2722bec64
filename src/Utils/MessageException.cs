/*
 * An exception whose ToString shows only its type name and message and whose StackTrace is always
 * empty, so logged text carries no stack frames.
 */
using System;

namespace Lorbenia.Beldebex.DUpdater.Utils
{
    internal class MessageException : Exception
    {
        public MessageException() : base() { }
        public MessageException(string message) : base(message) { }

        public override string StackTrace
        {
            get { return string.Empty; }
        }

        public override string ToString()
        {
            return GetType().FullName + ": " + Message;
        }
    }
}
