/*
 * Checks the shared connector base types: a CommandResult written to XML and read back, a column
 * value looked up in record XML, repeated column updates collapsed to one value per column,
 * FileLog levels switched on from a letter string, and system enum values mapped to names. Each
 * test builds its input inline and uses Load to turn XML text into a document before asserting on
 * it.
 */
using System.IO;
using System.Xml;
using Dalladex.AccessConnector.Base;
using Xunit;

namespace Dalladex.Tests
{
    public class BaseTests
    {
        /// <summary>
        /// LoadXml throws on malformed text, so a bad fixture string fails the test here rather
        /// than in a later assertion.
        /// </summary>
        private static XmlDocument Load(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        [Fact]
        public void CommandResultRoundTripsThroughXmlWithColumnUpdates()
        {
            var result = new CommandResult
            {
                Command = AcsCommands.ModifyVisitor,
                ResultCode = CommandResultCodes.BadgeIdInUse,
                ErrorMessage = "in use",
                ResultText = "text"
            };
            result.DbColumnUpdates.Add("CardId", "1234");
            // An empty value sits beside a non-empty one so the comparison below covers both
            // kinds.
            result.DbColumnUpdates.Add("RecordId", "");

            var read = new CommandResult();
            // WriteXmlNode gives XML text, which is parsed again and its root handed to
            // ReadXmlNode, the same path Host.Run takes with connector results.
            read.ReadXmlNode(Load(result.WriteXmlNode()).DocumentElement);

            Assert.Equal(AcsCommands.ModifyVisitor, read.Command);
            Assert.Equal(CommandResultCodes.BadgeIdInUse, read.ResultCode);
            Assert.Equal("in use", read.ErrorMessage);
            Assert.Equal("text", read.ResultText);
            // The column updates are compared by their written XML, so both entries and their
            // order must come through the round trip unchanged.
            Assert.Equal(result.DbColumnUpdates.WriteXmlNode(), read.DbColumnUpdates.WriteXmlNode());
        }

        [Fact]
        public void GetRecordColumnValueMatchesByColumnName()
        {
            var doc = Load("<recordvalues><databasecolumn columnname=\"First\">Ann</databasecolumn>" +
                           "<databasecolumn columnname=\"Last\">Lee</databasecolumn></recordvalues>");

            Assert.Equal("Lee", Utilities.GetRecordColumnValue(doc, "Last"));
            // The same lookup, called as an extension method on the document.
            Assert.Equal("Ann", doc.GetRecordColumnValue("First"));
            // A missing column name and an empty one both give an empty string, not null.
            Assert.Equal("", Utilities.GetRecordColumnValue(doc, "Missing"));
            Assert.Equal("", Utilities.GetRecordColumnValue(doc, ""));
        }

        [Fact]
        public void ColumnUpdatesKeepOneValuePerColumn()
        {
            var updates = new DatabaseColumnUpdates();
            updates.Add("CardId", "1");
            updates.Add("Other", "x");
            // Adding CardId again replaces its value and places it after Other, which is why the
            // second node below holds 2.
            updates.Add("CardId", "2");
            // An entry with an empty column name is dropped, so the count below is two and not
            // three.
            updates.Add("", "ignored");

            // The updates are written as sibling elements with no root, so they are wrapped in an
            // r element before parsing.
            var nodes = Load("<r>" + updates.WriteXmlNode() + "</r>").DocumentElement.ChildNodes;
            Assert.Equal(2, nodes.Count);
            Assert.Equal("Other", nodes[0].Attributes["columnname"].Value);
            Assert.Equal("2", nodes[1].InnerText);
        }

        [Fact]
        public void FileLogWritesOnlyTheLevelsConfigureSwitchesOn()
        {
            // A random folder for each run keeps this log file apart from the files of earlier
            // runs.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            var log = new FileLog { FileLocation = folder, FileName = "levels.log" };
            // The letters W and E switch on warnings and errors only, so info and debug stay off,
            // as the four checks below expect.
            log.Configure("WE");

            Assert.False(log.IsInfoEnabled);
            Assert.False(log.IsDebugEnabled);
            Assert.True(log.IsWarnEnabled);
            Assert.True(log.IsErrorEnabled);

            // The info message must not reach the file, while the error message is written after
            // its level between bar separators.
            log.RecordMessage("dropped", LogBase.MessageType.Info);
            log.RecordMessage("kept", LogBase.MessageType.Error);
            string text = File.ReadAllText(Path.Combine(folder, "levels.log"));
            Assert.DoesNotContain("dropped", text);
            Assert.Contains("|Error|kept", text);
        }

        [Fact]
        public void AcsNameOfDsxIsDsxAndUnknownIsEmpty()
        {
            Assert.Equal("Dsx", Utilities.GetAcsName(AcsTypes.DSX));
            Assert.Equal("S2", Utilities.GetAcsName(AcsTypes.S2));
            // Unknown has no name and maps to an empty string.
            Assert.Equal("", Utilities.GetAcsName(AcsTypes.Unknown));
        }
    }
}
