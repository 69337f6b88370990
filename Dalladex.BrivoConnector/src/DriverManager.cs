/*
 * Runs access-control commands through one shared instance that turns XML input into a Driver call
 * and XML output. ExecuteCommand resets per-command state and reads connection settings and field
 * mappings from the settings XML. It then uses those mappings to pick values out of the record
 * XML, passes them to the Driver, and serializes CommandResult into resultXml. Settings can also
 * be read from a file with LoadSettingsFile and written back in the same element layout by
 * WriteAccessManagerSettingsToLobbyTrackTmpFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Dalladex.AccessConnector.Base;

namespace Dalladex.BrivoConnector
{
    public sealed class DriverManager
    {
        //private static fields
        private static volatile DriverManager _instance; // Use volatile pattern for double-check locking
        private static readonly object InitLock = new object(); // synchronizing monitor (object)

        /// <summary>
        /// Taken by ExecuteCommand, LoginToBrivoServer, DebugExecuteCommand and the settings-file
        /// writer, so their use of the driver and the shared settings, mappings and CommandResult
        /// does not interleave.
        /// </summary>
        private readonly object _transferLock = new object();
        /// <summary>
        /// Reused across commands and blanked by Reset, so no value of the previous command stays.
        /// </summary>
        private readonly BrivoGroupFieldMappings _dataToTransfer = new BrivoGroupFieldMappings();
        private Driver _driver = new Driver();
        private Logger _logger = new Logger();
        /// <summary>
        /// Names of the record columns that feed each transfer field, such as the column holding
        /// the card number. Filled from the settings XML and replaced by Reset before each command.
        /// </summary>
        private BrivoGroupFieldMappings _brivoGroupToLobbyTrackFieldMappings;
        private bool _isInitialized = false;

        /// <summary>
        /// Empty until a cardsourceproperties element with a cardsourcename is parsed. Reset
        /// empties it again, and the settings-file writer does nothing while it is empty.
        /// </summary>
        public string CardSourceName { get; private set; }
        public List<string> CardSourceDatabaseFields { get; private set; }
        /// <summary>
        /// Outcome of the last command. Reset swaps in a new object so no error or command from the
        /// previous call remains, and GetResultXml serializes it.
        /// </summary>
        public CommandResult CommandResult;
        /// <summary>
        /// Replaced by Initialize and Reset, so a reference a caller keeps points at the old object
        /// after the next ExecuteCommand.
        /// </summary>
        public BrivoConnectionSettings BrivoConnSettings = new BrivoConnectionSettings();

        /// <summary>
        /// Scheme, host and port of the web service from brivo-config.xml; null keeps the
        /// address in Constants.
        /// </summary>
        public string WebServiceAddress { get; private set; }

        public static DriverManager Instance
        {
            get
            {
                if (null == _instance)
                {
                    lock (InitLock)
                    {
                        if (null == _instance)
                        {
                            // Initialize runs before the instance is published, so a thread
                            // passing the outer null check never gets a half-initialized manager.
                            // If Initialize throws, for example because the config file cannot be
                            // loaded, _instance stays null and the next access tries again.
                            var instance = new DriverManager();
                            instance.Initialize();
                            _instance = instance;
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Returns true only when the driver call finished without an exception; on failure
        /// CommandResult.ErrorMessage holds the exception text. resultXml is filled in both cases.
        /// </summary>
        public bool ExecuteCommand(AcsCommands command, string settingsXml, string recordValuesXml, ref string resultXml)
        {
            var operationResult = false;
            lock (_transferLock)
            {
                try
                {
                    GetLogger.RecordMessage("ExecuteCommand: Start ");
                    GetLogger.RecordMessage("ExecuteCommand::Command: " + command);

                    // Reset must come first: it blanks the mappings and settings that the two
                    // loaders then fill, and it replaces CommandResult, which is why Command is
                    // set after it.
                    Reset();
                    CommandResult.Command = command;
                    // Settings load before record values because LoadRecordValuesXml finds record
                    // columns by the mapping names this step sets.
                    LoadSettingsXml(settingsXml);
                    // Parse errors in either loader are logged and rethrown, so the driver does
                    // not run on empty mappings or partly loaded record values.
                    LoadRecordValuesXml(recordValuesXml);
                    _driver.ExecuteCommand(_dataToTransfer, command);
                    operationResult = true;
                }
                catch (Exception ex)
                {
                    GetLogger.RecordMessage("ExecuteCommand::ExecuteCommand ", LogBase.MessageType.Error);
                    GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
                    CommandResult.ErrorMessage = ex.Message;
                }
                finally
                {
                    GetLogger.RecordMessage("ExecuteCommand: End ");
                }
                // Still inside the lock, so no concurrent command can replace CommandResult before
                // it is serialized.
                resultXml = GetResultXml();
            }
            return operationResult;
        }

        public Logger GetLogger { get { return _logger; } set { _logger = value; } }
        public List<StructGroup> GetAllBrivoGroups() { return _driver.GetAllBrivoGroups(); }

        /// <summary>
        /// Hands out a new BrivoGroupFieldMappings filled by Assign from the stored mappings, not
        /// the stored object itself.
        /// </summary>
        public BrivoGroupFieldMappings GetBrivoGroupFieldMappings()
        {
            BrivoGroupFieldMappings brivoGroupFieldMappings = new BrivoGroupFieldMappings();
            brivoGroupFieldMappings.Assign(_brivoGroupToLobbyTrackFieldMappings);
            return brivoGroupFieldMappings;
        }
        /// <summary>
        /// Assign fills the stored object, but the next ExecuteCommand's Reset replaces it, so
        /// mappings set here do not reach commands run through ExecuteCommand.
        /// </summary>
        public void SetBrivoGroupFieldMappings(BrivoGroupFieldMappings brivoGroupFieldMappings)
        {
            _brivoGroupToLobbyTrackFieldMappings.Assign(brivoGroupFieldMappings);
        }

        /// <summary>
        /// Writes the text from CommandResult.WriteXmlNode into a memory stream as UTF-8 and reads
        /// it back as a string. WriteRaw copies that text as given, so the Indented setting does
        /// not reformat it.
        /// </summary>
        public string GetResultXml()
        {
            string resultXml;
            Stream outstream = new MemoryStream();
            using (XmlTextWriter xmlWriter = new XmlTextWriter(outstream, Encoding.UTF8))
            {
                xmlWriter.Formatting = Formatting.Indented;
                xmlWriter.WriteRaw(CommandResult.WriteXmlNode());
                xmlWriter.Flush();
                // Rewinding lets the reader start from the first byte; left at the end, it would
                // read nothing.
                outstream.Position = 0;
                using (StreamReader sr = new StreamReader(outstream))
                {
                    resultXml = sr.ReadToEnd();
                }
                xmlWriter.Close();
            }
            return resultXml;
        }

        /// <summary>
        /// Clearing AccountId first means a lookup that throws leaves it empty instead of holding
        /// the previous account. Returns true only when the driver returned a non-empty id.
        /// </summary>
        public bool LoginToBrivoServer()
        {
            lock (_transferLock)
            {
                CommandResult.Reset();

                BrivoConnSettings.AccountId = string.Empty;
                BrivoConnSettings.AccountId = _driver.GetBrivoAccountId();

                return (!string.IsNullOrEmpty(BrivoConnSettings.AccountId));
            }
        }

        /// <summary>
        /// Reads forward to the first data element and parses only that one; a null or empty string
        /// leaves the blanks from Reset. Read errors here are logged and rethrown, but
        /// ParseConnAndFieldMappings logs and swallows its own.
        /// </summary>
        private void LoadSettingsXml(string settingsXml)
        {
            try
            {
                if (string.IsNullOrEmpty(settingsXml))
                    return;

                XmlReader reader = XmlReader.Create(new StringReader(settingsXml));
                while (reader.Read())
                {
                    if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "data"))
                    {
                        // Parsing starts at the data element the reader is on, matching the
                        // /data/... paths that ParseConnAndFieldMappings queries.
                        ParseConnAndFieldMappings(reader);
                        break;
                    }
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("LoadSettingsXml Error: ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
                throw;
            }
        }

        /// <summary>
        /// Takes one value per field out of the record XML, using each stored mapping as the column
        /// name. For example, with the card number mapped to BadgeNo, the record's BadgeNo value
        /// becomes _dataToTransfer.CardNumber.
        /// </summary>
        private void LoadRecordValuesXml(string recordValuesXml)
        {
            try
            {
                // With no record XML, _dataToTransfer keeps the blanks Reset gave it.
                if (string.IsNullOrEmpty(recordValuesXml))
                    return;

                GetLogger.RecordMessage("LoadRecordValuesXml: Start ", LogBase.MessageType.Debug);

                XmlReader reader = XmlReader.Create(new StringReader(recordValuesXml));

                var xmlDoc = new XmlDocument();
                xmlDoc.Load(reader);

                _dataToTransfer.LobbyTrackRecordId = Utilities.GetRecordColumnValue(xmlDoc, _brivoGroupToLobbyTrackFieldMappings.LobbyTrackRecordId);
                _dataToTransfer.CardNumber = Utilities.GetRecordColumnValue(xmlDoc, _brivoGroupToLobbyTrackFieldMappings.CardNumber);
                _dataToTransfer.FirstName = Utilities.GetRecordColumnValue(xmlDoc, _brivoGroupToLobbyTrackFieldMappings.FirstName);
                _dataToTransfer.LastName = Utilities.GetRecordColumnValue(xmlDoc, _brivoGroupToLobbyTrackFieldMappings.LastName);
                _dataToTransfer.StartDate = Utilities.GetRecordColumnValue(xmlDoc, _brivoGroupToLobbyTrackFieldMappings.StartDate);
                _dataToTransfer.EndDate = Utilities.GetRecordColumnValue(xmlDoc, _brivoGroupToLobbyTrackFieldMappings.EndDate);
                _dataToTransfer.Pin = Utilities.GetRecordColumnValue(xmlDoc, _brivoGroupToLobbyTrackFieldMappings.Pin);
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("LoadRecordValuesXml ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
                throw;
            }
            finally
            {
                GetLogger.RecordMessage("LoadRecordValuesXml: End ", LogBase.MessageType.Debug);
            }
        }

        /// <summary>
        /// Sends caller-built data straight to the driver, skipping Reset and both XML loaders, so
        /// the current settings and mappings stay as they are. No result XML is produced; failures
        /// show only in the log and CommandResult.ErrorMessage.
        /// </summary>
        public void DebugExecuteCommand(BrivoGroupFieldMappings dataToTransfer, AcsCommands command)
        {
            try
            {
                GetLogger.RecordMessage("DebugExecuteCommand: Start ");

                lock (_transferLock)
                {
                    CommandResult.Reset();
                    CommandResult.Command = command;
                    GetLogger.RecordMessage("DebugExecuteCommand: Command: " + command);
                    _driver.ExecuteCommand(dataToTransfer, command);

                }
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("DebugExecuteCommand Error: ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
                CommandResult.ErrorMessage = ex.Message;
            }
            finally
            {
                GetLogger.RecordMessage("DebugExecuteCommand: End ");
            }
        }

        /// <summary>
        /// Writes the current connection settings and field mappings to fileName. The data part
        /// uses the element names ParseConnAndFieldMappings reads, so a name changed on one side
        /// must change on the other. Errors are logged, not rethrown.
        /// </summary>
        public void WriteAccessManagerSettingsToLobbyTrackTmpFile(string fileName)
        {
            try
            {
                // Nothing is written unless a card source name is loaded. Because ExecuteCommand's
                // Reset empties CardSourceName, this needs a LoadSettingsFile with card source
                // properties after the last command.
                if (fileName == null || fileName.Length <= 0 || CardSourceName.Length == 0)
                    return;

                lock (_transferLock)
                {
                    using (XmlTextWriter writer = new XmlTextWriter(fileName, Encoding.UTF8))
                    {
                        writer.Formatting = Formatting.None;
                        writer.WriteStartDocument(true);
                        writer.WriteStartElement("accessmanager");
                        writer.WriteStartElement("settings");
                        writer.WriteStartElement("data");
                        writer.WriteStartElement("connection");
                        writer.WriteElementString("username",  BrivoConnSettings.Username);
                        writer.WriteElementString("password", BrivoConnSettings.Password);
                        writer.WriteElementString("accountid", BrivoConnSettings.AccountId);
                        writer.WriteStartElement("group");
                        writer.WriteElementString("name", BrivoConnSettings.BrivoGroup.Name);
                        writer.WriteElementString("id", BrivoConnSettings.BrivoGroup.Id);
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        writer.WriteStartElement("mapping");
                        writer.WriteStartElement("group");
                        // The element names are what the readers look up, not the property names:
                        // StartDate is written as enabledate and EndDate as expirationdate.
                        writer.WriteElementString("recordid", _brivoGroupToLobbyTrackFieldMappings.LobbyTrackRecordId);
                        writer.WriteElementString("cardnumber", _brivoGroupToLobbyTrackFieldMappings.CardNumber);
                        writer.WriteElementString("firstname", _brivoGroupToLobbyTrackFieldMappings.FirstName);
                        writer.WriteElementString("lastname", _brivoGroupToLobbyTrackFieldMappings.LastName);
                        writer.WriteElementString("enabledate", _brivoGroupToLobbyTrackFieldMappings.StartDate);
                        writer.WriteElementString("expirationdate", _brivoGroupToLobbyTrackFieldMappings.EndDate);
                        writer.WriteElementString("pin", _brivoGroupToLobbyTrackFieldMappings.Pin);
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        // end data
                        writer.WriteEndElement();
                        // end settings
                        writer.WriteEndElement();
                        // end accessmanager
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
            }
        }

        /// <summary>
        /// Points the file log at the system temp folder under the connector's log file name. The
        /// cast requires the Logger to hold a FileLog and throws InvalidCastException otherwise.
        /// </summary>
        private void InitializeLogger()
        {
            if (null == _logger)
            {
                _logger = new Logger();
            }

            var fileLog = (FileLog)_logger.GetLogger();
            fileLog.FileName = Constants.FilenameBrivoconLog;
            fileLog.FileLocation = System.IO.Path.GetTempPath();
        }

        private void ConfigureLogger(string settings)
        {
            // I,D,W,E
            ((FileLog)_logger.GetLogger()).Configure(settings);
            GetLogger.RecordMessage("Start brivoconnector: " + SystemUtils.AssemblyDirectory(), LogBase.MessageType.Debug);
        }

        /// <summary>
        /// Walks the whole file and handles every cardsourceproperties and data element it meets,
        /// so a later data element overwrites fields an earlier one set. A failed data element is
        /// logged and reading goes on; any other read error ends the load, keeping what was parsed
        /// so far.
        /// </summary>
        public void LoadSettingsFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return;

            XmlTextReader textReader = null;
            try
            {
                textReader = new XmlTextReader(fileName);
                // With no resolver, external DTDs and entities the file refers to are not fetched.
                textReader.XmlResolver = null;
                GetLogger.RecordMessage("LoadSettingsFile: file = " + fileName);
                while (textReader.Read())
                {
                    XmlNodeType nType = textReader.NodeType;
                    switch (nType)
                    {
                        case XmlNodeType.Element:
                            switch (textReader.Name)
                            {
                                case "cardsourceproperties":
                                    ParseCardSourceProperties(textReader);
                                    break;
                                case "data":
                                    try
                                    {
                                        ParseConnAndFieldMappings(textReader);
                                    }
                                    catch (Exception ex)
                                    {
                                        GetLogger.RecordMessage("LoadSettingsFile ", LogBase.MessageType.Error);
                                        GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
                                    }
                                    break;
                            }
                            break;
                        case XmlNodeType.Attribute:
                            break;
                        case XmlNodeType.Text:
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception exception)
            {
                GetLogger.RecordMessage("LoadSettingsFile ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(exception, LogBase.MessageType.Error);
            }
            finally
            {
                // Closed also after an error, so the file can be written again.
                textReader?.Close();
            }
        }

        /// <summary>
        /// Replaces the card source name and column list only when a cardsourcename element exists;
        /// otherwise both keep their values. The list is cleared first, so two databasecolumn
        /// elements give exactly two entries, not an addition to earlier ones.
        /// </summary>
        private void ParseCardSourceProperties(XmlReader reader)
        {
            try
            {
                GetLogger.RecordMessage("ParseCardSourceProperties: Start ", LogBase.MessageType.Debug);

                var xmlDoc = new XmlDocument();
                xmlDoc.Load(reader);
                XmlNode cardSourceName = xmlDoc.SelectSingleNode("/cardsourceproperties/cardsourcename");
                if (cardSourceName != null)
                {
                    CardSourceName = cardSourceName.InnerText;
                    CardSourceDatabaseFields.Clear();
                    XmlNodeList nodes = xmlDoc.SelectNodes("/cardsourceproperties/databasecolumn");
                    if (nodes != null)
                        foreach (XmlNode node in nodes)
                        {
                            CardSourceDatabaseFields.Add(node.InnerText);
                        }
                }
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("ParseCardSourceProperties ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }
            finally
            {
                GetLogger.RecordMessage("ParseCardSourceProperties: End ", LogBase.MessageType.Debug);
            }
        }

        /// <summary>
        /// _isInitialized is set only after LoadBrivoConnectorConfigFile returns, so a config load
        /// that throws leaves it false.
        /// </summary>
        private void Initialize()
        {
            if (!_isInitialized)
            {
                CommandResult = new CommandResult();
                InitializeLogger();
                BrivoConnSettings = new BrivoConnectionSettings();
                _brivoGroupToLobbyTrackFieldMappings = new BrivoGroupFieldMappings();
                _driver = new Driver();

                CardSourceName = string.Empty;
                CardSourceDatabaseFields = new List<string>();

                LoadBrivoConnectorConfigFile();
            }

            _isInitialized = true;
        }

        /// <summary>
        /// Gives every ExecuteCommand a blank start: a new result, connection settings and
        /// mappings, and an empty card source. Anything loaded earlier through LoadSettingsFile or
        /// SetBrivoGroupFieldMappings is gone once a command begins.
        /// </summary>
        private void Reset()
        {
            CommandResult = new CommandResult();

            BrivoConnSettings = new BrivoConnectionSettings();
            _brivoGroupToLobbyTrackFieldMappings = new BrivoGroupFieldMappings();
            _dataToTransfer.Assign(null);

            CardSourceName = string.Empty;
            CardSourceDatabaseFields = new List<string>();
        }

        /// <summary>
        /// Reads the connector config file from the assembly's folder; a missing or malformed file
        /// throws out of Initialize.
        /// </summary>
        private void LoadBrivoConnectorConfigFile()
        {
            var settingsXml = new XmlDocument();
            settingsXml.XmlResolver = null;
            settingsXml.Load(SystemUtils.AssemblyDirectory() + "\\" + Constants.FilenameBrivoconXml);
            XmlElement root = settingsXml.DocumentElement;
            if (root == null)
                return;
            // loggersetting is read without a null check, so the file must contain it; an empty
            // element skips ConfigureLogger.
            XmlNode loggerSetting = root.SelectSingleNode("/connector/settings/loggersetting");
            if (loggerSetting.InnerText.Length > 0)
                ConfigureLogger(loggerSetting.InnerText);

            // Optional: the web service's scheme, host and port, e.g. "http://127.0.0.1:8612".
            XmlNode webService = root.SelectSingleNode("/connector/settings/webservice");
            if (webService != null && webService.InnerText.Length > 0)
                WebServiceAddress = webService.InnerText;
        }

        /// <summary>
        /// Fills the mappings from /data/mapping/group and the connection settings from
        /// /data/connection; either section may be absent. Errors are logged, not rethrown, so
        /// parsing stops where a child is missing: without firstname, recordid and cardnumber are
        /// already set, the other mappings keep their values and the connection is not read.
        /// </summary>
        private void ParseConnAndFieldMappings(XmlReader reader)
        {
            try
            {
                GetLogger.RecordMessage("ParseConnAndFieldMappings: Start ", LogBase.MessageType.Debug);
                if (reader == null)
                    return;

                var xmlDoc = new XmlDocument();
                xmlDoc.Load(reader);
                var group = xmlDoc.SelectSingleNode("/data/mapping/group");
                if (group != null)
                {
                    _brivoGroupToLobbyTrackFieldMappings.LobbyTrackRecordId = group.SelectSingleNode("recordid").InnerText;
                    _brivoGroupToLobbyTrackFieldMappings.CardNumber = group.SelectSingleNode("cardnumber").InnerText;
                    _brivoGroupToLobbyTrackFieldMappings.FirstName = group.SelectSingleNode("firstname").InnerText;
                    _brivoGroupToLobbyTrackFieldMappings.LastName = group.SelectSingleNode("lastname").InnerText;
                    _brivoGroupToLobbyTrackFieldMappings.StartDate = group.SelectSingleNode("enabledate").InnerText;
                    _brivoGroupToLobbyTrackFieldMappings.EndDate = group.SelectSingleNode("expirationdate").InnerText;
                    _brivoGroupToLobbyTrackFieldMappings.Pin = group.SelectSingleNode("pin").InnerText;
                }
                var connection = xmlDoc.SelectSingleNode("/data/connection");
                if (connection != null)
                {
                    BrivoConnSettings.Username = connection.SelectSingleNode("username").InnerText;
                    BrivoConnSettings.Password = connection.SelectSingleNode("password").InnerText;
                    BrivoConnSettings.AccountId = connection.SelectSingleNode("accountid").InnerText;
                    // Without a group element, BrivoGroup keeps its current id and name.
                    var brivoGroup = connection.SelectSingleNode("group");
                    if (brivoGroup != null)
                    {
                        BrivoConnSettings.BrivoGroup.Id = brivoGroup.SelectSingleNode("id").InnerText;
                        BrivoConnSettings.BrivoGroup.Name = brivoGroup.SelectSingleNode("name").InnerText;
                    }
                }
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("ParseConnAndFieldMappings ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }
            finally
            {
                GetLogger.RecordMessage("ParseConnAndFieldMappings: End ", LogBase.MessageType.Debug);
            }
        }

    }
}
