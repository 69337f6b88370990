/*
 * Sends visitor and cardholder changes to AMAG by inserting rows into import tables of the
 * multiMAXImport SQL Server database. After each insert it polls the row's status to learn whether
 * the import worked. Outcomes are not returned to ExecuteCommand's caller: they are written into
 * DriverManager.Instance.CommandResult (ResultCode, DbColumnUpdates, ErrorMessage). ExecuteCommand
 * dispatches to the add, delete and modify handlers, which all go through AddRecordToImportTable
 * and then WasRecordImportSuccessful. Each SQL call fetches the connection through GetConnection,
 * which reconnects whenever the connection is not open.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Remoting;
using System.Threading;
using System.Windows;
using Dalladex.AccessConnector.Base;

namespace Dalladex.AmagConnector
{
    class Driver
    {
        #region fields and properties
        /// <summary>
        /// Starts unopened, so the first GetConnection access always calls Connect.
        /// </summary>
        SqlConnection _connection = new SqlConnection();

        /// <summary>
        /// Reconnects whenever the connection is missing or not Open. On a failed connect,
        /// SetResultException has already stored the failure code in CommandResult, and the getter
        /// returns null.
        /// </summary>
        SqlConnection GetConnection
        {
            get
            {
                if ((_connection == null) || (_connection.State != ConnectionState.Open))
                {
                    CommandResultCodes commandResultCodes = Connect();
                    if (commandResultCodes != CommandResultCodes.Success)
                    {
                        // SetResultException reads the calling frame, so the logged label is this
                        // property getter.
                        SetResultException(commandResultCodes, null);
                        return null;
                    }
                }
                return _connection;
            }
        }

        /// <summary>
        /// The logger belongs to the DriverManager singleton, so all drivers write to the same log.
        /// </summary>
        private static Logger GetLogger
        {
            get { return DriverManager.Instance.GetLogger; }
        }
        #endregion

        /// <summary>
        /// Replaces (and releases) the connection on every call and builds the connection string
        /// from the current settings. Every outcome is returned as a result code instead of being
        /// thrown.
        /// </summary>
        public CommandResultCodes Connect()
        {
            try
            {
                _connection?.Dispose();
                _connection = new SqlConnection();
                // Example: ServerName "SRV1" with current-user credentials gives "Data
                // Source=SRV1;Initial Catalog=multiMAXImport;Integrated Security=SSPI"; otherwise
                // UID and PWD are appended from the settings.
                string connectionString = "Data Source=" + DriverManager.Instance.Settings.ConnectionSettings.ServerName +
                            ";Initial Catalog=multiMAXImport;";

                if (DriverManager.Instance.Settings.ConnectionSettings.UseCurrentUserCredentials)
                {
                    connectionString += "Integrated Security=SSPI";
                }
                else
                {
                    connectionString += "UID=" + DriverManager.Instance.Settings.ConnectionSettings.UserName +
                                        ";PWD=" + DriverManager.Instance.Settings.ConnectionSettings.Password;
                }

                _connection.ConnectionString = connectionString;
                _connection.Open();
            }
            catch (UnauthorizedAccessException)
            {
                GetLogger.RecordMessage("DataManager::Login Failed - Unauthorized", LogBase.MessageType.Error);
                return CommandResultCodes.Unauthorized;
            }
            catch (COMException ex)
            {
                GetLogger.RecordMessage("DataManager::Login Failed - COM Exception", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
                return CommandResultCodes.ConnectionTimeout;
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("DataManager::Login Failed", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
                return CommandResultCodes.UnknownError;
            }

            // Reached only when Open succeeded, because every catch returns early.
            GetLogger.RecordMessage("DataManagerL::Login ", LogBase.MessageType.Info);
            
            return CommandResultCodes.Success;
        }

        /// <summary>
        /// Get list of AMAG card types
        /// </summary>
        public List<DataPair> GetAmagCardTypes()
        {
            List<DataPair> amagCardTypes = new List<DataPair>();

            GetLogger.RecordMessage("GetAmagCardTypes: Start ", LogBase.MessageType.Debug);
            // Walks indexes 0 to Count-1, giving pairs such as {Name "Visitor", Value "1"}.
            // ParseAmagCardTypeFromString accepts either the Value or the Name back.
            for (int cardTypeIndex = 0; cardTypeIndex < (int)AmagCardTypes.Count; ++cardTypeIndex)
            {
                DataPair amagCardType = new DataPair { Name = GetAmagCardTypeCaption((AmagCardTypes)cardTypeIndex), Value = cardTypeIndex.ToString() };
                amagCardTypes.Add(amagCardType);
            }
            GetLogger.RecordMessage("GetAmagCardTypes: End ", LogBase.MessageType.Debug);
            return amagCardTypes;
        }

        public AmagCardTypes ParseAmagCardTypeFromString(string amagCardType)
        {
            // A missing card type defaults to Cardholder.
            if (string.IsNullOrEmpty(amagCardType))
            {
                return AmagCardTypes.Cardholder;
            }

            int cardTypeInt;
            // Numeric strings are cast directly with no range check, so "1" gives Visitor and "7"
            // gives an unnamed value that GetImportTable sends to DataImportTable.
            if (int.TryParse(amagCardType, out cardTypeInt))
            {
                return (AmagCardTypes) cardTypeInt;
            }

            // Names match case-sensitively; "visitor" falls to the default and returns Cardholder.
            switch (amagCardType)
            {
                case ("Cardholder"):
                    return AmagCardTypes.Cardholder;
                case ("Visitor"):
                    return AmagCardTypes.Visitor;
                default:
                    return AmagCardTypes.Cardholder;
            }
        }

        public string GetAmagCardTypeCaption(AmagCardTypes amagCardType)
        {
            switch (amagCardType)
            {
                case (AmagCardTypes.Cardholder):
                    return "Cardholder";
                case (AmagCardTypes.Visitor):
                    return "Visitor";
                // Count, or any unnamed value, gets an empty caption.
                default:
                    return "";
            }
        }

        /// <summary>
        /// Lists every row of AccessCodeTable as name/ID pairs. On any error it only logs and
        /// returns the pairs gathered so far, possibly none, without touching CommandResult.
        /// </summary>
        public List<DataPair> GetAmagAccessCodes()
        {
            List<DataPair> accessCodes = new List<DataPair>();
            GetLogger.RecordMessage("GetAmagAccessCodes: Start ", LogBase.MessageType.Debug);
            try
            {
                // If connecting fails, GetConnection is null here and Fill throws, which lands in
                // the catch below.
                var command = new SqlCommand("Select * From AccessCodeTable", GetConnection) { CommandTimeout = 30 };
                var dataAdapter = new SqlDataAdapter { SelectCommand = command };

                var dataSet = new DataSet();
                dataAdapter.Fill(dataSet);

                foreach (DataRow accessCodeRow in dataSet.Tables[0].Rows)
                {
                    var accessPoint = new DataPair
                    {
                        Name = accessCodeRow["AccessCodeName"].ToString(),
                        Value = accessCodeRow["AccessCodeID"].ToString()
                    };
                    accessCodes.Add(accessPoint);
                }
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("GetAmagAccessCodes ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }
            GetLogger.RecordMessage("GetAmagAccessCodes: End ", LogBase.MessageType.Debug);
            return accessCodes;
        }

        /// <summary>
        /// Executes command on AMAG
        /// </summary>
        public void ExecuteCommand(AmagFieldMappings dataToTransfer, AcsCommands command)
        {
            GetLogger.RecordMessage("AccessControlAmag::ExecuteCommand: Start ", LogBase.MessageType.Debug);

            try
            {
                // An Unknown command counts as "no command" and does nothing, leaving the
                // result untouched.
                if (dataToTransfer == null || command == AcsCommands.Unknown)
                {
                    return;
                }

                GetLogger.RecordMessage("ExectueCommand::Command: " + command, LogBase.MessageType.Info);

                // Commands not listed here do nothing and leave CommandResult as it was.
                switch (command)
                {
                    case (AcsCommands.AddVisitor):
                        AddVisitor(dataToTransfer);
                        break;
                    case (AcsCommands.DeleteVisitor):
                        DeleteVisitor(dataToTransfer);
                        break;
                    case (AcsCommands.ModifyVisitor):
                        ModifyVisitor(dataToTransfer);    
                        break;
                    case (AcsCommands.GetBadgeIdColumnName):
                        GetBadgeIdColumnName();
                        break;
                }
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("ExecuteCommand ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }

            GetLogger.RecordMessage("AccessControlAmag::ExecuteCommand: End ", LogBase.MessageType.Debug);
        }

        /// <summary>
        /// Answers with the configured column name mapped to the card number, not a card value, in
        /// ResultText.
        /// </summary>
        private static void GetBadgeIdColumnName()
        {
            try
            {
                AmagFieldMappings amagFieldMappings = DriverManager.Instance.Settings.FieldMappings;

                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.Success;
                DriverManager.Instance.CommandResult.ResultText = amagFieldMappings.CardNumber;
            }
            catch (Exception)
            {
                // Reached if Settings or FieldMappings cannot be read; the result text is then
                // emptied.
                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.UnknownError;
                DriverManager.Instance.CommandResult.ResultText = string.Empty;
            }
        }

        /// <summary>
        /// Both AddRecordToImportTable and BuildSelectStatementForResults use this method, so the
        /// insert and the status poll always hit the same table.
        /// </summary>
        static string GetImportTable(AmagCardTypes amagCardType)
        {
            switch (amagCardType)
            {
                case (AmagCardTypes.Cardholder):
                    return "DataImportTable";
                case (AmagCardTypes.Visitor):
                    return "VisitorDataImportTable";
                default:
                    return "DataImportTable";
            }
        }

        /// <summary>
        /// Adds the visitor to the AMAG system
        /// </summary>
        /// <param name="dataToTransfer">Record data to be added</param>
        private void AddVisitor(AmagFieldMappings dataToTransfer)
        {
            GetLogger.RecordMessage("AddVisitor: Start ", LogBase.MessageType.Debug);

            // Only null is rejected here. An empty card number passes on to
            // AddRecordToImportTable, which then leaves the CardNumber column unset. The rejection
            // clears pending column updates and blanks the mapped card-number column.
            if (dataToTransfer.CardNumber == null)
            {
                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.InvalidBadgeId;
                DriverManager.Instance.CommandResult.DbColumnUpdates.Clear();
                DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.CardNumber, "");
                return;
            }

            // On failure the import helpers have already set the error code, so nothing is written
            // here.
            if (AddRecordToImportTable(dataToTransfer, AmagActions.AddOrModify))
            {
                DriverManager.Instance.CommandResult.DbColumnUpdates.Add(
                    DriverManager.Instance.Settings.FieldMappings.CardNumber, dataToTransfer.CardNumber);
                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.Success;
            }

            GetLogger.RecordMessage("AddVisitor: End ", LogBase.MessageType.Debug);
        }

        /// <summary>
        /// Updates the card holders information on AMAG
        /// </summary>
        /// <param name="dataToTransfer">Record data to be updated</param>
        private void ModifyVisitor(AmagFieldMappings dataToTransfer)
        {
            GetLogger.RecordMessage("ModifyVisitor: Start ", LogBase.MessageType.Debug);

            // Runs first, so the delete's result and its card-number blanking are recorded even
            // when the add below is skipped or fails.
            DeleteVisitor(dataToTransfer); // need to delete visitor because amag will not change the card number

            // With no card number the holder stays deleted, and the result is whatever
            // DeleteVisitor set.
            if (string.IsNullOrEmpty(dataToTransfer.CardNumber))
            {
                return;
            }

            if (AddRecordToImportTable(dataToTransfer, AmagActions.AddOrModify))
            {
                DriverManager.Instance.CommandResult.DbColumnUpdates.Add(
                    DriverManager.Instance.Settings.FieldMappings.CardNumber, dataToTransfer.CardNumber);
                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.Success;
            }

            GetLogger.RecordMessage("ModifyVisitor: End ", LogBase.MessageType.Debug);
        }

        /// <summary>
        /// Deletes the card holder from the AMAG system
        /// </summary>
        /// <param name="amagFieldMappings">Record data to be deleted</param>
        private void DeleteVisitor(AmagFieldMappings amagFieldMappings)
        {
            GetLogger.RecordMessage("DeleteVisitor: Start ", LogBase.MessageType.Debug);

            // Works on a copy so the caller's mappings keep their card number for ModifyVisitor's
            // later add. The blank card number leaves the CardNumber column empty in the delete
            // row.
            AmagFieldMappings dataToDelete = new AmagFieldMappings();
            dataToDelete.Assign(amagFieldMappings);
            dataToDelete.CardNumber = "";

            // A failed import keeps the error code it set.
            if (AddRecordToImportTable(dataToDelete, AmagActions.Delete))
                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.Success;
            // The card-number column is blanked in the results whether or not the delete import
            // succeeded.
            DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.CardNumber, "");

            GetLogger.RecordMessage("DeleteVisitor: End ", LogBase.MessageType.Debug);
        }

        /// <summary>
        /// Processes errors
        /// </summary>
        private static void SetResultException(CommandResultCodes resultCode, Exception exception)
        {
            StackTrace stackTrace = new StackTrace();
            // Frame 1 is the immediate caller, so the log names the method that reported the
            // error, for example AddRecordToImportTable.
            string stackTraceLabel = stackTrace.GetFrame(1).GetMethod().Name;

            DriverManager.Instance.CommandResult.ResultCode = resultCode;
            GetLogger.RecordMessage(stackTraceLabel + " ", LogBase.MessageType.Error);

            if (exception != null)
            {
                GetLogger.RecordMessage(exception, LogBase.MessageType.Error);
            }
        }

        /// <summary>
        /// Adds data to import table for further import by AMAG system
        /// </summary>
        /// <param name="dataToAdd">Data to be added</param>
        /// <param name="importAction">Type of action</param>
        /// <returns>Result of the operation</returns>
        bool AddRecordToImportTable(AmagFieldMappings dataToAdd, AmagActions importAction)
        {
            try
            {
                // Filling with SELECT * gives the DataTable the import table's columns so NewRow
                // has the right schema. The SqlCommandBuilder attached to the adapter generates
                // the INSERT that Update runs.
                var command = new SqlCommand("Select * From " + GetImportTable(dataToAdd.AmagCardType), GetConnection) { CommandTimeout = 30 };
                var dataAdapter = new SqlDataAdapter { SelectCommand = command };
                new SqlCommandBuilder(dataAdapter);

                var dataSet = new DataSet();
                dataAdapter.Fill(dataSet);

                var newRow = dataSet.Tables[0].NewRow();

                // Optional fields left empty stay DBNull in the new row; the name fields below are
                // always assigned.
                if (!string.IsNullOrEmpty(dataToAdd.CardNumber))
                {
                    newRow["CardNumber"] = dataToAdd.CardNumber;
                }

                if (!string.IsNullOrEmpty(dataToAdd.AmagAccessCode))
                {
                    newRow["AccessCodeID"] = dataToAdd.AmagAccessCode;
                }

                // EmployeeReference is written only for Cardholder rows.
                if (dataToAdd.AmagCardType == AmagCardTypes.Cardholder)
                {
                    newRow["EmployeeReference"] = dataToAdd.EmployeeReference;
                }
                
                newRow["FirstName"] = dataToAdd.FirstName;
                newRow["InitLet"] = dataToAdd.MiddleName;
                newRow["LastName"] = dataToAdd.LastName;

                if (!string.IsNullOrEmpty(dataToAdd.ActivateDate))
                {
                    // DateTime.Parse uses the current culture; a string it cannot read throws and
                    // ends in the catch as UnknownError.
                    newRow["ActiveDate"] = DateTime.Parse(dataToAdd.ActivateDate);
                }

                if (!string.IsNullOrEmpty(dataToAdd.ExpireDate))
                {
                    newRow["ExpiryDate"] = DateTime.Parse(dataToAdd.ExpireDate);
                }

                if (!string.IsNullOrEmpty(dataToAdd.Pin))
                {
                    newRow["PIN"] = dataToAdd.Pin;
                }

                // RecordRequest carries the AmagActions value. RecordStatus starts at 0, which is
                // RecordStatusUpdateNotPerformed, the value the poll treats as not yet processed.
                newRow["RecordRequest"] = importAction;
                newRow["ImportNow"] = 1;
                newRow["RecordStatus"] = 0;

                dataSet.Tables[0].Rows.Add(newRow);
                dataAdapter.Update(dataSet.Tables[0]);

                // @@IDENTITY on this connection returns the last identity value generated in the
                // session. WasRecordImportSuccessful uses it as RecordCount to find the inserted
                // row.
                var identityCommand = new SqlCommand("SELECT @@IDENTITY", GetConnection);
                object addedRecordNumberObject = identityCommand.ExecuteScalar();

                // Short delay added to give amag service time to process data
                Thread.Sleep(500);

                // Only an explicit failure from the poll returns false; confirmation or timeout
                // falls through to true.
                if (WasRecordImportSuccessful(addedRecordNumberObject.ToString(), dataToAdd.AmagCardType) == false)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                SetResultException(CommandResultCodes.UnknownError, ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// If message received the record was imported okay
        /// </summary>
        bool WasRecordImportSuccessful(string addedRecordNumber, AmagCardTypes amagCardType)
        {
            try
            {
                // Polls up to three times and sleeps one second after each status of "0". If AMAG
                // has not changed the status before the import call returns, the wait is about 3.5
                // seconds including the earlier 500 ms.
                for (int i = 0; i < Constants.RecordStatusCheckAttempts; i++)
                {
                    // Builds the query for the given card type's table; the row number is bound
                    // through the @RecordCount parameter.
                    var selectCommand = new SqlCommand(BuildSelectStatementForResults(amagCardType), GetConnection) { CommandTimeout = 30 };
                    selectCommand.Parameters.AddWithValue("@RecordCount", addedRecordNumber);

                    var dataAdapter = new SqlDataAdapter { SelectCommand = selectCommand };
                    new SqlCommandBuilder(dataAdapter);

                    var dataSet = new DataSet();
                    dataAdapter.Fill(dataSet);

                    // The join returns a row only when the record's status has a matching
                    // MessageTable entry. An empty result throws here and the catch reports
                    // UnknownError.
                    DataRow recordStatusRow = dataSet.Tables[0].Rows[0];
                    if (recordStatusRow == null)
                    {
                        return false;
                    }

                    string recordStatus = recordStatusRow["RecordStatus"].ToString();

                    // Status "1" on any attempt ends polling at once with success.
                    if (recordStatus == Constants.RecordStatusUpdateSuccessful) // record status is update
                    {
                        return true;
                    }
                    
                    // Any status other than "0" or "1" is an error. Pending column updates are
                    // replaced by a blank card number, and MessageTable's text becomes the error
                    // message.
                    if (recordStatus != Constants.RecordStatusUpdateNotPerformed) // record status is error
                    {
                        DriverManager.Instance.CommandResult.DbColumnUpdates.Clear();
                        DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.CardNumber, "");
                        DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.UnknownError;
                        DriverManager.Instance.CommandResult.ErrorMessage = recordStatusRow["Message"].ToString();
                        return false;
                    }
                   
                    // else record status == 0 (never updated) - repeat select command
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                SetResultException(CommandResultCodes.UnknownError, ex);
                return false;
            }

            // If we have waited for the desired time and have not received either a success or failure message from AMAG, then the operation was performed as expected
            return true; 
        }

        string BuildSelectStatementForResults(AmagCardTypes amagCardType)
        {
            string importTable = GetImportTable(amagCardType);

            return "SELECT " + importTable + ".RecordStatus, MessageTable.Message FROM " + importTable + ", MessageTable WHERE " +
                                       importTable + ".RecordCount = @RecordCount AND " + importTable +
                                       ".RecordStatus = MessageTable.RecordStatus";
        }
    }
}
