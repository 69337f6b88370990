/*
 * Sends log messages to the Windows event log through System.Diagnostics.EventLog.WriteEntry.
 * Warning maps to a Warning entry, Error and Failure map to an Error entry, and every other
 * severity, Debug included, maps to Information. An exception is logged by its Message text alone,
 * so its stack trace and inner exceptions are not written.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalladex.AccessConnector.Base
{
    /// <summary>
    /// Writes each message to the system event log, under the parent program's name as source.
    /// </summary>
    [ComVisible(false)]
    public class EventLog : LogBase
    {
        public override void RecordMessage(Exception message, MessageType severity)
        {
            RecordMessage(message.Message, severity);
        }

        public override void RecordMessage(string message, MessageType severity)
        {
            var entryType = System.Diagnostics.EventLogEntryType.Information;
            if (severity == MessageType.Warning)
                entryType = System.Diagnostics.EventLogEntryType.Warning;
            else if (severity == MessageType.Error || severity == MessageType.Failure)
                entryType = System.Diagnostics.EventLogEntryType.Error;

            System.Diagnostics.EventLog.WriteEntry(SystemUtils.GetParentProgramName(), message, entryType);
        }
    }
}
