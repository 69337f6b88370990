/*
 * Integration checks for the connector against a file-backed store of instances. The constructor
 * points ONGUARD_STORE at a fresh folder and writes LENELSRV.xml with a login, two badge types,
 * one access level, and one existing cardholder whose badge 555 is already active. Each test runs
 * commands through Host.Run and then reloads the store with Stored to see which instances were
 * created, replaced or removed. Counts of one remaining cardholder or badge therefore mean that
 * only the pre-filled record is left.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Dalladex.AccessConnector.Base;
using Dalladex.LenelConnector;
using Xunit;

namespace Dalladex.Tests
{
    /// <summary>
    /// Runs against the System.Management stand-in (stubs/Management), whose store of WMI instances
    /// for server LENELSRV each test fills first with badge types and access levels.
    /// </summary>
    public class LenelTests
    {
        private readonly string _store = Path.Combine(Path.GetTempPath(), "onguard-" + Path.GetRandomFileName());

        public LenelTests()
        {
            Directory.CreateDirectory(_store);
            // The variable is set before any command runs, so the connector reads and writes this
            // test's store.
            Environment.SetEnvironmentVariable("ONGUARD_STORE", _store);
            // Employee is badge type 1 and Guest is type 2, which
            // VisitorClassBadgeTypeCreatesVisitor uses to get a visitor. Cardholder 7 with badge
            // 555 makes card 555 count as held by an active badge.
            new XElement("server",
                new XElement("login", new XAttribute("user", "lenel"), new XAttribute("password", "onguard")),
                Instance("Lnl_BadgeType", "ID", "1", "Name", "Employee", "BadgeTypeClass", "0"),
                Instance("Lnl_BadgeType", "ID", "2", "Name", "Guest", "BadgeTypeClass", "2"),
                Instance("Lnl_AccessLevel", "ID", "10", "NAME", "Lobby"),
                Instance("Lnl_Cardholder", "ID", "7", "LASTNAME", "Other"),
                Instance("Lnl_Badge", "ID", "555", "PERSONID", "7", "TYPE", "1", "STATUS", "1"))
                .Save(Path.Combine(_store, "LENELSRV.xml"));
        }

        private static XElement Instance(string className, params string[] properties)
        {
            // Arguments are taken as name and value pairs that become child elements; with an odd
            // count the last name is dropped by the integer division.
            return new XElement("instance", new XAttribute("class", className),
                Enumerable.Range(0, properties.Length / 2).Select(i => new XElement(properties[2 * i], properties[2 * i + 1])));
        }

        private static string Settings(string badgeType = "Employee", string server = "LENELSRV", string password = "onguard")
        {
            // The field mappings name the record columns that Visitor fills. badgeType picks a
            // badge type by name, and server and password vary so the last test can make login
            // fail in two different ways.
            return "<settings><connectionsettings><servername>" + server + "</servername>" +
                   "<usecurrentuserscredentials>False</usecurrentuserscredentials><username>lenel</username>" +
                   "<password>" + password + "</password></connectionsettings><fieldmappings>" +
                   "<lenelrecordid>LenelId</lenelrecordid><lenelaccesslevel>Lobby</lenelaccesslevel>" +
                   "<lenelcardtype>" + badgeType + "</lenelcardtype><cardnumber>Badge</cardnumber><firstname>First</firstname>" +
                   "<middlename>Middle</middlename><lastname>Last</lastname><socialsecuritynumber>SSN</socialsecuritynumber>" +
                   "<enabledate>Start</enabledate><expirationdate>End</expirationdate><pin>Pin</pin></fieldmappings></settings>";
        }

        private static string Visitor(string lenelId, string badge)
        {
            // An empty lenelId means a new person. End maps to the badge's DEACTIVATE value, which
            // the add test expects in yyyyMMddHHmmss.ffffff form at midnight.
            return Host.Record("LenelId", lenelId, "Badge", badge, "First", "Ann", "Middle", "B", "Last", "Lee",
                "SSN", "123-45-6789", "Start", "2026-12-14", "End", "2026-12-15", "Pin", "9753");
        }

        private static CommandResult Run(AcsCommands command, string record, string settings = null)
        {
            return Host.Run(AcsTypes.Lenel, command, settings ?? Settings(), record);
        }

        /// <summary>The stored instances of a class, as property name to value.</summary>
        private XElement[] Stored(string className)
        {
            // The file is reloaded on every call, so assertions see the store exactly as the last
            // command left it.
            return XDocument.Load(Path.Combine(_store, "LENELSRV.xml")).Root.Elements("instance")
                .Where(i => (string)i.Attribute("class") == className).ToArray();
        }

        [Fact]
        public void AddVisitorCreatesCardholderAndBadge()
        {
            var result = Run(AcsCommands.AddVisitor, Visitor("", "1001"));

            Assert.Equal(CommandResultCodes.Success, result.ResultCode);
            XElement person = Stored("Lnl_Cardholder").Single(p => (string)p.Element("LASTNAME") == "Lee");
            Assert.Equal("123-45-6789", (string)person.Element("SSNO"));
            // The new person's ID is reported in the LenelId column so the caller can keep it for
            // later modifies and deletes.
            Assert.Equal((string)person.Element("ID"), result.Column("LenelId"));
            Assert.Equal("1001", result.Column("Badge"));
            // The badge ID is the card number from the record.
            XElement badge = Stored("Lnl_Badge").Single(b => (string)b.Element("ID") == "1001");
            Assert.Equal((string)person.Element("ID"), (string)badge.Element("PERSONID"));
            // The names Employee and Lobby resolve to badge type 1 and access level 10.
            Assert.Equal("1", (string)badge.Element("TYPE"));
            Assert.Equal("9753", (string)badge.Element("PIN"));
            Assert.StartsWith("20261215000000.000000", (string)badge.Element("DEACTIVATE"));
            Assert.Equal("10", (string)badge.Element("ACCESSLEVELID"));
        }

        [Fact]
        public void ModifyVisitorReplacesPersonAndBadge()
        {
            string firstId = Run(AcsCommands.AddVisitor, Visitor("", "1002")).Column("LenelId");

            var result = Run(AcsCommands.ModifyVisitor, Visitor(firstId, "1003"));

            Assert.Equal(CommandResultCodes.Success, result.ResultCode);
            // Modify makes a new person with a new ID and removes the old person and the old badge
            // 1002; the new badge 1003 points at the new person.
            Assert.NotEqual(firstId, result.Column("LenelId"));
            Assert.DoesNotContain(Stored("Lnl_Cardholder"), p => (string)p.Element("ID") == firstId);
            Assert.DoesNotContain(Stored("Lnl_Badge"), b => (string)b.Element("ID") == "1002");
            Assert.Equal(result.Column("LenelId"), (string)Stored("Lnl_Badge").Single(b => (string)b.Element("ID") == "1003").Element("PERSONID"));
        }

        [Fact]
        public void DeleteVisitorDeletesBadgeAndPerson()
        {
            string id = Run(AcsCommands.AddVisitor, Visitor("", "1004")).Column("LenelId");

            var result = Run(AcsCommands.DeleteVisitor, Visitor(id, "1004"));

            Assert.Equal(CommandResultCodes.Success, result.ResultCode);
            // Both the person id and the badge are reported empty so the caller clears them.
            Assert.Equal("", result.Column("LenelId"));
            Assert.Equal("", result.Column("Badge"));
            // Only cardholder 7 and badge 555 remain.
            Assert.Single(Stored("Lnl_Cardholder"));
            Assert.Single(Stored("Lnl_Badge"));
        }

        [Fact]
        public void GetBadgeIdColumnNameReturnsMappedCardColumn()
        {
            Assert.Equal("Badge", Run(AcsCommands.GetBadgeIdColumnName, Visitor("", "1")).ResultText);
        }

        [Fact]
        public void CardOnAnotherActiveBadgeOrNotNumericFailsAndChangesNothing()
        {
            // 555 is on an active badge, 12A is not numeric, and a delete with no person id and a
            // non-numeric card fails with UnknownError.
            Assert.Equal(CommandResultCodes.BadgeIdInUse, Run(AcsCommands.AddVisitor, Visitor("", "555")).ResultCode);
            Assert.Equal(CommandResultCodes.InvalidBadgeId, Run(AcsCommands.AddVisitor, Visitor("", "12A")).ResultCode);
            Assert.Equal(CommandResultCodes.UnknownError, Run(AcsCommands.DeleteVisitor, Visitor("", "12A")).ResultCode);

            // None of the three failures leaves a new instance behind.
            Assert.Single(Stored("Lnl_Cardholder"));
            Assert.Single(Stored("Lnl_Badge"));
        }

        [Fact]
        public void VisitorClassBadgeTypeCreatesVisitor()
        {
            var result = Run(AcsCommands.AddVisitor, Visitor("", "1005"), Settings(badgeType: "Guest"));

            Assert.Equal(CommandResultCodes.Success, result.ResultCode);
            // The Guest type creates one Lnl_Visitor whose ID is reported, and the cardholder list
            // keeps only the pre-filled person.
            Assert.Equal(result.Column("LenelId"), (string)Stored("Lnl_Visitor").Single().Element("ID"));
            Assert.Single(Stored("Lnl_Cardholder"));
        }

        [Fact]
        public void FailedBadgeAssignmentRemovesNewPerson()
        {
            // A badge type name that is not in the store makes badge assignment fail. The person
            // made just before it is removed again, and no id is reported.
            var result = Run(AcsCommands.AddVisitor, Visitor("", "1006"), Settings(badgeType: "Unknown"));

            Assert.Equal(CommandResultCodes.UnknownError, result.ResultCode);
            Assert.Equal("", result.Column("LenelId"));
            Assert.Single(Stored("Lnl_Cardholder"));
        }

        [Fact]
        public void SavedSettingsHoldNoClearPasswordAndStillLogIn()
        {
            // A command runs first so that DriverManager.Instance holds these settings before
            // writing them out.
            Run(AcsCommands.GetBadgeIdColumnName, Visitor("", "1"));
            string file = Path.Combine(_store, "saved.xml");
            DriverManager.Instance.WriteAccessManagerSettingsToLobbyTrackTmpFile(file);

            // The saved file must not contain the password in clear, and the settings element read
            // back from it must still log in when passed as settings.
            Assert.DoesNotContain("onguard", File.ReadAllText(file));
            string saved = XDocument.Load(file).Root.Element("settings").ToString();
            Assert.Equal(CommandResultCodes.Success, Run(AcsCommands.AddVisitor, Visitor("", "1007"), saved).ResultCode);
        }

        [Fact]
        public void LoginFailuresReportUnreachableServerAndRefusedCredentials()
        {
            // Each Run loads its settings into DriverManager.Instance, and Login is then called
            // directly to read which result code each login failure maps to.
            Run(AcsCommands.GetBadgeIdColumnName, Visitor("", "1"), Settings(server: "NOSUCHSRV"));
            Assert.Equal(CommandResultCodes.ConnectionTimeout, DriverManager.Instance.Login());

            Run(AcsCommands.GetBadgeIdColumnName, Visitor("", "1"), Settings(password: "wrong"));
            Assert.Equal(CommandResultCodes.Unauthorized, DriverManager.Instance.Login());
        }
    }
}
