/*
 * Supplies the shared helpers of the access connector: a file logger that appends a timestamped
 * line only when that severity is enabled, a lookup of the running assembly's folder and a program
 * name taken from it, and two BaseClass types that turn their data into XML text and read it back.
 * DatabaseColumnUpdates keeps column name and value pairs, and CardSourceProperties keeps a source
 * name with its list of column names. The enums give fixed integer codes for systems, commands and
 * results, because callers pass plain ints that are cast straight to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;
using System.Xml;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Dalladex.AccessConnector.Base
{
    /// <summary>
    /// Writes nothing until flags are turned on: the constructor disables every severity, so
    /// Configure or the flag properties must enable them first.
    /// </summary>
    [ComVisible(false)]
    public class FileLog : LogBase
    {
        #region Fields
        /// <summary>
        /// Fields
        /// </summary>
        private string _fileLocation = "";
        private string _fileName = "";
        #endregion

        #region Constructors
        /// <summary>
        /// Constructors
        /// </summary>
        public FileLog()
        {
            // C:\ already ends in a backslash, so the setter leaves it and the default file is
            // C:\test.log.
            this.FileLocation = "C:\\";
            this.FileName = "test.log";
            this.IsDebugEnabled = false;
            this.IsInfoEnabled = false;
            this.IsWarnEnabled = false;
            this.IsErrorEnabled = false;
            this.IsFatalEnabled = false;
        }
        #endregion

        #region Public Properties & Methods
        public string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                _fileName = value;
            }
        }
        public string FileLocation
        {
            get
            {
                return _fileLocation;
            }
            set
            {
                _fileLocation = value;
                // Adds a backslash only when the last one is not the final character, so C:\logs
                // becomes C:\logs\ and C:\logs\ stays as it is; an empty string stays empty
                // because both sides are -1, and null throws.
                if (_fileLocation.LastIndexOf("\\") != _fileLocation.Length - 1)
                {
                    _fileLocation += "\\";
                }
            }
        }

        /// <summary>
        /// Looks for single case-sensitive letters anywhere in settings, so "IDE" enables info,
        /// debug and error. It only turns flags on, never off, and has no letter for fatal, which
        /// only IsFatalEnabled sets; a null settings string throws.
        /// </summary>
        public void Configure(string settings)
        {
            
                if (settings.IndexOf('I') != -1)
                {
                    IsInfoEnabled = true;
                }
                if (settings.IndexOf('D') != -1)
                {
                    IsDebugEnabled = true;
                }
                if (settings.IndexOf('W') != -1)
                {
                    IsWarnEnabled = true;
                }
                if (settings.IndexOf('E') != -1)
                {
                    IsErrorEnabled = true;
                }
        }

        public bool IsDebugEnabled { get; set; }

        public bool IsInfoEnabled { get; set; }

        public bool IsWarnEnabled { get; set; }

        public bool IsErrorEnabled { get; set; }

        public bool IsFatalEnabled { get; set; }

        /// <summary>
        /// Only the exception's Message text is logged; its type and stack trace are dropped.
        /// </summary>
        public override void RecordMessage(Exception message, MessageType severity)
        {
            RecordMessage(message.Message, severity);
        }

        /// <summary>
        /// Each call opens the file, appends one line and closes it again, so no handle is held
        /// between calls.
        /// </summary>
        public override void RecordMessage(string message, MessageType severity)
        {
            // MessageType.Failure is gated by IsFatalEnabled; no other flag covers it.
            bool enabled = false;
            StreamWriter streamWriter = null;
            StringBuilder output = new StringBuilder();

            //Gather if we are enabled for message logging or not
            if ((severity == MessageType.Info && IsInfoEnabled) ||
                (severity == MessageType.Failure && IsFatalEnabled) ||
                (severity == MessageType.Warning && IsWarnEnabled) ||
                (severity == MessageType.Error && IsErrorEnabled) ||
                (severity == MessageType.Debug && IsDebugEnabled))
            {
                enabled = true;
            }

            //Exit if disabled
            if (!enabled)
            {
                return;
            }

            try
            {
                // OpenOrCreate with write access does not truncate, so the seek to the end below
                // is what makes writes append; without it a new line would overwrite the start of
                // an existing log.
                FileStream fs = new FileStream(_fileLocation+_fileName,
                  FileMode.OpenOrCreate, FileAccess.Write);
                streamWriter = new StreamWriter(fs);
                streamWriter.BaseStream.Seek(0, SeekOrigin.End);

                //construct log message
                output.Append(DateTime.Now.ToString()).Append("|")
                      .Append(severity.ToString()).Append("|")
                      .Append(message);

                // The line is local time, the severity's enum name and the text joined by pipes,
                // such as a timestamp followed by |Warning|Disk low.
                streamWriter.WriteLine(output.ToString());
                streamWriter.Flush();
            }
            catch (Exception)
            {
                // Logging failures are swallowed so that a bad path or a locked file never breaks
                // the caller's command.
                //Not much we can do if an error occurs during logging other
                // than exception
            }
            finally
            {
                if (streamWriter != null)
                {
                    // Closing the writer also closes the FileStream it wraps.
                    streamWriter.Close();
                }
            }
        }
        #endregion
    }

    [ComVisible(false)]
    public class SystemUtils
    {
        public static String AssemblyDirectory()
        {
            // CodeBase is a file URI; UriBuilder takes its path and UnescapeDataString turns
            // escapes such as %20 back into spaces, which the phrase checks in
            // GetParentProgramName depend on.
            String codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
            UriBuilder uri = new UriBuilder(codeBase);
            string path = Uri.UnescapeDataString(uri.Path);
            return System.IO.Path.GetDirectoryName(path);
        }

        public static string GetParentProgramName()
        {
            string temp = AssemblyDirectory().ToLower();
            // The phrases are tested in this order against the lowercased folder path, so the
            // first one found wins and a folder containing none of them gets the default name.
            if (temp.Contains("alpha track"))
                return "AlphaTrack";
            if (temp.Contains("alpha card"))
                return "AlphaCard"; 
            if (temp.Contains("id flow"))
                return "ID Flow"; 
            return "Lobby Track"; //default
        }
    }

    [ComVisible(false)]
    public class DataPair
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public DataPair( )
        {
        }

        public DataPair( string name, string value )
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// Returns only Name; Value does not appear in the text.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    [ComVisible(false)]
    public class DatabaseColumnUpdates : BaseClass<DatabaseColumnUpdates>
    {
        /// <summary>
        /// Holds at most one pair per name when filled through Add, while ReadXmlNode loads
        /// whatever the XML holds, duplicates included.
        /// </summary>
        private List<DataPair> ColumnUpdates { get; set; }

        public DatabaseColumnUpdates()
        {
            ColumnUpdates = new List<DataPair>();
        }

        public override string GetXmlNodeName()
        {
            return "dbcolumnupdate";
        }

        public override void Assign(DatabaseColumnUpdates databaseColumnUpdates)
        {
            // Takes the other object's list reference instead of copying it, so Add or Clear on
            // either object changes both until one of them runs ReadXmlNode.
            ColumnUpdates = databaseColumnUpdates.ColumnUpdates;
        }

        public override string WriteXmlNode()
        {
            using (StringWriter sw = new StringWriter())
            {
                // Fragment conformance is needed because the output is a run of sibling elements
                // with no root; a pair Phone/555 becomes <dbcolumnupdate
                // columnname="Phone">555</dbcolumnupdate>, and an empty list gives an empty
                // string.
                XmlWriterSettings settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment };

                using (XmlWriter writer = XmlWriter.Create(sw, settings))
                {
                    if (writer == null)
                        return string.Empty;

                    foreach (DataPair dp in ColumnUpdates)
                    {
                        writer.WriteStartElement(GetXmlNodeName());
                        writer.WriteAttributeString("columnname", dp.Name);
                        writer.WriteString(dp.Value);
                        writer.WriteEndElement();
                    }

                    // Closing flushes the writer's buffered output into sw before sw is read.
                    writer.Close();
                    return sw.ToString();
                }
            }
        }

        public override void ReadXmlNode(XmlNode xmlNode)
        {
            // The list is reset before the null checks, so a null node leaves the object empty
            // rather than keeping old pairs.
            ColumnUpdates = new List<DataPair>();

            if (xmlNode == null)
                return;

            // Selects direct child elements named dbcolumnupdate; each one must carry a columnname
            // attribute, or reading its Value throws.
            XmlNodeList nodeList = xmlNode.SelectNodes(GetXmlNodeName());

            if (nodeList == null)
                return;

            foreach (XmlNode node in nodeList)
            {
                ColumnUpdates.Add(new DataPair(node.Attributes["columnname"].Value, node.InnerText));
            }
        }

        public void Clear()
        {
            ColumnUpdates.Clear();
        }

        public void Add(string columnName, string columnValue)
        {
            if (string.IsNullOrEmpty(columnName))
                return;

            // Removing first turns Add into a replace: adding a name again swaps in the new value
            // and moves the pair to the end of the list.
            Remove(columnName);
            ColumnUpdates.Add(new DataPair(columnName, columnValue));
        }

        private void Remove(string columnName)
        {
            if (string.IsNullOrEmpty(columnName))
                return;

            // This placeholder has a null Name, so when no pair matches, the comparison below
            // fails against the non-empty columnName and nothing is removed. Only the first match
            // is taken.
            DataPair pair = new DataPair();
            foreach (DataPair dp in from dp in ColumnUpdates where dp.Name == columnName select dp)
            {
                pair = dp;
                break;
            }

            if (pair.Name == columnName)
                ColumnUpdates.Remove(pair);
        }
    }

    [ComVisible(false)]
    public class CardSourceProperties : BaseClass<CardSourceProperties>
    {
        #region Public Data Members
        // The key string that uniquely identifies the Card Source these properties belong to.
        public string CardSourceName { get; private set; }

        /// <summary>
        /// List of database column names this cardsource will contains.
        /// </summary>
        public List<string> CardSourceDatabaseFields { get; private set; }
        #endregion

        #region Constructors
        public CardSourceProperties()
        {
            CardSourceDatabaseFields = new List<string>();
        }

        #endregion //Constructors

        public override string GetXmlNodeName()
        {
            return "cardsourceproperties";
        }

        /// <summary>
        /// Shares the other object's column list rather than copying it.
        /// </summary>
        public override void Assign(CardSourceProperties cardSourceProperties)
        {
            CardSourceName = cardSourceProperties.CardSourceName;
            CardSourceDatabaseFields = cardSourceProperties.CardSourceDatabaseFields;
        }

        public override string WriteXmlNode()
        {
            using (StringWriter sw = new StringWriter())
            {
                // The output is one cardsourceproperties element holding a cardsourcename element,
                // followed by one databasecolumn element per entry in list order.
                XmlWriterSettings settings = new XmlWriterSettings
                                                 {
                                                     Indent = true,
                                                     OmitXmlDeclaration = true
                                                 };

                using (XmlWriter writer = XmlWriter.Create(sw, settings))
                {
                    if (writer == null)
                        return string.Empty;

                    //Write the parent node
                    writer.WriteStartElement(GetXmlNodeName());

                    //Add the cardsourcename element
                    writer.WriteElementString("cardsourcename", CardSourceName);

                    //Add database column elements
                    foreach (string databaseColumn in CardSourceDatabaseFields)
                    {
                        writer.WriteElementString("databasecolumn", databaseColumn);
                    }

                    // End the node  
                    writer.WriteEndElement();

                    writer.Close();
                    return sw.ToString();
                }
            }
        }

        public override void ReadXmlNode(XmlNode xmlNode)
        {
            // Unlike in DatabaseColumnUpdates, a null node keeps the current values.
            if (xmlNode == null)
                return;

            // xmlNode must be the cardsourceproperties element itself, since both names are
            // selected as its direct children; a missing cardsourcename child throws.
            CardSourceName = xmlNode.SelectSingleNode("cardsourcename").InnerText;

            XmlNodeList nodeList = xmlNode.SelectNodes("databasecolumn");
            if (nodeList == null)
                return;

            //Read the list
            CardSourceDatabaseFields = new List<string>();
            foreach (XmlNode node in nodeList)
            {
                CardSourceDatabaseFields.Add(node.InnerText);
            }
        }
    }

    /// <summary>
    /// The values are explicit because JAccessConnector casts incoming ints straight to these
    /// enums, and a cast int with no matching member is not rejected.
    /// </summary>
    public enum AcsCommands
    {
        Unknown = -1,
        AddVisitor = 0,
        ModifyVisitor = 1,
        DeleteVisitor = 2,
        GetBadgeIdColumnName = 3
    }

    public enum AcsTypes
    {
        Unknown = -1,
        Brivo = 0,
        Lenel = 1,
        ShiCCure = 2,
        Amag = 3,
        GE = 4,
        JohnsonControls = 5,
        S2 = 6,
        DSX = 7
    }

    /// <summary>
    /// Zero means success and every failure code is negative.
    /// </summary>
    public enum CommandResultCodes
    {
        Success = 0,
        UnknownError = -1,
        Unauthorized = -2,
        ConnectionTimeout = -3,
        InvalidBadgeId = -4,
        BadgeIdInUse = -5
    }
}
