/*
 * Front for a LogBase backend chosen through LogType. Setting Event creates an EventLog, and any
 * other value creates a FileLog. The constructor picks File by default. Setting LogType always
 * replaces the backend, so any configuration made earlier through GetLogger is lost.
 */
using System.Runtime.InteropServices;

namespace Dalladex.AccessConnector.Base
{
    [ComVisible(false)]
    public class Logger
    {
        private LogBase _logger;
        private LogTypes _logType;

        public enum LogTypes
        {
            Event = 1,
            File,
        }

        public Logger()
        {
            LogType = LogTypes.File;
        }
        public LogTypes LogType
        {
            get
            {
                return _logType;
            }
            set
            {
                switch (value)
                {
                    case LogTypes.Event:

                        _logger = new EventLog();
                        break;
                    default:

                        _logger = new FileLog();
                        break;
                }

                _logType = value;
            }
        }

        /// <summary>
        /// Returns the current backend so callers can configure it. ControlManager casts it to
        /// FileLog, which holds only while LogType is File.
        /// </summary>
        public LogBase GetLogger()
        {
            return _logger;
        }

        public void RecordMessage(System.Exception message, LogBase.MessageType severity)
        {
            _logger.RecordMessage(message, severity);
        }

        /// <summary>
        /// Text messages default to Debug severity, while exceptions need an explicit severity.
        /// </summary>
        public void RecordMessage(string message, LogBase.MessageType severity = LogBase.MessageType.Debug)
        {
            _logger.RecordMessage(message, severity);
        }
    }
}
