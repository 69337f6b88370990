/*
 * Integration checks for the XML-RPC connector. A fixture starts an in-process server with one
 * account holding one group, one custom field and nine cards. Each test sends a command through
 * Host.Run and then inspects the server's account state directly. Every test shares that one
 * server through IClassFixture, so each uses its own record id and its own card from the pool, and
 * its results do not depend on the order in which tests run. Calls, the server's list of method
 * names received, lets the last test count account lookups.
 */
using System;
using System.Linq;
using CookComputing.XmlRpc;
using Dalladex.AccessConnector.Base;
using Dalladex.BrivoConnector;
using Dalladex.Stubs.Brivo;
using Xunit;

namespace Dalladex.Tests
{
    /// <summary>
    /// Starts the Brivo web service stand-in (stubs/BrivoServer) on the port that the brivo-config.xml
    /// of the build that runs here names.
    /// </summary>
    public sealed class BrivoServerFixture : IDisposable
    {
        /// <summary>
        /// Card values are 4051 followed by 1 to 9, giving 40511 to 40519. The user and password
        /// must match what Settings sends by default, because the fault test depends on only the
        /// password differing.
        /// </summary>
        public readonly BrivoServer Server = new BrivoServer(8612,
            "<brivo user='brivo-admin' password='brivo-secret'><account id='1001'>" +
            "<group id='2001' name='Visitors'/><customfield id='3001'/>" +
            string.Concat(Enumerable.Range(1, 9).Select(i => "<card id='400" + i + "' value='4051" + i + "'/>")) +
            "</account></brivo>");

        /// <summary>
        /// xUnit builds the fixture once for the class and disposes it after the last test, which
        /// stops the server.
        /// </summary>
        public BrivoServerFixture()
        {
            Server.Start();
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    public class BrivoTests : IClassFixture<BrivoServerFixture>
    {
        private readonly BrivoServer _server;

        public BrivoTests(BrivoServerFixture fixture)
        {
            _server = fixture.Server;
        }

        /// <summary>
        /// Every test works on the single account that the fixture configured.
        /// </summary>
        private Account Account
        {
            get { return _server.Accounts[0]; }
        }

        /// <summary>
        /// The group name and id match group 2001 on the server, and the mapping names the record
        /// columns that Visitor fills. An empty account id makes the connector look the account up
        /// through the server; the last test passes 1001 to skip that lookup.
        /// </summary>
        private static string Settings(string password = "brivo-secret", string accountId = "")
        {
            return "<settings><data><connection><username>brivo-admin</username><password>" + password + "</password>" +
                   "<accountid>" + accountId + "</accountid><group><name>Visitors</name><id>2001</id></group></connection>" +
                   "<mapping><group><recordid>RecId</recordid><cardnumber>Badge</cardnumber><firstname>First</firstname>" +
                   "<lastname>Last</lastname><enabledate>Start</enabledate><expirationdate>End</expirationdate>" +
                   "<pin>Pin</pin></group></mapping></data></settings>";
        }

        /// <summary>
        /// Start and end fall one and two days after now, in the sortable "s" format, so both parse
        /// as dates.
        /// </summary>
        private static string Visitor(string recordId, string badge, string lastName = "Lee")
        {
            return Host.Record("RecId", recordId, "Badge", badge, "First", "Ann", "Last", lastName,
                "Start", DateTime.Now.AddDays(1).ToString("s"), "End", DateTime.Now.AddDays(2).ToString("s"), "Pin", "2468");
        }

        /// <summary>
        /// Host.Run also asserts that ExecuteCommand returned true.
        /// </summary>
        private static CommandResult Run(AcsCommands command, string record, string settings = null)
        {
            return Host.Run(AcsTypes.Brivo, command, settings ?? Settings(), record);
        }

        private User UserOf(string recordId)
        {
            // Gives null when no user carries the record id, which the delete and failure tests
            // rely on.
            lock (_server.Accounts)
                return Account.Users.SingleOrDefault(u => u.ExternalId == recordId);
        }

        private Card CardOf(string value)
        {
            // Single throws unless exactly one pool card has the value.
            return Account.Cards.Single(c => c.Value == value);
        }

        [Fact]
        public void AddVisitorCreatesUserWithGroupAndFreeCard()
        {
            var result = Run(AcsCommands.AddVisitor, Visitor("R1", "40511"));

            Assert.Equal(CommandResultCodes.Success, result.ResultCode);
            Assert.Equal("40511", result.Column("Badge"));
            User user = UserOf("R1");
            Assert.Equal("Lee", user.Fields["last_name"]);
            Assert.Equal("2468", user.Fields["pin"]);
            Assert.IsType<DateTime>(user.Fields["expires"]);
            // group_ids comes back as an array of XML-RPC structs, and the first struct's value
            // must be the configured group id.
            Assert.Equal("2001", ((XmlRpcStruct)((object[])user.Fields["group_ids"])[0])["value"]);
            // The requested pool card is bound to the new user's id.
            Assert.Equal(user.Id, CardOf("40511").UserId);
        }

        [Fact]
        public void ModifyVisitorDeletesAndCreatesUserAgain()
        {
            Assert.Equal(CommandResultCodes.Success, Run(AcsCommands.AddVisitor, Visitor("R2", "40512")).ResultCode);
            // The first id is kept so the test can show that the user was replaced rather than
            // edited.
            string firstId = UserOf("R2").Id;

            var result = Run(AcsCommands.ModifyVisitor, Visitor("R2", "40512", "Lee-Smith"));

            Assert.Equal(CommandResultCodes.Success, result.ResultCode);
            User user = UserOf("R2");
            // A different id shows that modify deleted the user and created a new one, and the new
            // one carries the changed last name and the same card.
            Assert.NotEqual(firstId, user.Id);
            Assert.Equal("Lee-Smith", user.Fields["last_name"]);
            Assert.Equal(user.Id, CardOf("40512").UserId);
        }

        [Fact]
        public void DeleteVisitorDeletesUserAndFreesCard()
        {
            Run(AcsCommands.AddVisitor, Visitor("R3", "40513"));

            var result = Run(AcsCommands.DeleteVisitor, Visitor("R3", "40513"));

            Assert.Equal(CommandResultCodes.Success, result.ResultCode);
            // The badge column comes back empty so the caller clears its copy of the card.
            Assert.Equal("", result.Column("Badge"));
            Assert.Null(UserOf("R3"));
            // The card stays in the pool but no longer points at any user.
            Assert.Null(CardOf("40513").UserId);
        }

        [Fact]
        public void GetBadgeIdColumnNameReturnsMappedCardColumn()
        {
            Assert.Equal("Badge", Run(AcsCommands.GetBadgeIdColumnName, Visitor("R0", "1")).ResultText);
        }

        [Fact]
        public void CardOutsidePoolOrTakenCreatesNoUser()
        {
            // 99999 is not one of the nine pool cards, so it is rejected as invalid and no user is
            // made.
            var result = Run(AcsCommands.AddVisitor, Visitor("R4", "99999"));
            Assert.Equal(CommandResultCodes.InvalidBadgeId, result.ResultCode);
            Assert.Equal("", result.Column("Badge"));
            Assert.Null(UserOf("R4"));

            Run(AcsCommands.AddVisitor, Visitor("R5", "40515"));
            // R5 now holds 40515, so a second user asking for it is refused and not created.
            result = Run(AcsCommands.AddVisitor, Visitor("R6", "40515"));
            Assert.Equal(CommandResultCodes.BadgeIdInUse, result.ResultCode);
            Assert.Null(UserOf("R6"));
        }

        [Fact]
        public void BlankCardOrUnreadableDateCreatesNoUserAndFails()
        {
            Assert.Equal(CommandResultCodes.Success, Run(AcsCommands.AddVisitor, Visitor("R9", "40519")).ResultCode);

            // After the failed modify with a blank card, R9 no longer exists: the old user was
            // removed even though no new one could be made.
            Assert.Equal(CommandResultCodes.UnknownError, Run(AcsCommands.ModifyVisitor, Visitor("R9", "")).ResultCode);
            Assert.Null(UserOf("R9"));

            // The start value does not parse as a date, so the add fails and no user is created.
            var result = Run(AcsCommands.AddVisitor, Host.Record("RecId", "R10", "Badge", "40519", "Last", "Lee", "Start", "2026-31-12"));
            Assert.Equal(CommandResultCodes.UnknownError, result.ResultCode);
            Assert.Null(UserOf("R10"));
        }

        [Fact]
        public void EmptyOrMalformedRecordValuesSendNothingOfTheCommandBefore()
        {
            Run(AcsCommands.AddVisitor, Visitor("R11", "40516"));

            // An empty record string still makes ExecuteCommand return true, and the user added
            // above is left in place.
            Run(AcsCommands.DeleteVisitor, "");
            Assert.NotNull(UserOf("R11"));

            // An unclosed root element makes ExecuteCommand return false, yet the result it
            // returns still parses, and no delete reaches the server.
            Host.Run(AcsTypes.Brivo, AcsCommands.DeleteVisitor, Settings(), "<recordvalues>", expected: false);
            Assert.NotNull(UserOf("R11"));
        }

        [Fact]
        public void FaultAnswerReachesErrorMessage()
        {
            // A wrong password makes the server answer with a fault, and the fault's text becomes
            // the result's error message.
            var result = Run(AcsCommands.AddVisitor, Visitor("R7", "40517"), Settings(password: "wrong"));

            Assert.NotEqual(CommandResultCodes.Success, result.ResultCode);
            Assert.Equal("Invalid user name or password", result.ErrorMessage);
            Assert.Null(UserOf("R7"));
        }

        [Fact]
        public void FirstAccountIsLookedUpOnceAndGivenAccountNotAtAll()
        {
            // The count is taken relative to before, since the server is shared and other tests
            // may already have asked for accounts.
            int before = _server.Calls.Count(c => c == "list_accounts");
            Run(AcsCommands.AddVisitor, Visitor("R8", "40518"));
            // With an empty account id the connector asks for the account list exactly once.
            Assert.Equal(before + 1, _server.Calls.Count(c => c == "list_accounts"));

            // With account 1001 given in the settings no further lookup is made, yet the delete
            // still finds and removes R8.
            Run(AcsCommands.DeleteVisitor, Visitor("R8", "40518"), Settings(accountId: "1001"));
            Assert.Equal(before + 1, _server.Calls.Count(c => c == "list_accounts"));
            Assert.Null(UserOf("R8"));
        }
    }
}
