using System.IO;
using System.Linq;
using Dalladex.AccessConnector.Base;
using Xunit;

namespace Dalladex.Tests
{
    public class DsxTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so every test starts with its own empty
        /// folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "dsx-" + Path.GetRandomFileName());

        public DsxTests()
        {
            Directory.CreateDirectory(_folder);
        }

        private string Settings()
        {
            // dsxlocation 1 and dsxuniqueidudf 2 appear in each script's first line as L1 and U2,
            // followed by the value of the RecId column. importfilefolder points the connector at
            // this test's folder.
            return "<settings><fieldmappings><uniqueid>RecId</uniqueid><dsxuniqueidudf>2</dsxuniqueidudf>" +
                   "<dsxlocation>1</dsxlocation><dsxaccesslevel>Visitors</dsxaccesslevel><cardcode>Badge</cardcode>" +
                   "<cardnumber>CardNo</cardnumber><firstname>First</firstname><lastname>Last</lastname>" +
                   "<company>Firm</company><isvisitor>True</isvisitor><startdate>Start</startdate>" +
                   "<enddate>End</enddate><pin>Pin</pin></fieldmappings>" +
                   "<importfilefolder>" + _folder + "</importfilefolder></settings>";
        }

        private static string Visitor(string badge, string pin = "1234")
        {
            // RecId 77 supplies the unique id that opens every script.
            return Host.Record("RecId", "77", "Badge", badge, "CardNo", "5", "First", "Ann", "Last", "Lee",
                "Firm", "Acme", "Start", "01/02/2026", "End", "01/03/2026", "Pin", pin);
        }

        private CommandResult Run(AcsCommands command, string record)
        {
            return Host.Run(AcsTypes.DSX, command, Settings(), record);
        }

        private string[] ImportFiles()
        {
            // Only file names are returned, sorted, so the expected arrays compare without folder
            // paths or the directory's listing order.
            return Directory.GetFiles(_folder).Select(Path.GetFileName).OrderBy(f => f).ToArray();
        }

        [Fact]
        public void AddVisitorWritesImportScriptAndReportsCardCode()
        {
            var result = Run(AcsCommands.AddVisitor, Visitor("1234"));

            Assert.Equal(CommandResultCodes.Success, result.ResultCode);
            Assert.Equal("1234", result.Column("Badge"));
            // In an empty folder the first script is numbered 1.
            Assert.Equal(new[] { "^Imp1.txt" }, ImportFiles());
            string script = File.ReadAllText(Path.Combine(_folder, "^Imp1.txt"));
            // Each field value is written between carets and followed by three more, as in ^77^^^.
            Assert.StartsWith("I L1 U2 ^77^^^", script);
            Assert.Contains("F FName ^Ann^^^", script);
            // The isvisitor setting True is written as 1.
            Assert.Contains("F Visitor ^1^^^", script);
            Assert.Contains("T Cards", script);
            Assert.Contains("F Code ^1234^^^", script);
            Assert.Contains("F AddAcl ^Visitors^^^", script);
        }

        [Fact]
        public void ModifyVisitorDeletesThenRewritesNamesAndCardCode()
        {
            var result = Run(AcsCommands.ModifyVisitor, Visitor("1234"));
            Assert.Equal(CommandResultCodes.Success, result.ResultCode);
            string[] lines = File.ReadAllLines(Path.Combine(_folder, "^Imp1.txt"));
            // Modify writes a D line after the header and then writes the names again, so the
            // company line must come after the D.
            int delete = System.Array.IndexOf(lines, "D");
            Assert.True(delete > 0 && lines.Skip(delete).Contains("F Company ^Acme^^^"));
            Assert.Contains("F Code ^1234^^^", lines);
        }

        [Fact]
        public void DeleteVisitorWritesDeleteScriptAndClearsCardCode()
        {
            var result = Run(AcsCommands.DeleteVisitor, Visitor("1234"));

            Assert.Equal(CommandResultCodes.Success, result.ResultCode);
            // The card code column comes back empty so the caller forgets the card.
            Assert.Equal("", result.Column("Badge"));
            string[] lines = File.ReadAllLines(Path.Combine(_folder, "^Imp1.txt"));
            // A delete script holds only the header, the Names table with first and last name, and
            // D. Blank lines are filtered out before the comparison.
            Assert.Equal(new[] { "I L1 U2 ^77^^^", "T Names", "F FName ^Ann^^^", "F LName ^Lee^^^", "D" },
                lines.Where(l => l.Length > 0).ToArray());
        }

        [Fact]
        public void GetBadgeIdColumnNameReturnsMappedCardCodeColumn()
        {
            var result = Run(AcsCommands.GetBadgeIdColumnName, Visitor("1234"));

            Assert.Equal(CommandResultCodes.Success, result.ResultCode);
            Assert.Equal("Badge", result.ResultText);
        }

        [Fact]
        public void AddWithoutCardCodeOrDeleteWithoutUniqueIdFailsAndWritesNothing()
        {
            // An empty card code makes the add fail without writing a file, while the card code
            // column is still reported, as empty.
            var result = Run(AcsCommands.AddVisitor, Visitor(""));

            Assert.Equal(CommandResultCodes.UnknownError, result.ResultCode);
            Assert.Equal("", result.Column("Badge"));
            Assert.Empty(ImportFiles());

            result = Run(AcsCommands.DeleteVisitor, Host.Record("RecId", "", "Badge", "1234", "Last", "Lee"));
            Assert.Equal(CommandResultCodes.UnknownError, result.ResultCode);
            // Without a unique id the delete reports no badge column at all, so the lookup gives
            // null rather than an empty string.
            Assert.Null(result.Column("Badge"));
            Assert.Empty(ImportFiles());
        }

        [Fact]
        public void EmptyOrMalformedRecordValuesSendNothingOfTheCommandBefore()
        {
            Run(AcsCommands.AddVisitor, Visitor("1234"));

            // Neither the empty record nor the malformed one below adds a file; the single file
            // left is the one from the add above.
            Run(AcsCommands.DeleteVisitor, "");
            Assert.Single(ImportFiles());

            Host.Run(AcsTypes.DSX, AcsCommands.DeleteVisitor, Settings(), "<recordvalues>", expected: false);
            Assert.Single(ImportFiles());
        }

        [Fact]
        public void ImportFileNumberFollowsHighestNumberedFile()
        {
            // With files numbered 2 and 9 plus one with a non-numeric suffix, the next script is
            // one past the highest number, 10, and the non-numeric name is passed over.
            foreach (string name in new[] { "^Imp2.txt", "^Imp9.txt", "^ImpOld.txt" })
                File.WriteAllText(Path.Combine(_folder, name), "");

            Run(AcsCommands.AddVisitor, Visitor("1234"));

            Assert.Contains("^Imp10.txt", ImportFiles());
        }

        [Fact]
        public void FieldValuesAreWrappedWithoutCaretsOrLineBreaks()
        {
            // The PIN 12^3 followed by a line break is written as 1234, with the caret and the
            // line break removed so that neither ends the field or the line early.
            Run(AcsCommands.AddVisitor, Visitor("1234", "12^3\r\n4"));

            Assert.Contains("F PIN ^1234^^^", File.ReadAllLines(Path.Combine(_folder, "^Imp1.txt")));
        }
    }
}
