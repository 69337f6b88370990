/*
 * Integration tests for the S2 connector. S2ServerFixture starts one S2Server on a loopback port,
 * and every test in S2Tests shares it. Each test runs connector commands through Host.Run, using a
 * settings XML that points at that port. It then checks the server by calling the NetBox API
 * directly over HTTP. Because the server and its counters live for the whole class, persons from
 * earlier tests remain, so tests use distinct badge numbers and compare ids and counts relative to
 * earlier values rather than to fixed numbers.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Dalladex.AccessConnector.Base;
using Dalladex.S2Connector;
using Dalladex.Stubs.S2;
using Xunit;

namespace Dalladex.Tests
{
    /// <summary>Starts the NetBox API stand-in (stubs/S2Server) on a free port of 127.0.0.1.</summary>
    public sealed class S2ServerFixture : IDisposable
    {
        public readonly int Port;
        public readonly S2Server Server;

        public S2ServerFixture()
        {
            // Binding port 0 makes the OS choose a free port; the probe is stopped right away so
            // S2Server can bind that same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The credentials must match the defaults in Settings() and the login in GetPerson,
            // the level list is what AccessLevelListComesFromServer expects, and the card format
            // matches the s2cardformat mapping.
            Server = new S2Server(Port, "admin", "s2-secret", new[] { "Visitors", "Lobby" }, new[] { "26 bit Wiegand" });
            Server.Start();
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    public class S2Tests : IClassFixture<S2ServerFixture>
    {
        private readonly S2ServerFixture _fixture;

        public S2Tests(S2ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// The fieldMappings tie S2 fields to the record column names that Visitor fills (S2Id,
        /// Badge, Hotstamp, First, Middle, Last, Start, End). Values are joined in without
        /// escaping, so password and accessLevel must not contain XML markup characters.
        /// </summary>
        private string Settings(string password = "s2-secret", string accessLevel = "Visitors")
        {
            return "<settings><connectionsettings><ipaddress>127.0.0.1</ipaddress><username>admin</username>" +
                   "<password>" + password + "</password><port>" + _fixture.Port + "</port></connectionsettings>" +
                   "<fieldMappings><s2recordid>S2Id</s2recordid><s2accesslevel>" + accessLevel + "</s2accesslevel>" +
                   "<s2cardformat>26 bit Wiegand</s2cardformat><encodedcardnumber>Badge</encodedcardnumber>" +
                   "<cardid>Hotstamp</cardid><firstname>First</firstname><middlename>Middle</middlename>" +
                   "<lastname>Last</lastname><activationdate>Start</activationdate><expirationdate>End</expirationdate>" +
                   "</fieldMappings></settings>";
        }

        /// <summary>
        /// An empty s2Id means the person does not exist yet. The hotstamp is built from the badge,
        /// so badge "1001" gives "H1001", which AddVisitorCreatesPersonWithCredential checks.
        /// </summary>
        private static string Visitor(string s2Id, string badge, string lastName = "Lee")
        {
            return Host.Record("S2Id", s2Id, "Badge", badge, "Hotstamp", "H" + badge, "First", "Ann",
                "Middle", "B", "Last", lastName, "Start", "2026-12-14", "End", "2026-12-15");
        }

        private CommandResult Run(AcsCommands command, string record, string settings = null)
        {
            // Passing null settings selects the default Settings(): right password and the
            // "Visitors" level.
            return Host.Run(AcsTypes.S2, command, settings ?? Settings(), record);
        }

        /// <summary>Asks the stand-in for a person through its own API: the DETAILS node, or null.</summary>
        private XmlNode GetPerson(string personId)
        {
            // The sessionid attribute of the Login answer must be sent on the later commands.
            // Logging out afterwards keeps this helper from leaving a session open on the shared
            // server.
            string session = Post("<NETBOX-API><COMMAND name=\"Login\" num=\"1\"><PARAMS><USERNAME>admin</USERNAME>" +
                                  "<PASSWORD>s2-secret</PASSWORD></PARAMS></COMMAND></NETBOX-API>")
                .DocumentElement.GetAttribute("sessionid");
            XmlDocument answer = Post("<NETBOX-API sessionid=\"" + session + "\"><COMMAND name=\"GetPerson\" num=\"1\">" +
                                      "<PARAMS><PERSONID>" + personId + "</PERSONID></PARAMS></COMMAND></NETBOX-API>");
            Post("<NETBOX-API sessionid=\"" + session + "\"><COMMAND name=\"Logout\" num=\"1\"/></NETBOX-API>");
            // The XPath only matches a response whose CODE is SUCCESS, so an unknown or deleted
            // person yields null, which the delete and rollback tests rely on.
            return answer.SelectSingleNode("NETBOX/RESPONSE[CODE='SUCCESS']/DETAILS");
        }

        private XmlDocument Post(string command)
        {
            using (var client = new WebClient())
            {
                var doc = new XmlDocument();
                // The whole NetBox command travels as the APIcommand form field of a POST to
                // /goforms/nbapi.
                doc.LoadXml(client.UploadString("http://127.0.0.1:" + _fixture.Port + "/goforms/nbapi", "APIcommand=" + command));
                return doc;
            }
        }

        [Fact]
        public void AddVisitorCreatesPersonWithCredential()
        {
            var result = Run(AcsCommands.AddVisitor, Visitor("", "1001"));

            Assert.Equal(CommandResultCodes.Success, result.ResultCode);
            Assert.Equal("1001", result.Column("Badge"));
            XmlNode person = GetPerson(result.Column("S2Id"));
            Assert.Equal("Lee", person["LASTNAME"].InnerText);
            Assert.Equal("B", person["MIDDLENAME"].InnerText);
            Assert.Equal("2026-12-15", person["EXPDATE"].InnerText);
            Assert.Equal("Visitors", person.SelectSingleNode("ACCESSLEVELS/ACCESSLEVEL").InnerText);
            Assert.Equal("1001", person.SelectSingleNode("ACCESSCARDS/ACCESSCARD/ENCODEDNUM").InnerText);
            Assert.Equal("H1001", person.SelectSingleNode("ACCESSCARDS/ACCESSCARD/HOTSTAMP").InnerText);
        }

        [Fact]
        public void ModifyVisitorChangesExistingPersonAndAddsMissingOne()
        {
            string id = Run(AcsCommands.AddVisitor, Visitor("", "1002")).Column("S2Id");

            var result = Run(AcsCommands.ModifyVisitor, Visitor(id, "1002", "Lee-Smith"));
            Assert.Equal(CommandResultCodes.Success, result.ResultCode);
            Assert.Equal(id, result.Column("S2Id"));
            XmlNode person = GetPerson(id);
            Assert.Equal("Lee-Smith", person["LASTNAME"].InnerText);
            // Modifying with the same badge must not add a second card.
            Assert.Single(person.SelectNodes("ACCESSCARDS/ACCESSCARD"));

            // Id 999999 is not on the server, so ModifyVisitor is expected to create a new person
            // and return a different id.
            result = Run(AcsCommands.ModifyVisitor, Visitor("999999", "1003"));
            Assert.Equal(CommandResultCodes.Success, result.ResultCode);
            Assert.NotEqual("999999", result.Column("S2Id"));
            Assert.NotNull(GetPerson(result.Column("S2Id")));
        }

        [Fact]
        public void DeleteVisitorRemovesPersonAndClearsColumns()
        {
            string id = Run(AcsCommands.AddVisitor, Visitor("", "1004")).Column("S2Id");

            var result = Run(AcsCommands.DeleteVisitor, Visitor(id, "1004"));

            Assert.Equal(CommandResultCodes.Success, result.ResultCode);
            Assert.Equal("", result.Column("Badge"));
            Assert.Equal("", result.Column("S2Id"));
            Assert.Null(GetPerson(id));
        }

        [Fact]
        public void GetBadgeIdColumnNameReturnsEncodedCardNumberColumn()
        {
            Assert.Equal("Badge", Run(AcsCommands.GetBadgeIdColumnName, Visitor("", "1")).ResultText);
        }

        [Fact]
        public void WrongPasswordFailsWithoutAddingPerson()
        {
            // Ids come back as consecutive integers. If this add gets 17, the next successful add
            // must get 18, which proves the failed login used up no id.
            int before = int.Parse(Run(AcsCommands.AddVisitor, Visitor("", "1005")).Column("S2Id"));

            var result = Run(AcsCommands.AddVisitor, Visitor("", "1006"), Settings(password: "wrong"));

            Assert.Equal(CommandResultCodes.UnknownError, result.ResultCode);
            Assert.Equal("", result.Column("S2Id"));
            Assert.Equal(before + 1, int.Parse(Run(AcsCommands.AddVisitor, Visitor("", "1006")).Column("S2Id")));
        }

        [Fact]
        public void EachCommandLogsInOnceAndLogsOut()
        {
            // Logins is cumulative across tests, so only the increase is checked: one per Run,
            // including GetBadgeIdColumnName.
            int logins = _fixture.Server.Logins;

            Run(AcsCommands.AddVisitor, Visitor("", "1007"));
            Run(AcsCommands.GetBadgeIdColumnName, Visitor("", "1007"));

            Assert.Equal(logins + 2, _fixture.Server.Logins);
            Assert.Equal(0, _fixture.Server.OpenSessions);
        }

        [Fact]
        public void FailedCredentialReportsServerMessageAndRemovesNewPerson()
        {
            string id = Run(AcsCommands.AddVisitor, Visitor("", "1008")).Column("S2Id");

            // Badge 1008 is already taken by the first add, so the credential step fails after the
            // new person was created.
            var result = Run(AcsCommands.AddVisitor, Visitor("", "1008", "Other"));

            Assert.Equal(CommandResultCodes.UnknownError, result.ResultCode);
            Assert.Equal("Credential 1008 is already in use", result.ErrorMessage);
            // The person from the failed add would have received id+1, and it must have been
            // removed again.
            Assert.Null(GetPerson((int.Parse(id) + 1).ToString()));
        }

        [Fact]
        public void EmptyOrMalformedRecordValuesSendNothingOfTheCommandBefore()
        {
            string id = Run(AcsCommands.AddVisitor, Visitor("", "1009")).Column("S2Id");

            // Neither an empty record nor the unclosed "<recordvalues>" below may delete the
            // person added above.
            Run(AcsCommands.DeleteVisitor, "");
            Assert.NotNull(GetPerson(id));

            Host.Run(AcsTypes.S2, AcsCommands.DeleteVisitor, Settings(), "<recordvalues>", expected: false);
            Assert.NotNull(GetPerson(id));
        }

        [Fact]
        public void AccessLevelListComesFromServer()
        {
            // Login below takes no settings of its own, so it depends on the state left by this
            // command.
            Run(AcsCommands.GetBadgeIdColumnName, Visitor("", "1"));

            Assert.Equal(CommandResultCodes.Success, DriverManager.Instance.Login());
            var levels = DriverManager.Instance.GetS2AccessLevels();
            DriverManager.Instance.Logout();

            // The order matches the list given to S2Server in the fixture.
            Assert.Equal(new[] { "Visitors", "Lobby" }, levels);
        }
    }
}
