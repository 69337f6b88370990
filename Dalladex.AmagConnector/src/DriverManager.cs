/*
 * Process-wide entry point that runs access-control commands through a single Driver. A caller
 * passes settings XML and record XML. ExecuteCommand resets the shared state, loads the settings,
 * maps record columns onto a transfer object, hands that object to the driver and returns the
 * CommandResult as XML. Settings, the transfer object and CommandResult are shared by every call,
 * so the command methods and the settings-file writer hold TransferLock while they use them. The
 * instance is created lazily, and creating it reads the connector config file to set up file
 * logging.
 */
namespace Dalladex.AmagConnector
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml;
    using Dalladex.AccessConnector.Base;

    public sealed class DriverManager
    {
        /// <summary>
        /// volatile, so a thread reading it outside the lock sees the instance only after
        /// Initialize has finished on it.
        /// </summary>
        private static volatile DriverManager _instance;

        private static readonly object InitLock = new object();

        /// <summary>
        /// Serializes use of the shared settings, transfer object and CommandResult between
        /// commands.
        /// </summary>
        private static readonly object TransferLock = new object();

        private Driver _amagDriver;

        /// <summary>
        /// The one object handed to the driver by ExecuteCommand. Reset blanks its contents and the
        /// mapping step refills them for each command; the object itself is never replaced, because
        /// the field is readonly.
        /// </summary>
        private readonly AmagFieldMappings _amagDataToTransfer = new AmagFieldMappings();

        private Logger _logger;

        private bool _isInitialized;

        /// <summary>
        /// Replaced with a new default instance at the start of every ExecuteCommand, before the
        /// settings XML is read into it.
        /// </summary>
        internal AmagSettings Settings;

        internal CardSourceProperties CardSourceProps;

        /// <summary>
        /// Reset rather than replaced for each command. DebugExecuteCommand and the file writer
        /// also report their errors through its ErrorMessage.
        /// </summary>
        public CommandResult CommandResult;

        private DriverManager()
        {
        }

        public static DriverManager Instance
        {
            get
            {
                // Checked twice so the lock is taken only while no instance exists. The second
                // check stops two threads that both saw null from building two instances.
                if (_instance == null)
                {
                    lock (InitLock)
                    {
                        if (_instance == null)
                        {
                            var instance = new DriverManager();
                            // Initialize loads amag-config.xml from the assembly directory, and
                            // any exception it throws escapes from this getter. The instance is
                            // published only once it is initialized.
                            instance.Initialize();
                            _instance = instance;
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Returns true only when loading and the driver call finish without throwing. On failure,
        /// CommandResult.ErrorMessage holds the exception message, and resultXml is built from that
        /// CommandResult either way. For example, a malformed recordValuesXml throws in the mapping
        /// step, so the driver isn't called and the method returns false.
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
                    // Reset comes first so that the settings, record values and result of the
                    // previous command are not reused for this one.
                    Reset();
                    // Set right after Reset, so the result names the command even if loading the
                    // settings fails.
                    CommandResult.Command = command;
                    // Settings must be loaded before the record values, because the mapping step
                    // reads its column names from Settings.FieldMappings. A bad settings or record
                    // document throws, so the driver call does not run on it.
                    LoadSettingsXml(settingsXml);
                    LoadAmagGroupFieldMappingsWithDataForTransfer(recordValuesXml);

                    _amagDriver.ExecuteCommand(_amagDataToTransfer, command);

                    result = true;
                }
                catch (Exception e)
                {
                    GetLogger.RecordMessage("ExecuteCommand Error: ", LogBase.MessageType.Error);
                    GetLogger.RecordMessage(e, LogBase.MessageType.Error);
                    CommandResult.ErrorMessage = e.Message;
                    result = false;
                }
                finally
                {
                    GetLogger.RecordMessage("ExecuteCommand: End ", LogBase.MessageType.Debug);
                }

                // This sits outside the try so the caller gets a result document even when the
                // command failed, and inside the lock so it is this command's result.
                resultXml = GetResultXml();
            }
            return result;
        }

        /// <summary>
        /// Runs the driver on a caller-built transfer object without resetting or loading settings;
        /// only CommandResult is cleared first. Errors are logged and stored in ErrorMessage but
        /// not returned, and no result XML is produced.
        /// </summary>
        internal void DebugExecuteCommand(AmagFieldMappings dataToTransfer, AcsCommands command)
        {
            try
            {
                GetLogger.RecordMessage("DebugExecuteCommand: Start ", LogBase.MessageType.Debug);
                lock (TransferLock)
                {
                    CommandResult.Reset();
                    CommandResult.Command = command;

                    GetLogger.RecordMessage("DebugExecuteCommand: " + command, LogBase.MessageType.Debug);

                    _amagDriver.ExecuteCommand(dataToTransfer, command);

                }
            }
            catch (Exception e)
            {
                GetLogger.RecordMessage("DebugExecuteCommand Error: ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(e, LogBase.MessageType.Error);
                CommandResult.ErrorMessage = e.Message;
            }
            finally
            {
                GetLogger.RecordMessage("DebugExecuteCommand: End ", LogBase.MessageType.Debug);
            }


        }

        public Logger GetLogger
        {
            get { return _logger; }
            set { _logger = value; }
        }

        /// <summary>
        /// Renders CommandResult into an indented UTF-8 memory stream, rewinds the stream and reads
        /// it back as a string. Flush must come before the rewind, or the buffered text would not
        /// be in the stream yet.
        /// </summary>
        public string GetResultXml()
        {
            string xml;

            Stream stream = new MemoryStream();
            using (var writer = new XmlTextWriter(stream, Encoding.UTF8))
            {
                writer.Formatting = System.Xml.Formatting.Indented;
                writer.WriteRaw(CommandResult.WriteXmlNode());
                writer.Flush();
                stream.Position = 0;
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    xml = streamReader.ReadToEnd();
                }
                writer.Close();
            }
            return xml;
        }

        /// <summary>
        /// Login and the lookup methods below pass straight to the driver without taking
        /// TransferLock.
        /// </summary>
        public CommandResultCodes Login()
        {
            return _amagDriver.Connect();
        }

        public List<DataPair> GetAmagCardTypes()
        {
            return _amagDriver.GetAmagCardTypes();
        }

        public List<DataPair> GetAmagAccessCodes()
        {
            return _amagDriver.GetAmagAccessCodes();
        }

        public AmagCardTypes ParseAmagCardTypeFromString(String amagCardType)
        {
            return _amagDriver.ParseAmagCardTypeFromString(amagCardType);
        }


        /// <summary>
        /// Writes a standalone XML file whose root, "accessmanager", holds the current Settings;
        /// this is the layout LoadSettingsFile reads back. A null or empty name only sets an error
        /// message. Failures are logged and put in ErrorMessage instead of being thrown.
        /// </summary>
        public void WriteAccessManagerSettingsToLobbyTrackTmpFile(string fileName)
        {
            try
            {
                if (string.IsNullOrEmpty(fileName))
                {
                    CommandResult.ErrorMessage = "Unable to open Lobby Track temp file.";
                    GetLogger.RecordMessage("WriteAccessManagerSettingsToLobbyTrackTmpFile: unable to open Lobby Track tmp file", LogBase.MessageType.Error);
                    return;
                }

                lock (TransferLock)
                {
                    // Cleared first so that a message left by an earlier call doesn't look like
                    // this write's error.
                    CommandResult.ErrorMessage = String.Empty;

                    var settings = new XmlWriterSettings {Indent = true};

                    using (var writer = XmlWriter.Create(fileName, settings))
                    {
                        if (writer == null)
                        {
                            return;
                        }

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
            catch (Exception ex)
            {
                GetLogger.RecordMessage("WriteMappingXMLToInterProcessFile ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
                CommandResult.ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Reuses a logger already assigned through GetLogger if there is one, points its file log
        /// at the temp directory, and applies the config text only when it is non-empty.
        /// </summary>
        private void InitializeLogger(string settings)
        {
            if (_logger == null)
                _logger = new Logger();

            var fileLog = (FileLog)_logger.GetLogger();
            fileLog.FileName = Constants.FilenameAmagLog;
            fileLog.FileLocation = Path.GetTempPath();

            if (!String.IsNullOrEmpty(settings))
            {
                fileLog.Configure(settings);
            }
        }

        /// <summary>
        /// Parses the settings string and reads it into Settings only when its root element is
        /// "settings"; any other root leaves the defaults from Reset. Errors are stored in
        /// ErrorMessage and rethrown, so ExecuteCommand skips the driver call.
        /// </summary>
        private void LoadSettingsXml(string settingsXml)
        {
            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(settingsXml)))
                {
                    var xDoc = new XmlDocument();
                    xDoc.Load(reader);

                    XmlNode node = xDoc.SelectSingleNode("/settings");
                    Settings.ReadXmlNode(node);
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

        /// <summary>
        /// Loads card source properties and settings from an "accessmanager" file such as the one
        /// the writer above produces. The null XmlResolver stops the document from fetching
        /// external resources. Unlike LoadSettingsXml, this method only logs and stores errors and
        /// does not throw them.
        /// </summary>
        internal void LoadSettingsFile(string fileName)
        {
            try
            {
                var xDoc = new XmlDocument();
                xDoc.XmlResolver = null;
                xDoc.Load(fileName);

                XmlNode node = xDoc.SelectSingleNode("/accessmanager/cardsourceproperties");
                CardSourceProps.ReadXmlNode(node);

                node = xDoc.SelectSingleNode("/accessmanager/settings");
                Settings.ReadXmlNode(node);

            }
            catch (Exception e)
            {
                GetLogger.RecordMessage("LoadSettingsFile ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(e, LogBase.MessageType.Error);
                CommandResult.ErrorMessage = e.Message;
            }
        }

        #region Setup

        /// <summary>
        /// Creates the shared objects and the driver, then reads the logger setup. If the config
        /// read throws, the flag stays false and the getter leaves _instance unset, so a later
        /// Instance call tries again.
        /// </summary>
        private void Initialize()
        {
            if (!_isInitialized)
            {
                CommandResult = new CommandResult();
                Settings = new AmagSettings();
                CardSourceProps = new CardSourceProperties();
                _amagDriver = new Driver();
                ReadSettingsFromConnectorConfigFile();
            }

            _isInitialized = true;
        }

        /// <summary>
        /// Replaces the objects instead of clearing them, so a reference taken during the previous
        /// command keeps that command's values. The record values to transfer are blanked.
        /// </summary>
        private void Reset()
        {
            CommandResult.Reset();
            Settings = new AmagSettings();
            CardSourceProps = new CardSourceProperties();
            // Assigning a new instance blanks every field in place and leaves AmagCardType at its
            // enum default.
            _amagDataToTransfer.Assign(new AmagFieldMappings());
        }

        private void ReadSettingsFromConnectorConfigFile()
        {
            // get the config from the default settings file
            var xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            // The config file must sit beside the assembly and contain
            // /connector/settings/loggersetting. If that element is missing, node is null and
            // InnerText throws out of initialization.
            xDoc.Load(SystemUtils.AssemblyDirectory() + @"\" + Constants.FilenameAmagXml);

            var rootElement = xDoc.DocumentElement;
            if (rootElement == null)
                return;
            XmlNode node = rootElement.SelectSingleNode("/connector/settings/loggersetting");
            InitializeLogger(node.InnerText);
        }

        #endregion 

        /// <summary>
        /// Builds the transfer object. Card type and access code come straight from the settings,
        /// and every other property takes the record value from the column the settings name for
        /// it. For example, if Settings.FieldMappings.LastName is "Surname", LastName gets the
        /// record's Surname value.
        /// </summary>
        private void LoadAmagGroupFieldMappingsWithDataForTransfer(string recordValuesXml)
        {
            try
            {
                // With empty input, _amagDataToTransfer keeps the blanks Reset gave it.
                if (string.IsNullOrEmpty(recordValuesXml))
                {
                    return;
                }

                GetLogger.RecordMessage("LoadRecordValuesXml: Start ", LogBase.MessageType.Debug);
                XmlReader reader = XmlReader.Create(new StringReader(recordValuesXml));
                var xDoc = new XmlDocument();
                xDoc.Load(reader);
                
                _amagDataToTransfer.AmagCardType = Settings.FieldMappings.AmagCardType;
                _amagDataToTransfer.AmagAccessCode = Settings.FieldMappings.AmagAccessCode;
                _amagDataToTransfer.CardNumber = Utilities.GetRecordColumnValue(xDoc, Settings.FieldMappings.CardNumber);
                _amagDataToTransfer.EmployeeReference = Utilities.GetRecordColumnValue(xDoc, Settings.FieldMappings.EmployeeReference);
                _amagDataToTransfer.FirstName = Utilities.GetRecordColumnValue(xDoc, Settings.FieldMappings.FirstName);
                _amagDataToTransfer.MiddleName = Utilities.GetRecordColumnValue(xDoc, Settings.FieldMappings.MiddleName);
                _amagDataToTransfer.LastName = Utilities.GetRecordColumnValue(xDoc, Settings.FieldMappings.LastName);
                _amagDataToTransfer.ActivateDate = Utilities.GetRecordColumnValue(xDoc, Settings.FieldMappings.ActivateDate);
                _amagDataToTransfer.ExpireDate = Utilities.GetRecordColumnValue(xDoc, Settings.FieldMappings.ExpireDate);
                _amagDataToTransfer.Pin = Utilities.GetRecordColumnValue(xDoc, Settings.FieldMappings.Pin);
            }
            catch (Exception e)
            {
                GetLogger.RecordMessage("LoadRecordValuesXml ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(e, LogBase.MessageType.Error);
                // Rethrown after logging so that ExecuteCommand can return false and record the
                // message.
                throw;
            }
            finally
            {
                GetLogger.RecordMessage("LoadRecordvaluesXml : End ", LogBase.MessageType.Debug);
            }
        }
    }
}
