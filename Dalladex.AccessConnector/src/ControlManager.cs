/*
 * Process-wide entry point that routes a command to a separate connector DLL for each ACS type.
 * Singleton<ControlManager> builds it through the private constructor, which reads the config file
 * next to the assembly and sets up a file logger only when a logger setting is present.
 * ExecuteCommand loads the DLL for the ACS type and finds a type named Connector. It calls that
 * type's ExecuteCommand(AcsCommands, string, string, ref string) by reflection and copies the ref
 * result back to the caller. Failures are caught, logged only if a logger exists, and reported as
 * false.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;
using Dalladex.AccessConnector.Base;

namespace Dalladex.AccessConnector
{
    [ComVisible(false)]
    public sealed class ControlManager
    {
    	/// <summary>
    	/// Read from the assembly directory by LoadConfigFile.
    	/// </summary>
    	private const string ConfigFileName = "norvorix-config.xml";
    	private const string LoggerFilename = "norvorix.log";
    	/// <summary>
    	/// Serializes config loading and each connector creation and call.
    	/// </summary>
    	private readonly object _lock = new object();
    	/// <summary>
    	/// Stays null unless the config file has a non-empty logger setting, so every use checks
    	/// for null first.
    	/// </summary>
    	private Logger _logger;

        private ControlManager() 
        {
            lock (_lock) 
            {

            	LoadConfigFile();
        	}
        }

        public static ControlManager Instance
        {
            get
            {
                return Singleton<ControlManager>.Instance;
            }
        }

        public Logger GetLogger
        {
            get { return _logger; }
            set { _logger = value; }
        }
        
        /// <summary>
        /// Maps five ACS types to DLL file names. Any other type returns null, which ExecuteCommand
        /// turns into a NotSupportedException.
        /// </summary>
        private static Assembly GetDllAssemblyForAcsType(AcsTypes acsType)
        {
            string fileName;
            string codeBase = SystemUtils.AssemblyDirectory();
            switch (acsType)
            {
                case AcsTypes.Brivo:
                    fileName = "telnerenBrivoConnector.dll";
                    break;
                case AcsTypes.Lenel:
                    fileName = "telnerenLenelConnector.dll";
                    break;
                case AcsTypes.Amag:
                    fileName = "telnerenAmagConnector.dll";
                    break;
                case AcsTypes.S2:
                    fileName = "telnerenS2Connector.dll";
                    break;
                case AcsTypes.DSX:
                    fileName = "telnerenDsxConnector.dll";
                    break;
                default:
                    return null;
            }
            
            // The DLL is expected in the same directory as this assembly.
            Uri uri = new Uri(codeBase + "/" + fileName);
            return Assembly.LoadFrom(uri.ToString());
        }

        /// <summary>
        /// Returns the connector's own bool result. It returns false when no type named Connector
        /// exists or when anything throws.
        /// </summary>
        public bool ExecuteCommand(AcsTypes acsType, AcsCommands command, string settingsXml, string recordValuesXml, ref string resultXml)
        {
            bool result = false;

            try
            {
                Assembly assembly = GetDllAssemblyForAcsType(acsType);
                if (assembly == null)
                {
                    throw new NotSupportedException();
                }
                
                Type[] types = assembly.GetTypes();
                foreach (Type type in types)
                {
                    // Find connector class within assembly
                    if (type.Name != "Connector") 
                        continue;
                    
                    lock (_lock)
                    {
                        object o = Activator.CreateInstance(type);
                        //Type of passing params
                        Type[] paramTypes = new Type[4];
                        paramTypes[0] = typeof(AcsCommands);
                        paramTypes[1] = typeof(string);
                        paramTypes[2] = typeof(string);
                        // "System.String&" is the by-reference string type, so GetMethod matches
                        // only a ref string fourth parameter.
                        paramTypes[3] = System.Type.GetType("System.String&");
                        // If the connector has no method with exactly this signature, methodInfo
                        // is null and the Invoke below throws into the catch.
                        MethodInfo methodInfo = type.GetMethod("ExecuteCommand", paramTypes);

                        object[] parameters = new object[4];
                        parameters[0] = command;
                        parameters[1] = settingsXml;
                        parameters[2] = recordValuesXml;
                        // Invoke writes the ref argument back into this array slot, so the result
                        // is read from parameters[3] afterwards; it may be null.
                        parameters[3] = resultXml;
                        // The cast requires the connector method to return bool.
                        result = (bool)methodInfo.Invoke(o, parameters);
                        resultXml = (string)parameters[3];
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown. Without a configured logger they go unrecorded and
                // the caller only sees false.
                if (GetLogger == null)
                    return result;

                GetLogger.RecordMessage("Connector::Transfer ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }
            return result;
        }
        
        /// <summary>
        /// A new Logger defaults to File, so the cast to FileLog holds. The log file goes to the
        /// user's temp directory, and the settings text from the config file is passed to
        /// Configure.
        /// </summary>
        private void SetupLogger(string logSettings)
        {
            var tempPath = Path.GetTempPath();
            _logger = new Logger();
            var fileLog = (FileLog)_logger.GetLogger();
            fileLog.FileName = LoggerFilename;
            fileLog.FileLocation = tempPath;

            
			fileLog.Configure(logSettings);

            GetLogger.RecordMessage("Start connector: " + tempPath, LogBase.MessageType.Info);
        }

        private void LoadConfigFile()
        {
            try
            {
                var xmlDoc = new XmlDocument();
                // Fixed path: assembly directory, a backslash, then the config file name.
                xmlDoc.Load(SystemUtils.AssemblyDirectory() + "\\" + ConfigFileName);
                
                var node = xmlDoc.DocumentElement;
                if (node == null) 
                    return;

                // Absolute XPath, so the config root element must be connector. If the node is
                // missing, loggerNode is null and the exception ends in the catch below.
                var loggerNode = node.SelectSingleNode("/connector/settings/loggersetting");
                if (loggerNode.InnerText.Length > 0)
                {
                    SetupLogger(loggerNode.InnerText);
                }

            }
            catch (Exception e)
            {
                // Errors raised before a logger exists, such as a missing config file, are dropped
                // without any record.
                if (GetLogger == null)
                    return;

                GetLogger.RecordMessage("Connector::LoadConfigFile ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(e, LogBase.MessageType.Error);
            }

        }  
    }
}
