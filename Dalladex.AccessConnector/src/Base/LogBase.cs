/*
 * Abstract logging backend that accepts an exception or a text message together with a severity.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalladex.AccessConnector.Base
{
    [ComVisible(false)]
    public abstract class LogBase
    {
        public enum MessageType
        {
            /// <summary>
            /// Numbering starts at 1, so the later members are 2 to 5.
            /// </summary>
            Info = 1,
            Failure,
            Warning,
            Error,
            Debug,
        }

        public abstract void RecordMessage(Exception message, MessageType severity);
        public abstract void RecordMessage(string message, MessageType severity);
    }	
}
