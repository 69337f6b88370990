/*
 * Holds the outcome of one connector command and turns it into, or back from, a compact XML
 * element. Reset gives a fresh object an unknown command and an error result code, so a result
 * that is never filled in reads as a failure. WriteXmlNode writes the enums as integers and embeds
 * the nested DbColumnUpdates XML as is. ReadXmlNode expects the layout that WriteXmlNode produces.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace Dalladex.AccessConnector.Base
{
    [ComVisible(false)]
    public class CommandResult : BaseClass<CommandResult>
    {        
        /// <summary>
        /// Root element name that WriteXmlNode writes and GetXmlNodeName reports.
        /// </summary>
        private const string SaveTag = Constants.XmlNodeCommandResult;

        public AcsCommands Command { get; set; }
        public CommandResultCodes ResultCode { get; set; }
        public string ErrorMessage { get; set; }
        public string ResultText { get; set; }
        public DatabaseColumnUpdates DbColumnUpdates { get; set; }

        public CommandResult()
        {
            Reset();
        }

        public override string GetXmlNodeName()
        {
            return SaveTag;
        }

        /// <summary>
        /// Safe to call again on a used object: an existing DbColumnUpdates collection is cleared
        /// and kept rather than replaced.
        /// </summary>
        public void Reset()
        {
            Command = AcsCommands.Unknown;
            ResultCode = CommandResultCodes.UnknownError;
            ErrorMessage = string.Empty;
            ResultText = string.Empty;

            if (DbColumnUpdates == null)
                DbColumnUpdates = new DatabaseColumnUpdates();
            else
                DbColumnUpdates.Clear();
        }

        public override void Assign(CommandResult commandResult)
        {
            Command = commandResult.Command;
            ResultCode = commandResult.ResultCode;
            ErrorMessage = commandResult.ErrorMessage;
            ResultText = commandResult.ResultText;
            // Assigns the reference, so after Assign both objects point at the same
            // DbColumnUpdates object.
            DbColumnUpdates = commandResult.DbColumnUpdates;
        }

        public override string WriteXmlNode()
        {
            using (StringWriter stringWriter = new StringWriter())
            {
                // No indentation and no XML declaration, so the output can be embedded inside
                // another document.
                var xmlSettings = new XmlWriterSettings { Indent = false, OmitXmlDeclaration = true };

                using (var xmlWriter = XmlWriter.Create(stringWriter, xmlSettings))
                {
                    if (xmlWriter == null)
                        return String.Empty;

                    xmlWriter.WriteStartElement(SaveTag);
                    
                    // Enums are stored as their integer values, for example a command with value 3
                    // becomes <command>3</command>.
                    xmlWriter.WriteElementString(Constants.XmlNodeCommand, 
                        ((int)Command).ToString());

                    xmlWriter.WriteElementString(Constants.XmlNodeResultCode, 
                        ((int)ResultCode).ToString());

                    xmlWriter.WriteElementString(Constants.XmlNodeErrorMessage, 
                        ErrorMessage);
                    
                    xmlWriter.WriteElementString(Constants.XmlNodeResultText, 
                        ResultText);
                    
                    // WriteRaw inserts the nested XML without escaping it, so it becomes child
                    // elements of commandresult rather than text.
                    xmlWriter.WriteRaw(DbColumnUpdates.WriteXmlNode());

                    xmlWriter.WriteEndElement();

                    // Closing flushes the writer, so the StringWriter holds the complete element
                    // before it is read.
                    xmlWriter.Close();
                    return stringWriter.ToString();
                }
            }
        }

        public override void ReadXmlNode(XmlNode xmlNode)
        {
            if (xmlNode == null) 
                return;

            // Each child is found by a relative name under xmlNode. A missing element gives a null
            // node here, and Convert.ToInt32 needs an integer string.
            Command = (AcsCommands)Convert.ToInt32(xmlNode.SelectSingleNode(Constants.XmlNodeCommand).InnerText);

            ResultCode = (CommandResultCodes)Convert.ToInt32(xmlNode.SelectSingleNode(Constants.XmlNodeResultCode).InnerText);

            ErrorMessage = xmlNode.SelectSingleNode(Constants.XmlNodeErrorMessage).InnerText;

            ResultText = xmlNode.SelectSingleNode(Constants.XmlNodeResultText).InnerText;

            DbColumnUpdates = new DatabaseColumnUpdates();
            
            // The whole commandresult node is passed on, and the new collection reads its own part
            // from it.
            DbColumnUpdates.ReadXmlNode(xmlNode);
        }
    }
}
