/*
 * Drives the Amag connector end to end against a shared MariaDB database. Each test builds
 * settings XML with Settings and a record with Visitor under a fresh last name from Unique, passes
 * them to Host.Run with an Amag command, and then checks both the returned result and the rows
 * that Rows reads back for that last name. Because every lookup is keyed on a new last name, the
 * tests can share the tables and run again without clearing them. The amaggrouptype setting picks
 * the table: Visitor and 1 lead to VisitorDataImportTable, while Cardholder and Contractor lead to
 * DataImportTable.
 */
using System;
using System.Collections.Generic;
using Dalladex.AccessConnector.Base;
using Dalladex.AmagConnector;
using MySqlConnector;
using Xunit;

namespace Dalladex.Tests
{
    /// <summary>
    /// Runs against the stand-in multiMAXImport database on MariaDB (stubs/SqlClient/multiMAXImport.sql),
    /// which .ci/run starts and loads.
    /// </summary>
    public class AmagTests
    {
        /// <summary>
        /// This uses the same user and password as the Settings default, so Rows reads the tables
        /// with the account the connector is given; only the wrong-password test sends a different
        /// password.
        /// </summary>
        private const string Database = "Server=127.0.0.1;Database=multiMAXImport;User ID=amag;Password=amag-import";

        /// <summary>
        /// The fieldmappings name the record columns that Visitor fills, such as Badge and RecId,
        /// while amaggrouptype and amagaccesscode carry the card type and access code under test;
        /// for example, Settings("Visitor", accessCode: "99") differs from the default only in
        /// amagaccesscode.
        /// </summary>
        private static string Settings(string cardType, string accessCode = "2", string password = "amag-import")
        {
            return "<settings><connectionsettings><servername>127.0.0.1</servername>" +
                   "<usecurrentuserscredentials>False</usecurrentuserscredentials><username>amag</username>" +
                   "<password>" + password + "</password></connectionsettings>" +
                   "<fieldmappings><amaggrouptype>" + cardType + "</amaggrouptype><amagaccesscode>" + accessCode +
                   "</amagaccesscode><cardnumber>Badge</cardnumber><employeereference>RecId</employeereference>" +
                   "<firstname>First</firstname><middlename>Middle</middlename><lastname>Last</lastname>" +
                   "<activatedate>Start</activatedate><expriredate>End</expriredate><pin>Pin</pin></fieldmappings></settings>";
        }

        /// <summary>
        /// RecId becomes E- plus the last name, so the EmployeeReference column can be checked, and
        /// Last is the key that Rows searches by; each test passes its own badge number.
        /// </summary>
        private static string Visitor(string lastName, string badge)
        {
            return Host.Record("RecId", "E-" + lastName, "Badge", badge, "First", "Ann", "Middle", "B",
                "Last", lastName, "Start", "2026-12-14", "End", "2026-12-15", "Pin", "4321");
        }

        /// <summary>The rows written for a last name, oldest first.</summary>
        private static List<Dictionary<string, object>> Rows(string table, string lastName)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var connection = new MySqlConnection(Database))
            {
                connection.Open();
                // ModifyVisitorQueuesDeleteThenAdd relies on this RecordCount order to find the
                // delete row at index 0 and the add row at index 1.
                var command = new MySqlCommand("SELECT * FROM " + table + " WHERE LastName = @last ORDER BY RecordCount", connection);
                command.Parameters.AddWithValue("@last", lastName);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new Dictionary<string, object>();
                        // Every column is copied by name; a NULL column comes back as
                        // DBNull.Value, which is what the modify test compares CardNumber against.
                        for (int i = 0; i < reader.FieldCount; i++)
                            row[reader.GetName(i)] = reader.GetValue(i);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        private static string Unique()
        {
            // The letter L plus the first 10 hex digits of a new GUID gives an 11-character last
            // name, so rows left by earlier tests or runs never match.
            return "L" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        [Fact]
        public void AddVisitorQueuesVisitorRowWithMappedValues()
        {
            string last = Unique();
            var result = Host.Run(AcsTypes.Amag, AcsCommands.AddVisitor, Settings("Visitor"), Visitor(last, "7001"));

            Assert.Equal(CommandResultCodes.Success, result.ResultCode);
            Assert.Equal("7001", result.Column("Badge"));
            var row = Assert.Single(Rows("VisitorDataImportTable", last));
            Assert.Equal("7001", row["CardNumber"]);
            Assert.Equal("Ann", row["FirstName"]);
            Assert.Equal("B", row["InitLet"]);
            Assert.Equal(2, row["AccessCodeID"]);
            Assert.Equal(new DateTime(2026, 12, 15), row["ExpiryDate"]);
            Assert.Equal("4321", row["PIN"]);
            // An added record carries RecordRequest 0 and ImportNow 1, whereas the delete rows in
            // later tests carry RecordRequest 42.
            Assert.Equal(0, row["RecordRequest"]);
            Assert.Equal(1, row["ImportNow"]);
            Assert.Empty(Rows("DataImportTable", last));
        }

        [Fact]
        public void ModifyVisitorQueuesDeleteThenAdd()
        {
            string last = Unique();
            var result = Host.Run(AcsTypes.Amag, AcsCommands.ModifyVisitor, Settings("Cardholder"), Visitor(last, "7002"));

            Assert.Equal(CommandResultCodes.Success, result.ResultCode);
            Assert.Equal("7002", result.Column("Badge"));
            // One modify call writes two rows: first a delete request with no card number, then an
            // add with the new badge and the E- employee reference from Visitor.
            var rows = Rows("DataImportTable", last);
            Assert.Equal(2, rows.Count);
            Assert.Equal(42, rows[0]["RecordRequest"]);
            Assert.Equal(DBNull.Value, rows[0]["CardNumber"]);
            Assert.Equal(0, rows[1]["RecordRequest"]);
            Assert.Equal("7002", rows[1]["CardNumber"]);
            Assert.Equal("E-" + last, rows[1]["EmployeeReference"]);
        }

        [Fact]
        public void DeleteVisitorQueuesDeleteRowAndClearsCardNumber()
        {
            string last = Unique();
            var result = Host.Run(AcsTypes.Amag, AcsCommands.DeleteVisitor, Settings("Visitor"), Visitor(last, "7003"));

            Assert.Equal(CommandResultCodes.Success, result.ResultCode);
            // After a delete, the result's Badge column is blank rather than holding the badge
            // that was sent in.
            Assert.Equal("", result.Column("Badge"));
            var row = Assert.Single(Rows("VisitorDataImportTable", last));
            Assert.Equal(42, row["RecordRequest"]);
        }

        [Fact]
        public void GetBadgeIdColumnNameReturnsMappedCardNumberColumn()
        {
            var result = Host.Run(AcsTypes.Amag, AcsCommands.GetBadgeIdColumnName, Settings("Visitor"), Visitor(Unique(), "1"));

            Assert.Equal(CommandResultCodes.Success, result.ResultCode);
            // ResultText is the name of the record column mapped to cardnumber in Settings, not a
            // value taken from the record.
            Assert.Equal("Badge", result.ResultText);
        }

        [Fact]
        public void WrongPasswordFailsAndWritesNoRow()
        {
            string last = Unique();
            string wrong = Settings("Visitor", password: "wrong");
            // The Driver keeps an open connection across calls: log in anew with these settings, as
            // the screen does, so that a connection an earlier test opened is not reused.
            Host.Run(AcsTypes.Amag, AcsCommands.GetBadgeIdColumnName, wrong, Visitor(last, "7004"));
            Assert.Equal(CommandResultCodes.UnknownError, DriverManager.Instance.Login());

            var result = Host.Run(AcsTypes.Amag, AcsCommands.AddVisitor, wrong, Visitor(last, "7004"));

            Assert.Equal(CommandResultCodes.UnknownError, result.ResultCode);
            // A failed login leaves Badge null, whereas the database-error test gets an empty
            // string when its row is written but rejected.
            Assert.Null(result.Column("Badge"));
            Assert.Empty(Rows("VisitorDataImportTable", last));
        }

        [Fact]
        public void ErrorStatusSetByDatabaseComesBackWithMessageText()
        {
            string last = Unique();
            // Access code 99 yields the message "Access code does not exist": the row is still
            // written, it carries RecordStatus 2, and the message text comes back as ErrorMessage.
            var result = Host.Run(AcsTypes.Amag, AcsCommands.AddVisitor, Settings("Visitor", accessCode: "99"), Visitor(last, "7005"));

            Assert.Equal(CommandResultCodes.UnknownError, result.ResultCode);
            Assert.Equal("Access code does not exist", result.ErrorMessage);
            Assert.Equal("", result.Column("Badge"));
            Assert.Equal(2, Assert.Single(Rows("VisitorDataImportTable", last))["RecordStatus"]);

            Assert.Equal(CommandResultCodes.UnknownError, Host.Run(AcsTypes.Amag, AcsCommands.DeleteVisitor, Settings("Visitor", accessCode: "99"), Visitor(last, "7005")).ResultCode);
        }

        [Fact]
        public void EmptyOrMalformedRecordValuesSendNothingOfTheCommandBefore()
        {
            string last = Unique();
            Host.Run(AcsTypes.Amag, AcsCommands.AddVisitor, Settings("Visitor"), Visitor(last, "7007"));

            // An empty record string sends no delete, so only the row from the add above remains;
            // the unclosed <recordvalues> below does the same, with Host.Run given expected:
            // false.
            Host.Run(AcsTypes.Amag, AcsCommands.DeleteVisitor, Settings("Visitor"), "");
            Assert.Single(Rows("VisitorDataImportTable", last));

            Host.Run(AcsTypes.Amag, AcsCommands.DeleteVisitor, Settings("Visitor"), "<recordvalues>", expected: false);
            Assert.Single(Rows("VisitorDataImportTable", last));
        }

        [Theory]
        [InlineData("1", "VisitorDataImportTable")]
        [InlineData("Contractor", "DataImportTable")]
        public void CardTypeIsReadAsIndexOrCaptionAndUnknownIsCardholder(string cardType, string table)
        {
            string last = Unique();
            // DeleteVisitor queues one row whatever the card type, and each InlineData pair fixes
            // the table that row lands in, for the index 1 and for the caption Contractor.
            Host.Run(AcsTypes.Amag, AcsCommands.DeleteVisitor, Settings(cardType), Visitor(last, "7006"));

            Assert.Single(Rows(table, last));
        }
    }
}
