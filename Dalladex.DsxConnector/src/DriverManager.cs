using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using Dalladex.AccessConnector.Base;

namespace Dalladex.DsxConnector
{
	/// <summary>
	/// This object has thread safe static instances of common objects 
	/// used throughout the connector
	/// </summary>
	public sealed class DriverManager
	{
		/// <summary>
		/// volatile so the unlocked null check in Instance never sees a reference before the
		/// constructor and Initialize have finished publishing it.
		/// </summary>
		private static volatile DriverManager _instance;
		private static readonly object InitLock = new object();
		private static readonly object TransferLock = new object();
		private Driver _dsxDriver;
		private readonly DsxFieldMappings _dsxDataToTransfer = new DsxFieldMappings();

		private Logger _logger;

		//Indicates whether the outside structs have
		//been initialized or not
		private bool _isInitialized;

		private DriverManager()
		{}

		public static DriverManager Instance
		{
			get
			{
				if (_instance == null)
					lock (InitLock)
					{
						if (_instance == null)
						{
							var instance = new DriverManager();
							// Initialize runs inside the lock before the instance is published, so
							// callers never see a driver or CommandResult that is still null.
							instance.Initialize();
							_instance = instance;
						}
					}
				return _instance;
			}
		}

		internal DsxSettings Settings;
		internal CardSourceProperties CardSourceProps;
		public CommandResult CommandResult;

		//-----------------------------------------------------------------
		// Execute Command
		//-----------------------------------------------------------------
		public bool ExecuteCommand(AcsCommands command, string settingsXml, string recordValuesXml, ref string resultXml)
		{
			// One lock serialises every command, the debug path and the temp-file write,
			// because all of them share Settings, CommandResult and the single mapping object.
			lock (TransferLock)
			{
				try
				{
					GetLogger.RecordMessage("ExecuteCommand: Start ", LogBase.MessageType.Info);
					GetLogger.RecordMessage("ExecuteCommand: Command: " + command, LogBase.MessageType.Info);
					// Settings, card source properties and record values are rebuilt on every
					// call, so nothing from a previous command carries over.
					Reset();
					CommandResult.Command = command;
					LoadSettingsXml(settingsXml);
					// Runs after LoadSettingsXml because the record columns are looked up through
					// Settings.FieldMappings. Settings or record XML that fails to parse throws,
					// so the driver does not run on it.
					LoadDsxGroupFieldMappingsWithDataForTransfer(recordValuesXml);
					_dsxDriver.ExecuteCommand(_dsxDataToTransfer, command);
					return true;
				}
				catch (Exception err)
				{
					GetLogger.RecordMessage("ExecuteCommand Error: ", LogBase.MessageType.Error);
					GetLogger.RecordMessage(err, LogBase.MessageType.Error);
					CommandResult.ErrorMessage = err.Message;
					return false;
				}
				finally
				{
					GetLogger.RecordMessage("ExecuteCommand: End ", LogBase.MessageType.Info);
					// Runs on both success and failure, still inside the lock, so the caller
					// always gets this command's result XML, including the error message set in
					// the catch.
					resultXml = GetResultXml();
				}
			}
		}

		//-----------------------------------------------------------------
		// Execute Command
		//-----------------------------------------------------------------
		internal void DebugExecuteCommand(DsxFieldMappings dataToTransfer, AcsCommands command)
		{
			try
			{
				GetLogger.RecordMessage("DebugExecuteCommand: Start ", LogBase.MessageType.Info);
				lock (TransferLock)
				{
					CommandResult.Reset();
					CommandResult.Command = command;
					GetLogger.RecordMessage("DebugExecuteCommand: " + command, LogBase.MessageType.Info);
					_dsxDriver.ExecuteCommand(dataToTransfer, command);
				}
			}
			catch (Exception err)
			{
				GetLogger.RecordMessage("DebugExecuteCommand Error: ", LogBase.MessageType.Error);
				GetLogger.RecordMessage(err, LogBase.MessageType.Error);
				CommandResult.ErrorMessage = err.Message;
			}
			finally
			{
				GetLogger.RecordMessage("DebugExecuteCommand: End ", LogBase.MessageType.Info);
			}
		}

		//-----------------------------------------------------------------
		// Gets\Sets logger
		//-----------------------------------------------------------------
		public Logger GetLogger
		{
			get { return _logger; }
			set { _logger = value; }
		}

		//--------------------------------------------------------------------------
		// Returns the results of operation in XML format.
		//--------------------------------------------------------------------------
		public string GetResultXml()
		{
			using (Stream mem = new MemoryStream())
			{
				// The UTF-8 writer puts a byte-order mark at the start of the stream. StreamReader
				// recognises it and strips it, so the returned string starts at the XML.
				using (var writer = new XmlTextWriter(mem, Encoding.UTF8))
				{
					writer.Formatting = Formatting.Indented;
					writer.WriteRaw(CommandResult.WriteXmlNode());
					writer.Flush();
					mem.Position = 0;
					string resultXml;
					using (var sr = new StreamReader(mem))
					{
						resultXml = sr.ReadToEnd();
					}
					writer.Close();
					return resultXml;
				}
			}
		}

		//-----------------------------------------------------------------
		// Write out current settings to temp file
		//-----------------------------------------------------------------
		public void WriteAccessManagerSettingsToLobbyTrackTmpFile(string fileName)
		{
			try
			{
				// A missing file name is reported through CommandResult rather than thrown.
				if (String.IsNullOrEmpty(fileName))
				{
					CommandResult.ErrorMessage = "Unable to open Lobby Track temp file.";
					GetLogger.RecordMessage("WriteAccessManagerSettingsToLobbyTrackTmpFile: unable to open Lobby Track tmp file", LogBase.MessageType.Error);
					return;
				}
				lock (TransferLock)
				{
					CommandResult.ErrorMessage = String.Empty;
					var settings = new XmlWriterSettings { Indent = true };
					using (XmlWriter writer = XmlWriter.Create(fileName, settings))
					{
						// Closes after a flush so the file ends complete before the lock is
						// released.
						if (writer == null) return;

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
			catch (Exception err)
			{
				GetLogger.RecordMessage("WriteMappingXMLToInterProcessFile ", LogBase.MessageType.Error);
				GetLogger.RecordMessage(err, LogBase.MessageType.Error);
				CommandResult.ErrorMessage = err.Message;
			}
		}

		/// <summary>
		/// The log always goes to gardelor.log in the user's temp folder. The settings text only
		/// adjusts the file log and cannot move it.
		/// </summary>
		private void InitializeLogger(string settings)
		{
			if (_logger == null)
			{
				_logger = new Logger();
			}

			// The cast assumes the logger hands back a FileLog. Any other type throws here, which
			// fails the first Instance access.
			var fileLog = (FileLog)_logger.GetLogger();
			fileLog.FileName = Constants.FilenameDsxLog;
			fileLog.FileLocation = Path.GetTempPath();

			if (!String.IsNullOrEmpty(settings))
				fileLog.Configure(settings);
		}

		/// <summary>
		/// A parse failure is logged, written to the result and rethrown, so ExecuteCommand
		/// reports false and does not run the command.
		/// </summary>
		private void LoadSettingsXml(string settingsXml)
		{
			try
			{
				using (var settingsStream = new StringReader(settingsXml))
				{
					using (var reader = XmlReader.Create(settingsStream))
					{
						var doc = new XmlDocument();
						doc.Load(reader);
						// When there is no root settings element, node is null and it is handed to
						// ReadXmlNode as is.
						XmlNode node = doc.SelectSingleNode("/settings");
						Settings.ReadXmlNode(node);

						reader.Close();
					}
				}
			}
			catch (Exception err)
			{
				GetLogger.RecordMessage("LoadSettingsXml ", LogBase.MessageType.Error);
				GetLogger.RecordMessage(err, LogBase.MessageType.Error);
				CommandResult.ErrorMessage = err.Message;
				throw;
			}
		}

		internal void LoadSettingsFile(string fileName)
		{
			try
			{
				// A null XmlResolver stops the loaded file from pulling in external entities or
				// DTDs.
				var doc = new XmlDocument { XmlResolver = null };
				doc.Load(fileName);

				XmlNode node = doc.SelectSingleNode("/accessmanager/cardsourceproperties");
				CardSourceProps.ReadXmlNode(node);

				node = doc.SelectSingleNode("/accessmanager/settings");
				Settings.ReadXmlNode(node);

			}
			catch (Exception err)
			{
				GetLogger.RecordMessage("LoadSettingsFile ", LogBase.MessageType.Error);
				GetLogger.RecordMessage(err, LogBase.MessageType.Error);
				CommandResult.ErrorMessage = err.Message;
			}
		}

		private void Initialize()
		{
			if (!_isInitialized)
			{
				// Create Properties
				CommandResult = new CommandResult();
				Settings = new DsxSettings();
				CardSourceProps = new CardSourceProperties();
				_dsxDriver = new Driver();

				ReadSettingsFromConnectorConfigFile();
			}
			_isInitialized = true;
		}

		private void Reset()
		{
			CommandResult.Reset();
			Settings = new DsxSettings();
			CardSourceProps = new CardSourceProperties();
			_dsxDataToTransfer.Assign(new DsxFieldMappings());
		}

		/// <summary>
		/// The config file must sit next to the assembly. If it is missing or has no loggersetting
		/// node, the exception escapes Instance.
		/// </summary>
		private void ReadSettingsFromConnectorConfigFile()
		{
			var doc = new XmlDocument { XmlResolver = null };
			doc.Load(SystemUtils.AssemblyDirectory() + @"\" + Constants.FilenameDsxXml);
			XmlElement root = doc.DocumentElement;
			if (root == null) return;

			XmlNode node = root.SelectSingleNode("/connector/settings/loggersetting");
			InitializeLogger(node.InnerText);
		}

		private void LoadDsxGroupFieldMappingsWithDataForTransfer(string recordValuesXml)
		{
			try
			{
				// An empty record leaves the mapping fields Reset blanked and returns without
				// logging the start message.
				if (String.IsNullOrEmpty(recordValuesXml)) return;

				GetLogger.RecordMessage("LoadRecordValuesXml: Start ", LogBase.MessageType.Debug);

				XmlReader reader = XmlReader.Create(new StringReader(recordValuesXml));

				var columnDoc = new XmlDocument();
				columnDoc.Load(reader);

				// These four values come straight from the settings. The rest are read from the
				// visitor record using the column names held in the settings.
				_dsxDataToTransfer.DsxUniqueIdUdf = Settings.FieldMappings.DsxUniqueIdUdf;
				_dsxDataToTransfer.DsxLocation = Settings.FieldMappings.DsxLocation;
				_dsxDataToTransfer.IsVisitor = Settings.FieldMappings.IsVisitor;
				_dsxDataToTransfer.DsxAccessLevel = Settings.FieldMappings.DsxAccessLevel;
				
				_dsxDataToTransfer.CardCode = columnDoc.GetRecordColumnValue(Settings.FieldMappings.CardCode);
				_dsxDataToTransfer.CardNumber = columnDoc.GetRecordColumnValue(Settings.FieldMappings.CardNumber);
				_dsxDataToTransfer.UniqueId = columnDoc.GetRecordColumnValue(Settings.FieldMappings.UniqueId);
				_dsxDataToTransfer.FirstName = columnDoc.GetRecordColumnValue(Settings.FieldMappings.FirstName); 
				_dsxDataToTransfer.LastName = columnDoc.GetRecordColumnValue(Settings.FieldMappings.LastName);
				_dsxDataToTransfer.Company = columnDoc.GetRecordColumnValue(Settings.FieldMappings.Company);
				_dsxDataToTransfer.StartDate = columnDoc.GetRecordColumnValue(Settings.FieldMappings.StartDate);
				_dsxDataToTransfer.EndDate = columnDoc.GetRecordColumnValue(Settings.FieldMappings.EndDate);
				_dsxDataToTransfer.Pin = columnDoc.GetRecordColumnValue(Settings.FieldMappings.Pin);
			}
			catch (Exception err)
			{
				GetLogger.RecordMessage("LoadRecordValuesXml ", LogBase.MessageType.Error);
				GetLogger.RecordMessage(err, LogBase.MessageType.Error);
				throw;
			}
			finally
			{
				GetLogger.RecordMessage("LoadRecordValuesXml: End ", LogBase.MessageType.Debug);
			}
		}
	}
}
