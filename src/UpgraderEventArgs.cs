/*
 * Event data pairing an upgrader event type with an optional message, both set only at
 * construction; the one-argument constructor leaves the message empty.
 */
using System;

namespace Dalvato.Go.Upgrader
{
    public class UpgraderEventArgs : EventArgs
    {
        #region Constructor
        public UpgraderEventArgs(UpgraderEventType type)
        {
            EventType = type;
            Message = string.Empty;
        }

        public UpgraderEventArgs(UpgraderEventType type, string message)
        {
            EventType = type;
            Message = message;
        }

        #endregion

        #region Getter/Setter
        public UpgraderEventType EventType { get; }
        private string _message;
        public string Message
        {
            // Coalescing here means a null passed to the two-argument constructor still reads back
            // as an empty string.
            get { return _message ?? string.Empty; }
            private set { _message = value; }
        }

        #endregion
    }
}
