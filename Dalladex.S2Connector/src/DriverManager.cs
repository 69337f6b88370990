/*
 * Wraps one S2 Driver in a process-wide singleton, whose first use reads the connector config file
 * beside the assembly and points a file logger at the temp folder. ExecuteCommand holds one lock
 * for a whole call. Inside it, the call resets per-call state, parses the caller's settings XML
 * and logs in when no session is held. It then fills the shared S2FieldMappings from the record
 * XML and hands it to the driver, and logs out and serializes CommandResult to XML in its finally
 * block. The other members share the same Settings, CommandResult and session id, and only some of
 * them take that lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using Dalladex.AccessConnector.Base;

namespace Dalladex.S2Connector
{
    public sealed class DriverManager
    {
        /// <summary>
        /// Volatile, so the unlocked null check in Instance never sees a reference whose
        /// constructor and Initialize have not finished.
        /// </summary>
        private static volatile DriverManager _instance;
        /// <summary>
        /// Guards creation of the instance only; TransferLock separately serializes the command and
        /// settings-file work.
        /// </summary>
        private static readonly object InitLock = new object();
        private static readonly object TransferLock = new object();
        private Driver _s2Driver;
        /// <summary>
        /// Reused for every call; Reset blanks it through Assign instead of replacing it, since the
        /// field is readonly.
        /// </summary>
        private readonly S2FieldMappings _s2DataToTransfer = new S2FieldMappings();
        private Logger _logger;
        /// <summary>
        /// Zero means no open session. Login fills it through a ref argument, and Logout sets it
        /// back to zero.
        /// </summary>
        private long _sessionId;

        private bool _isInitialized;

        /// <summary>
        /// Replaced by Reset on every ExecuteCommand and then filled by LoadSettingsXml;
        /// LoadSettingsFile also fills it.
        /// </summary>
        internal S2Settings Settings;
        internal CardSourceProperties CardSourceProps;

        public CommandResult CommandResult;

        private DriverManager()
        {
        }

        /// <summary>
        /// The single instance that manages the S2 driver.
        /// </summary>
        public static DriverManager Instance
        {
            get
            {
                // The first check skips the lock once the instance exists; the second, inside the
                // lock, stops two threads that both saw null from each creating one.
                if (_instance == null)
                {
                    lock (InitLock)
                    {
                        if (_instance == null)
                        {
                            var instance = new DriverManager();
                            // Initialize reads the connector config file, so a missing or
                            // malformed file makes this getter throw. The instance is published
                            // only once it is initialized.
                            instance.Initialize();
                            _instance = instance;
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Instantiate an S2 driver and pass in all the necessary objects to 
        /// allow the driver to transfer data.  
        /// </summary>
        public bool ExecuteCommand(AcsCommands command, string settingsXml, string recordValuesXml, ref string resultXml)
        {
            // Held across the finally block too, so one call's reset, loads, driver run, logout
            // and result XML never interleave with another's.
            lock (TransferLock)
            {
                try
                {
                    GetLogger.RecordMessage("ExecuteCommand: Start ", LogBase.MessageType.Debug);
                    GetLogger.RecordMessage("ExecuteCommand: Command: " + command, LogBase.MessageType.Debug);

                    // Reset comes before loading, so settings, card source properties and record
                    // values from an earlier call never carry over.
                    Reset();

                    // Set after Reset, which calls CommandResult.Reset, so the result XML built in
                    // finally names this call's command.
                    CommandResult.Command = command;

                    LoadSettingsXml(settingsXml);

                    // Each call logs in, with this call's settings, only when no session is held;
                    // the finally block logs out, so the next call logs in again.
                    if (_sessionId == 0)
                        Login();

                    LoadS2GroupFieldMappingsWithDataForTransfer(recordValuesXml);

                    // The driver's return value is not read here; returning true below means only
                    // that nothing threw.
                    _s2Driver.ExecuteCommand(_s2DataToTransfer, command);

                    return true;
                }
                catch (Exception exception)
                {
                    GetLogger.RecordMessage("ExecuteCommand Error: ", LogBase.MessageType.Error);
                    GetLogger.RecordMessage(exception, LogBase.MessageType.Error);
                    // Example: malformed settingsXml makes LoadSettingsXml log, set this same
                    // message and rethrow. This catch logs again and returns false, and finally
                    // calls Logout, which returns at once because no session was opened, and still
                    // writes the result XML.
                    CommandResult.ErrorMessage = exception.Message;

                    return false;
                }
                finally
                {
                    GetLogger.RecordMessage("ExecuteCommand: End ", LogBase.MessageType.Debug);

                    // Runs on success and failure alike, still inside the lock, so the caller
                    // always gets this call's result XML, including any ErrorMessage set above.
                    Logout();
                    resultXml = GetResultXml();
                }
            }
        }

        /// <summary>
        /// Runs the driver on caller-built mappings with no Reset, settings load or login, so it
        /// uses whatever Settings and session are current. Failures show only in
        /// CommandResult.ErrorMessage, since it returns nothing.
        /// </summary>
        internal void DebugExecuteCommand(S2FieldMappings dataToTransfer, AcsCommands command)
        {
            try
            {
                GetLogger.RecordMessage("DebugExecuteCommand: Start ", LogBase.MessageType.Debug);

                lock (TransferLock)
                {
                    CommandResult.Reset();
                    CommandResult.Command = command;

                    GetLogger.RecordMessage("DebugExecuteCommand: " + command, LogBase.MessageType.Debug);

                    _s2Driver.ExecuteCommand(dataToTransfer, command);
                }
            }
            catch (Exception exception)
            {
                GetLogger.RecordMessage("DebugExecuteCommand Error: ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(exception, LogBase.MessageType.Error);
                CommandResult.ErrorMessage = exception.Message;
            }
            finally
            {
                GetLogger.RecordMessage("DebugExecuteCommand: End ", LogBase.MessageType.Debug);
            }
        }

        /// <summary>
        /// Return the logger object instantiated in the initializer.
        /// </summary>
        public Logger GetLogger
        {
            get { return _logger; }
            set { _logger = value; }
        }

        public long GetSessionID
        {
            get { return _sessionId; }
            set { _sessionId = value; }
        }

        /// <summary>
        /// Result Xml is the mechanism by which values and error messages are returned
        /// to the caller.
        /// </summary>
        public string GetResultXml()
        {
            string resultXml;

            // Builds the result by writing CommandResult's XML string into a memory stream and
            // reading it back as a string.
            Stream stream = new MemoryStream();

            using (var writer = new XmlTextWriter(stream, Encoding.UTF8))
            {
                writer.Formatting = Formatting.Indented;
                writer.WriteRaw(CommandResult.WriteXmlNode());
                writer.Flush();

                // Rewinds after the flush; without it, the reader would start at the end and
                // return an empty string.
                stream.Position = 0;

                using (var reader = new StreamReader(stream))
                {
                    resultXml = reader.ReadToEnd();
                }
                writer.Close();
            }

            return resultXml;
        }

        public CommandResultCodes Login()
        {
            // Passes the session field by ref, so the driver stores the new session id straight
            // into it.
            return _s2Driver.Login(ref _sessionId);
        }

        public CommandResultCodes Logout()
        {
            // With no session, nothing is sent to the driver and Success is returned.
            if (_sessionId == 0)
                return CommandResultCodes.Success;

            CommandResultCodes resultCodes = _s2Driver.Logout();
            // Cleared whatever code the driver returned, so the next ExecuteCommand logs in again.
            _sessionId = 0;

            return resultCodes;
        }

        /// <summary>
        /// This and GetS2CardFormats go straight to the driver, taking neither TransferLock nor a
        /// login of their own.
        /// </summary>
        public List<string> GetS2AccessLevels()
        {
            return _s2Driver.GetS2AccessLevels();
        }

        public List<string> GetS2CardFormats()
        {
            return _s2Driver.GetS2CardFormats();
        }

        /// <summary>
        /// Writes an accessmanager root holding the raw XML from Settings. LoadSettingsFile reads
        /// /accessmanager/settings back from a file of this shape.
        /// </summary>
        public void WriteAccessManagerSettingsToLobbyTrackTmpFile(string fileName)
        {
            try
            {
                // This early exit sets ErrorMessage before taking the lock; a valid name clears
                // ErrorMessage only once inside the lock.
                if (string.IsNullOrEmpty(fileName))
                {
                    CommandResult.ErrorMessage = "Unable to open Lobby Track temp file.";
                    GetLogger.RecordMessage("WriteAccessManagerSettingsToLobbyTrackTmpFile: unable to open Lobby Track tmp file", LogBase.MessageType.Error);
                    return;
                }

                lock (TransferLock)
                {
                    CommandResult.ErrorMessage = string.Empty;

                    var settings = new XmlWriterSettings
                    {
                        Indent = true
                    };

                    using (XmlWriter writer = XmlWriter.Create(fileName, settings))
                    {
                        if (writer == null)
                            return;

                        // Passing true declares the document standalone.
                        writer.WriteStartDocument(true);
                        writer.WriteStartElement("accessmanager");
                        writer.WriteRaw(Settings.WriteXmlNode());
                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                        writer.Flush();
                        writer.Close();
                    }
                }
            }
            catch (Exception e)
            {
                GetLogger.RecordMessage("WriteMappingXMLToInterProcessFile ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(e, LogBase.MessageType.Error);
                CommandResult.ErrorMessage = e.Message;
            }
        }

        /// <summary>
        /// Instantiate the logger class and configure it from the
        /// connector configuration settings file.
        /// </summary>
        private void InitializeLogger(string settings)
        {
            // An existing logger is kept, so only its file settings are set again.
            if (_logger == null)
                _logger = new Logger();

            // The cast throws if the logger's underlying log is not a FileLog.
            var fileLog = (FileLog)_logger.GetLogger();
            fileLog.FileName = Constants.FilenameS2Log;
            fileLog.FileLocation = Path.GetTempPath();

            // Name and location are set first; an empty setting string leaves the log with just
            // those two.
            if (!string.IsNullOrEmpty(settings))
                fileLog.Configure(settings);
        }

        /// <summary>
        /// Unpack the settings xml into the Settings object
        /// </summary>
        private void LoadSettingsXml(string settingsXml)
        {
            // Parse errors are logged, copied to ErrorMessage and rethrown, so ExecuteCommand
            // reports them and does not run the command on default settings.
            try
            {
                // The absolute path /settings matches only when the root element of the caller's
                // XML is named settings.
                using (XmlReader reader = XmlReader.Create(new StringReader(settingsXml)))
                {
                    var xdoc = new XmlDocument();
                    xdoc.Load(reader);

                    XmlNode xnode = xdoc.SelectSingleNode("/settings");
                    Settings.ReadXmlNode(xnode);

                    reader.Close();
                }
            }
            catch (Exception e)
            {
                GetLogger.RecordMessage("LoadSettingsXml ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(e, LogBase.MessageType.Error);
                CommandResult.ErrorMessage = e.Message;
                throw;
            }
        }

        internal void LoadSettingsFile(string fileName)
        {
            try
            {
                var xdoc = new XmlDocument();
                // With no resolver, external references such as DTDs in the file are not fetched
                // while loading.
                xdoc.XmlResolver = null;
                xdoc.Load(fileName);

                XmlNode xnode = xdoc.SelectSingleNode("/accessmanager/cardsourceproperties");
                CardSourceProps.ReadXmlNode(xnode);

                xnode = xdoc.SelectSingleNode("/accessmanager/settings");
                Settings.ReadXmlNode(xnode);
            }
            catch (Exception e)
            {

                GetLogger.RecordMessage("LoadSettingsFile ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(e, LogBase.MessageType.Error);
                CommandResult.ErrorMessage = e.Message;
            }
        }

        /// <summary>
        /// Initialize the command result, settings and driver
        /// </summary>
        private void Initialize()
        {
            // If ReadSettingsFromConnectorConfigFile throws, this flag stays false and the getter
            // publishes nothing, so the next access to Instance runs all of this again.
            if (_isInitialized) 
                return;

            CommandResult = new CommandResult();
            Settings = new S2Settings();
            CardSourceProps = new CardSourceProperties();

            // The result, settings and driver objects exist before the config file is read, so the
            // logging and error paths inside ExecuteCommand find them ready.
            _s2Driver = new Driver();
            ReadSettingsFromConnectorConfigFile();

            _isInitialized = true;
        }

        private void Reset()
        {
            CommandResult.Reset();
            Settings = new S2Settings();
            CardSourceProps = new CardSourceProperties();
            _s2DataToTransfer.Assign(new S2FieldMappings());
        }

        /// <summary>
        /// Open and parse the S2 settings file to configure the logger and other connector settings.
        /// </summary>
        private void ReadSettingsFromConnectorConfigFile()
        {
            var xdoc = new XmlDocument();
            xdoc.XmlResolver = null;
            // The path is the assembly directory plus a backslash and the config file name.
            xdoc.Load(SystemUtils.AssemblyDirectory() + "\\" + Constants.FilenameS2Xml);

            XmlElement root = xdoc.DocumentElement;
            if (root == null)
                return;

            // The path is absolute, so the root must be the connector element; if the logger
            // element is absent, this returns null and reading InnerText throws, which makes the
            // Instance getter throw.
            XmlNode xnode = root.SelectSingleNode("/connector/settings/loggersetting");
            InitializeLogger(xnode.InnerText);
        }

        private void LoadS2GroupFieldMappingsWithDataForTransfer(string recordValuesXml)
        {
            try
            {
                // An empty record XML returns early, leaving the mapping values Reset blanked.
                if (string.IsNullOrEmpty(recordValuesXml))
                    return;

                GetLogger.RecordMessage("LoadRecordValuesXml: Start ", LogBase.MessageType.Debug);

                XmlReader reader = XmlReader.Create(new StringReader(recordValuesXml));
                var xdoc = new XmlDocument();
                xdoc.Load(reader);


                // Access level and card format are copied from the configured mappings themselves,
                // not looked up in the record.
                _s2DataToTransfer.S2AccessLevel = Settings.FieldMappings.S2AccessLevel;
                _s2DataToTransfer.S2CardFormat = Settings.FieldMappings.S2CardFormat;

                // Each remaining value is looked up in the record document through
                // Utilities.GetRecordColumnValue, using the mapping configured in this call's
                // Settings. A call must therefore load its settings before this step, as
                // ExecuteCommand does.
                _s2DataToTransfer.S2RecordId = Utilities.GetRecordColumnValue(xdoc, Settings.FieldMappings.S2RecordId);

                _s2DataToTransfer.EncodedCardNumber = Utilities.GetRecordColumnValue(xdoc, Settings.FieldMappings.EncodedCardNumber);
                _s2DataToTransfer.CardId = Utilities.GetRecordColumnValue(xdoc, Settings.FieldMappings.CardId);

                _s2DataToTransfer.FirstName = Utilities.GetRecordColumnValue(xdoc, Settings.FieldMappings.FirstName);
                _s2DataToTransfer.MiddleName = Utilities.GetRecordColumnValue(xdoc, Settings.FieldMappings.MiddleName);
                _s2DataToTransfer.LastName = Utilities.GetRecordColumnValue(xdoc, Settings.FieldMappings.LastName);

                _s2DataToTransfer.ActivationDate = Utilities.GetRecordColumnValue(xdoc, Settings.FieldMappings.ActivationDate);
                _s2DataToTransfer.ExpirationDate = Utilities.GetRecordColumnValue(xdoc, Settings.FieldMappings.ExpirationDate);
            }
            catch (Exception e)
            {
                // Rethrown, so ExecuteCommand reports the error and the driver does not run.
                GetLogger.RecordMessage("LoadRecordValuesXml ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(e, LogBase.MessageType.Error);
                throw;
            }
            finally
            {
                GetLogger.RecordMessage("LoadRecordvaluesXml : End ", LogBase.MessageType.Debug);
            }
        }
    }
}
