/*
 * Lazily creates one shared DriverManager, which reads a logger setting from an XML file next to
 * the assembly and then sends access-control commands through a single Driver. ExecuteCommand
 * resets the shared state, parses this call's settings XML and record XML into one reused
 * LenelFieldMappings, passes that to the Driver and returns CommandResult serialised as XML. The
 * view uses the same Settings, CommandResult and Driver for the settings-file load and save, the
 * login and list calls, and debug commands. ExecuteCommand, DebugExecuteCommand and the
 * settings-file write share one lock, so they never interleave; Login, the list calls,
 * LoadSettingsFile and GetResultXml take no lock.
 */
namespace Dalladex.LenelConnector
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml;
    using Dalladex.AccessConnector.Base;

    /// <summary>
    /// Process-wide state of the Lenel connector: the settings, the result of the last command, the
    /// logger and the one Driver, shared by the connector and the view.
    /// </summary>
    public sealed class DriverManager
    {
        /// <summary>
        /// Volatile because Instance tests it outside the lock before the double-checked test
        /// inside it.
        /// </summary>
        private static volatile DriverManager _instance;

        private static readonly object InitLock = new object();

        /// <summary>
        /// Serialises the commands and the settings write, which all read or replace Settings,
        /// CommandResult and the transfer mappings.
        /// </summary>
        private static readonly object TransferLock = new object();

        private Driver _lenelDriver;

        /// <summary>
        /// One object for the whole process: Reset empties it in place and each ExecuteCommand
        /// refills it before handing it to the Driver.
        /// </summary>
        private readonly LenelFieldMappings _lenelDataToTransfer = new LenelFieldMappings();

        private Logger _logger;

        private bool _isInitialized;

        internal LenelSettings Settings;

        internal CardSourceProperties CardSourceProps;

        /// <summary>
        /// Holds the outcome of the latest command or file operation; every catch here except the
        /// record loader's writes the exception message to ErrorMessage, and GetResultXml
        /// serialises it.
        /// </summary>
        public CommandResult CommandResult;

        private DriverManager()
        {
        }

        public static DriverManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (InitLock)
                    {
                        if (_instance == null)
                        {
                            // Published only once initialized, so no caller sees it half made.
                            var instance = new DriverManager();
                            // If Initialize throws, _instance stays null, so the next access
                            // builds a new manager and tries the config file again.
                            instance.Initialize();
                            _instance = instance;
                        }
                    }
                }
                return _instance;
            }
        }

        public Logger GetLogger
        {
            get { return _logger; }
            set { _logger = value; }
        }

        /// <summary>
        /// Runs one command with this call's settings and record values; a bad settings or record
        /// document fails it. The result XML is always written back, also when the command fails.
        /// </summary>
        public bool ExecuteCommand(AcsCommands command, string settingsXml, string recordValuesXml, ref string resultXml)
        {
            var result = false;

            lock (TransferLock)
            {
                try
                {
                    GetLogger.RecordMessage("ExecuteCommand: Start", LogBase.MessageType.Debug);
                    GetLogger.RecordMessage("ExecuteCommand: Command: " + command, LogBase.MessageType.Debug);
                    // Reset replaces Settings and CardSourceProps with new objects, so values from
                    // the previous call, or from a settings file the view loaded, are dropped
                    // before this call's settings are parsed.
                    Reset();
                    CommandResult.Command = command;
                    // Must run before the record load, which takes its column names from
                    // Settings.FieldMappings.
                    LoadSettingsXml(settingsXml);
                    // An empty record XML skips the load, so the Driver still runs, with the blank
                    // mappings left by Reset, including no badge type or access level.
                    LoadLenelGroupFieldMappingsWithDataForTransfer(recordValuesXml);

                    _lenelDriver.ExecuteCommand(_lenelDataToTransfer, command);

                    result = true;
                }
                catch (Exception e)
                {
                    GetLogger.RecordMessage("ExecuteCommand Error: ", LogBase.MessageType.Error);
                    GetLogger.RecordMessage(e, LogBase.MessageType.Error);
                    // The exception ends here, so the caller gets false and the message inside the
                    // result XML instead of an exception.
                    CommandResult.ErrorMessage = e.Message;
                    result = false;
                }
                finally
                {
                    GetLogger.RecordMessage("ExecuteCommand: End ", LogBase.MessageType.Debug);
                }

                // Runs after the try on both paths; if GetResultXml itself throws, that exception
                // reaches the caller and resultXml keeps its old value.
                resultXml = GetResultXml();
            }
            return result;
        }

        /// <summary>
        /// Runs a command from the view's debug tab on the values it was given, with the badge type
        /// and access level of the settings already loaded.
        /// </summary>
        internal void DebugExecuteCommand(LenelFieldMappings dataToTransfer, AcsCommands command)
        {
            try
            {
                GetLogger.RecordMessage("DebugExecuteCommand: Start ", LogBase.MessageType.Debug);
                lock (TransferLock)
                {
                    // Unlike ExecuteCommand it clears only the result, so the Settings the view
                    // has just copied from the screen stay in place.
                    CommandResult.Reset();
                    CommandResult.Command = command;
                    GetLogger.RecordMessage("DebugExecuteCommand: " + command, LogBase.MessageType.Debug);
                    dataToTransfer.LenelCardType = Settings.FieldMappings.LenelCardType;
                    dataToTransfer.LenelAccessLevel = Settings.FieldMappings.LenelAccessLevel;
                    _lenelDriver.ExecuteCommand(dataToTransfer, command);
                }
            }
            catch (Exception e)
            {
                GetLogger.RecordMessage("DebugExecuteCommand Error: ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(e, LogBase.MessageType.Error);
                // The error is only recorded; the view reads it back through GetResultXml.
                CommandResult.ErrorMessage = e.Message;
            }
            finally
            {
                GetLogger.RecordMessage("DebugExecuteCommand: End ", LogBase.MessageType.Debug);
            }
        }

        public string GetResultXml()
        {
            string xml;

            // The result node is written through a UTF-8 writer into memory and then read back as
            // a string.
            Stream stream = new MemoryStream();
            using (var writer = new XmlTextWriter(stream, Encoding.UTF8))
            {
                // Indented formatting does not reformat text passed to WriteRaw, so the XML comes
                // back as WriteXmlNode produced it.
                writer.Formatting = Formatting.Indented;
                writer.WriteRaw(CommandResult.WriteXmlNode());
                writer.Flush();
                // Rewinds after Flush so ReadToEnd returns everything written rather than an empty
                // string.
                stream.Position = 0;
                using (var streamReader = new StreamReader(stream))
                {
                    xml = streamReader.ReadToEnd();
                }
                writer.Close();
            }
            return xml;
        }

        public CommandResultCodes Login()
        {
            return _lenelDriver.Login();
        }

        public List<string> GetLenelCardTypes()
        {
            return _lenelDriver.GetLenelCardTypes();
        }

        public List<string> GetLenelAccessLevels()
        {
            return _lenelDriver.GetLenelAccessLevels();
        }

        public void WriteAccessManagerSettingsToLobbyTrackTmpFile(string fileName)
        {
            try
            {
                // An empty name stops here with an error and no file; the view passes an empty
                // name when its command line has no settings file argument.
                if (string.IsNullOrEmpty(fileName))
                {
                    CommandResult.ErrorMessage = "Unable to open Lobby Track temp file.";
                    GetLogger.RecordMessage("WriteAccessManagerSettingsToLobbyTrackTmpFile: unable to open Lobby Track tmp file", LogBase.MessageType.Error);
                    return;
                }

                lock (TransferLock)
                {
                    // Clears a message from an earlier failure, so an empty ErrorMessage after
                    // this call means the file was written.
                    CommandResult.ErrorMessage = string.Empty;

                    // XmlWriter.Create overwrites an existing file; only the Settings node is
                    // written, raw, inside the accessmanager root.
                    using (var writer = XmlWriter.Create(fileName, new XmlWriterSettings { Indent = true }))
                    {
                        writer.WriteStartDocument(true);
                        writer.WriteStartElement("accessmanager");
                        writer.WriteRaw(Settings.WriteXmlNode());
                        writer.WriteEndElement();
                        writer.WriteEndDocument();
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

        internal void LoadSettingsFile(string fileName)
        {
            try
            {
                // With a null resolver, no external resources referenced by the file are fetched
                // while loading.
                var xDoc = new XmlDocument { XmlResolver = null };
                xDoc.Load(fileName);

                // Both sections come from one file; a missing section hands null to ReadXmlNode.
                CardSourceProps.ReadXmlNode(xDoc.SelectSingleNode("/accessmanager/cardsourceproperties"));
                Settings.ReadXmlNode(xDoc.SelectSingleNode("/accessmanager/settings"));
            }
            catch (Exception e)
            {
                // The failure is logged and recorded but not rethrown, so the view opens with the
                // values read so far or the defaults.
                GetLogger.RecordMessage("LoadSettingsFile ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(e, LogBase.MessageType.Error);
                CommandResult.ErrorMessage = e.Message;
            }
        }

        private void Initialize()
        {
            if (!_isInitialized)
            {
                CommandResult = new CommandResult();
                Settings = new LenelSettings();
                CardSourceProps = new CardSourceProperties();
                _lenelDriver = new Driver();
                // Runs after the shared objects exist; the logger it sets up is used by every
                // other method here.
                ReadSettingsFromConnectorConfigFile();
            }

            _isInitialized = true;
        }

        private void Reset()
        {
            CommandResult.Reset();
            Settings = new LenelSettings();
            CardSourceProps = new CardSourceProperties();
            // The field is readonly, so it is emptied through Assign with a new, empty set of
            // mappings instead of being replaced.
            _lenelDataToTransfer.Assign(new LenelFieldMappings());
        }

        /// <summary>
        /// The config file must sit next to the assembly; without it, or without a loggersetting,
        /// the first Instance access throws.
        /// </summary>
        private void ReadSettingsFromConnectorConfigFile()
        {
            var xDoc = new XmlDocument { XmlResolver = null };
            // The path joins the assembly folder and the file name with a backslash.
            xDoc.Load(SystemUtils.AssemblyDirectory() + @"\" + Constants.FilenameLenelXml);

            var rootElement = xDoc.DocumentElement;
            if (rootElement == null)
                return;
            XmlNode node = rootElement.SelectSingleNode("/connector/settings/loggersetting");
            InitializeLogger(node.InnerText);
        }

        private void InitializeLogger(string settings)
        {
            if (_logger == null)
                _logger = new Logger();

            // Direct cast: if the underlying log is not a FileLog, this throws
            // InvalidCastException and the first Instance access fails.
            var fileLog = (FileLog)_logger.GetLogger();
            fileLog.FileName = Constants.FilenameLenelLog;
            // The log goes to the temp folder under a fixed name; an empty settings string skips
            // Configure and keeps the FileLog defaults.
            fileLog.FileLocation = Path.GetTempPath();

            if (!string.IsNullOrEmpty(settings))
                fileLog.Configure(settings);
        }

        private void LoadSettingsXml(string settingsXml)
        {
            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(settingsXml)))
                {
                    var xDoc = new XmlDocument();
                    xDoc.Load(reader);
                    // Only a root settings element is read; a document with another root passes
                    // null to ReadXmlNode.
                    Settings.ReadXmlNode(xDoc.SelectSingleNode("/settings"));
                }
            }
            catch (Exception e)
            {
                GetLogger.RecordMessage("LoadSettingsXml ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(e, LogBase.MessageType.Error);
                CommandResult.ErrorMessage = e.Message;
                // Rethrows so ExecuteCommand's catch stops the command before the Driver runs.
                throw;
            }
        }

        /// <summary>
        /// Badge type and access level come from the settings; every other value is read from the
        /// record through the column name the settings map it to.
        /// </summary>
        private void LoadLenelGroupFieldMappingsWithDataForTransfer(string recordValuesXml)
        {
            try
            {
                if (string.IsNullOrEmpty(recordValuesXml))
                    return;

                GetLogger.RecordMessage("LoadRecordValuesXml: Start ", LogBase.MessageType.Debug);
                var xDoc = new XmlDocument();
                xDoc.Load(XmlReader.Create(new StringReader(recordValuesXml)));

                LenelFieldMappings mappings = Settings.FieldMappings;
                _lenelDataToTransfer.LenelCardType = mappings.LenelCardType;
                _lenelDataToTransfer.LenelAccessLevel = mappings.LenelAccessLevel;
                // Each value is looked up by the record column name held in the mappings; for
                // example, if FirstName maps to a column named GivenName, the record's GivenName
                // value becomes the FirstName sent to the Driver.
                _lenelDataToTransfer.LenelRecordId = xDoc.GetRecordColumnValue(mappings.LenelRecordId);
                _lenelDataToTransfer.CardNumber = xDoc.GetRecordColumnValue(mappings.CardNumber);
                _lenelDataToTransfer.FirstName = xDoc.GetRecordColumnValue(mappings.FirstName);
                _lenelDataToTransfer.MiddleName = xDoc.GetRecordColumnValue(mappings.MiddleName);
                _lenelDataToTransfer.LastName = xDoc.GetRecordColumnValue(mappings.LastName);
                _lenelDataToTransfer.SocialSecurityNumber = xDoc.GetRecordColumnValue(mappings.SocialSecurityNumber);
                _lenelDataToTransfer.EnableDate = xDoc.GetRecordColumnValue(mappings.EnableDate);
                _lenelDataToTransfer.ExpirationDate = xDoc.GetRecordColumnValue(mappings.ExpirationDate);
                _lenelDataToTransfer.Pin = xDoc.GetRecordColumnValue(mappings.Pin);
            }
            catch (Exception e)
            {
                GetLogger.RecordMessage("LoadRecordValuesXml ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(e, LogBase.MessageType.Error);
                // Unlike LoadSettingsXml it leaves ErrorMessage unset; ExecuteCommand's catch sets
                // it from this same rethrown exception.
                throw;
            }
            finally
            {
                GetLogger.RecordMessage("LoadRecordValuesXml : End ", LogBase.MessageType.Debug);
            }
        }
    }
}
