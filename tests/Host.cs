/*
 * Plays the caller's part for the connector tests. Record builds record XML, Run hands settings
 * and record to JAccessConnector.ExecuteCommand with the enum values cast to int and parses the
 * returned XML into a CommandResult, and Column reads one column value back out of that result.
 */
using System.Linq;
using System.Xml;
using Dalladex.AccessConnector;
using Dalladex.AccessConnector.Base;

namespace Dalladex.Tests
{
    /// <summary>
    /// Does the host's part: builds record XML and calls JAccessConnector as the COM caller does.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// Takes its arguments as column name and value pairs, so it expects an even count. Only
        /// the values are XML-escaped; column names go into the attribute exactly as given.
        /// </summary>
        public static string Record(params string[] columnsAndValues)
        {
            string xml = "<recordvalues>";
            for (int i = 0; i < columnsAndValues.Length; i += 2)
                xml += "<databasecolumn columnname=\"" + columnsAndValues[i] + "\">" +
                       System.Security.SecurityElement.Escape(columnsAndValues[i + 1]) + "</databasecolumn>";
            return xml + "</recordvalues>";
        }

        public static CommandResult Run(AcsTypes acsType, AcsCommands command, string settingsXml, string recordXml, bool expected = true)
        {
            string resultXml = string.Empty;
            bool ok = new JAccessConnector().ExecuteCommand((int)acsType, (int)command, settingsXml, recordXml, ref resultXml);
            // The boolean outcome is checked before parsing, and the result XML is then read
            // either way, so a test that expects failure can still inspect what came back.
            Xunit.Assert.Equal(expected, ok);
            var doc = new XmlDocument();
            doc.LoadXml(resultXml);
            var result = new CommandResult();
            result.ReadXmlNode(doc.DocumentElement);
            return result;
        }

        /// <summary>The value the result reports for a column, or null when it reports none.</summary>
        public static string Column(this CommandResult result, string columnName)
        {
            var doc = new XmlDocument();
            // The updates are written as sibling elements, so they are wrapped in an r root to
            // parse. FirstOrDefault gives null for an absent column, which callers tell apart from
            // an empty value.
            doc.LoadXml("<r>" + result.DbColumnUpdates.WriteXmlNode() + "</r>");
            return doc.DocumentElement.ChildNodes.Cast<XmlNode>()
                .Where(n => n.Attributes["columnname"].Value == columnName)
                .Select(n => n.InnerText).FirstOrDefault();
        }
    }
}
