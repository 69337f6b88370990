/*
 * Drives an OnGuard server over WMI in the root\OnGuard namespace: it connects, lists access
 * levels and badge types, and adds, deletes or replaces a person together with that person's
 * badge. ExecuteCommand is the entry point for commands; AddVisitor, DeleteVisitor and their
 * helpers report through the shared DriverManager.Instance.CommandResult, setting ResultCode and
 * adding column/value pairs to DbColumnUpdates for the caller's database. Every server call gets
 * its scope through GetScope, which logs in again whenever the scope is not connected. Per-record
 * values come from the LenelFieldMappings passed in. Column names, the card type and the access
 * level come from Settings.FieldMappings instead.
 */
namespace Dalladex.LenelConnector
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Management;

    using Dalladex.AccessConnector.Base;

    internal class Driver
    {
        #region Private Fields
        /// <summary>
        /// Starts as an unconnected scope, so the first GetScope access always goes through Login.
        /// </summary>
        private ManagementScope _scope = new ManagementScope();
        #endregion

        #region Properties
        /// <summary>
        /// Reconnects lazily: if the scope is null or disconnected it calls Login. On failure it
        /// writes Login's code to CommandResult and returns null, so the searcher or class built
        /// from it fails inside the caller's try block.
        /// </summary>
        private ManagementScope GetScope
        {
            get
            {
                if (_scope == null || !_scope.IsConnected)
                {
                    var result = Login();
                    if (result != CommandResultCodes.Success)
                    {
                        SetResultException(result, null);
                        return null;
                    }
                }

                return _scope;
            }
        }

        private static Logger GetLogger => DriverManager.Instance.GetLogger;
        #endregion

        #region Public Methods
        public CommandResultCodes Login()
        {
            try
            {
                // Without credentials set here, the connection runs as the current process user.
                var connOptions = new ConnectionOptions();
                if (!DriverManager.Instance.Settings.ConnectionSettings.UseCurrentUsersCredentials)
                {
                    connOptions.Username = DriverManager.Instance.Settings.ConnectionSettings.Username;
                    connOptions.Password = DriverManager.Instance.Settings.ConnectionSettings.Password;
                }

                // Builds a path of the form \\server\root\OnGuard, so ServerName should be a bare
                // host name with no leading backslashes.
                _scope = new ManagementScope(@"\\" + DriverManager.Instance.Settings.ConnectionSettings.ServerName + @"\root\OnGuard", connOptions);
                _scope.Connect();
            }
            catch (UnauthorizedAccessException)
            {
                GetLogger.RecordMessage("DataManager::Login Failed - Unauthorized", LogBase.MessageType.Error);
                return CommandResultCodes.Unauthorized;
            }
            catch (System.Runtime.InteropServices.COMException ex)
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

            GetLogger.RecordMessage("DataManager::Login ", LogBase.MessageType.Info);
            return CommandResultCodes.Success;
        }

        /// <summary>
        /// Returns the name of every Lnl_AccessLevel whose NAME is not null; unlike
        /// GetLenelCardTypes, empty names are kept. On any exception the error is logged and the
        /// list is returned as it stands, which may be empty.
        /// </summary>
        public List<string> GetLenelAccessLevels()
        {
            var accessLevels = new List<string>();

            GetLogger.RecordMessage("GetLenelAccessLevels: Start ", LogBase.MessageType.Debug);
            try
            {
                var query = new ObjectQuery("SELECT * FROM Lnl_AccessLevel");
                var searcher = new ManagementObjectSearcher(GetScope, query);

                accessLevels.AddRange(from ManagementObject queryObj in searcher.Get()
                           where queryObj["NAME"] != null
                           select queryObj["NAME"].ToString());
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("GetLenelAccessLevels ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }

            GetLogger.RecordMessage("GetLenelAccessLevels: End ", LogBase.MessageType.Debug);
            return accessLevels;
        }

        /// <summary>
        /// Returns the badge type names, skipping those that are null or empty. Errors are logged
        /// and never thrown to the caller.
        /// </summary>
        public List<string> GetLenelCardTypes()
        {
            var badgeList = new List<string>();

            GetLogger.RecordMessage("GetLenelCardTypes: Start ", LogBase.MessageType.Debug);
            try
            {
                var query = new ObjectQuery("SELECT * FROM Lnl_BadgeType");
                var searcher = new ManagementObjectSearcher(GetScope, query);


                badgeList.AddRange(searcher.Get().Cast<ManagementBaseObject>().Where(queryObj => queryObj["Name"] != null).Where(queryObj => !string.IsNullOrEmpty(queryObj["Name"].ToString())).Select(queryObj => queryObj["Name"].ToString()));
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("GetLenelCardTypes ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }

            GetLogger.RecordMessage("GetLenelCardTypes: End ", LogBase.MessageType.Debug);
            return badgeList;
        }

        /// <summary>
        /// Looks up badgeType by exact, case-sensitive match on Name. The first match decides: the
        /// result is true only when its BadgeTypeClass text is "2". No match or any exception gives
        /// false, so AddVisitor and DeleteVisitor then use Lnl_Cardholder rather than Lnl_Visitor.
        /// </summary>
        public bool IsVisitorClass(string badgeType)
        {
            var typeClass = new List<string>();

            GetLogger.RecordMessage("IsVisitorClass: Start ", LogBase.MessageType.Debug);
            try
            {
                var query = new ObjectQuery("SELECT * FROM Lnl_BadgeType");
                var searcher = new ManagementObjectSearcher(GetScope, query);

                typeClass.AddRange(from ManagementObject queryObj in searcher.Get()
                                   where queryObj["Name"].ToString() == badgeType
                                   select queryObj["BadgeTypeClass"].ToString());


                if (typeClass.Count < 1)
                    return false;

                return typeClass[0] == "2";
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("IsVisitorClass ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
                return false;
            }
            finally
            {
                GetLogger.RecordMessage("IsVisitorClass: End ", LogBase.MessageType.Debug);
            }
        }

        public void ExecuteCommand(LenelFieldMappings dataToTransfer, AcsCommands command)
        {
            GetLogger.RecordMessage("AccessControlLenel::ExecuteCommand: Start ", LogBase.MessageType.Debug);
            try
            {
                // A null record or an Unknown command returns without touching CommandResult.
                if (dataToTransfer == null || command == AcsCommands.Unknown)
                    return;

                GetLogger.RecordMessage("ExecuteCommand::Command: " + command, LogBase.MessageType.Info);
                // GetBadgeIdColumnName touches no server record; it only reports which column holds the card
                // number.
                if (command == AcsCommands.GetBadgeIdColumnName)
                {
                    GetBadgeIdColumnName();
                    return;
                }

                // Seeds blank card number and record id updates before any command runs, so the
                // caller is told to clear both columns unless a later step supplies real values.
                DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.CardNumber, "");
                DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.LenelRecordId, "");
                switch (command)
                {
                    case AcsCommands.AddVisitor:
                        AddVisitor(dataToTransfer);
                        break;
                    case AcsCommands.DeleteVisitor:
                        DeleteVisitor(dataToTransfer);
                        break;
                    // Replaces the person instead of editing it: DeleteVisitor removes the badge
                    // and the person using the old ids still held in dataToTransfer, and
                    // AddVisitor then creates a new person with a new ID. With the old badge gone,
                    // AddVisitor's availability check finds no active badge for that number.
                    case AcsCommands.ModifyVisitor:
                        DeleteVisitor(dataToTransfer);
                        AddVisitor(dataToTransfer);
                        break;
                }
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("ExecuteCommand ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }

            GetLogger.RecordMessage("AccessControlLenel::ExecuteCommand: End ", LogBase.MessageType.Debug);
        }
        #endregion

        /// <summary>
        /// Reports only the configured column name for the card number in ResultText, with Success.
        /// </summary>
        private static void GetBadgeIdColumnName()
        {
            try
            {
                var lenelFieldMappings = DriverManager.Instance.Settings.FieldMappings;

                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.Success;
                DriverManager.Instance.CommandResult.ResultText = lenelFieldMappings.CardNumber;
            }
            catch (Exception)
            {
                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.UnknownError;
                DriverManager.Instance.CommandResult.ResultText = string.Empty;
            }
        }

        #region Private Methods
        /// <summary>
        /// Creates a visitor or cardholder, then gives it a badge. The order matters: the person
        /// must exist first, because the badge's PERSONID is the person's server-assigned ID.
        /// </summary>
        private void AddVisitor(LenelFieldMappings dataToTransfer)
        {
            GetLogger.RecordMessage("AddVisitor: Start ", LogBase.MessageType.Debug);
            try
            {
                // IsLenelCardNumberAvailable has already set ResultCode when it returns false.
                if (!IsLenelCardNumberAvailable(dataToTransfer))
                    return;

                ManagementClass managementClass;
                if (IsVisitorClass(dataToTransfer.LenelCardType))
                    managementClass = new ManagementClass(GetScope, new ManagementPath("Lnl_Visitor"), null);
                else
                    managementClass = new ManagementClass(GetScope, new ManagementPath("Lnl_Cardholder"), null);

                var managementObj = managementClass.CreateInstance();
                if (managementObj == null)
                {
                    SetResultException(CommandResultCodes.UnknownError, null);
                    return;
                }

                managementObj["FIRSTNAME"] = dataToTransfer.FirstName;
                managementObj["MIDNAME"] = dataToTransfer.MiddleName;
                managementObj["LASTNAME"] = dataToTransfer.LastName;
                managementObj["SSNO"] = dataToTransfer.SocialSecurityNumber;

                // Put returns only the new object's path. The object is fetched again from the
                // server so that the ID the server assigned can be read.
                var path = managementObj.Put();
                managementObj = new ManagementObject(GetScope, path, null);
                dataToTransfer.LenelRecordId = managementObj["ID"].ToString();
                // Fails if the server gave no ID or if no column name is configured for the record
                // id, because the update below needs both.
                if (string.IsNullOrEmpty(dataToTransfer.LenelRecordId) || string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.LenelRecordId))
                {
                    SetResultException(CommandResultCodes.UnknownError, null);
                    return;
                }

                DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.LenelRecordId, dataToTransfer.LenelRecordId);

                // If the badge cannot be assigned, the new person is rolled back. The column
                // updates are reset to blanks, and DeleteVisitor removes the person using the ID
                // just stored in dataToTransfer.
                if (!AssignCardToVisitor(dataToTransfer))
                {
                    DriverManager.Instance.CommandResult.DbColumnUpdates.Clear();
                    DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.CardNumber, "");
                    DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.LenelRecordId, "");
                    DeleteVisitor(dataToTransfer);
                    // Set after DeleteVisitor, because DeleteVisitor writes Success when its card
                    // delete succeeds.
                    DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.UnknownError;
                    return;
                }
            }
            catch (Exception ex)
            {
                SetResultException(CommandResultCodes.UnknownError, ex);
                return;
            }

            DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.Success;
            GetLogger.RecordMessage("AddVisitor: End ", LogBase.MessageType.Debug);
        }

        /// <summary>
        /// Returns true only once the badge exists and, when an access level is configured, that
        /// level is assigned. On each false return ResultCode has been set, either here or in
        /// DeleteCard.
        /// </summary>
        private bool AssignCardToVisitor(LenelFieldMappings dataToTransfer)
        {
            try
            {
                GetLogger.RecordMessage("AssignCardToVisitor: Start ", LogBase.MessageType.Debug);

                var cardNumber = dataToTransfer.CardNumber;

                if (string.IsNullOrEmpty(cardNumber))
                {
                    SetResultException(CommandResultCodes.InvalidBadgeId, null);
                    return false;
                }

                // Removes every existing badge with this number first. IsLenelCardNumberAvailable
                // has already checked that any such badge is inactive, unowned or owned by this
                // same person.
                if (!DeleteCard(cardNumber))
                {
                    GetLogger.RecordMessage("AssignCardToVisitor: End ", LogBase.MessageType.Debug);
                    return false;
                }

                // The card type is required and the access level is optional. Both are read from
                // the configured settings, not from dataToTransfer.
                var cardTypeId = GetLenelCardTypeId();

                if (string.IsNullOrEmpty(cardTypeId))
                {
                    SetResultException(CommandResultCodes.UnknownError, null);
                    return false;
                }

                var accessLevelId = GetLenelAccessLevelId();

                var managementClass = new ManagementClass(GetScope, new ManagementPath("Lnl_Badge"), null);
                var managementObj = managementClass.CreateInstance();
                if (managementObj == null)
                {
                    SetResultException(CommandResultCodes.UnknownError, null);
                    return false;
                }

                managementObj["ID"] = dataToTransfer.CardNumber;
                managementObj["PERSONID"] = dataToTransfer.LenelRecordId;
                managementObj["TYPE"] = cardTypeId;
                // IsLenelCardNumberAvailable checks the same active status.
                managementObj["STATUS"] = Constants.BadgeStatusActive;

                if (!string.IsNullOrEmpty(dataToTransfer.Pin))
                    managementObj["PIN"] = dataToTransfer.Pin;
                // Dates are parsed with Convert.ToDateTime under the current culture and then
                // stored in DMTF form. A string that cannot be parsed throws, and the catch turns
                // that into UnknownError.
                if (!string.IsNullOrEmpty(dataToTransfer.EnableDate))
                    managementObj["ACTIVATE"] = ManagementDateTimeConverter.ToDmtfDateTime(Convert.ToDateTime(dataToTransfer.EnableDate));
                if (!string.IsNullOrEmpty(dataToTransfer.ExpirationDate))
                    managementObj["DEACTIVATE"] = ManagementDateTimeConverter.ToDmtfDateTime(Convert.ToDateTime(dataToTransfer.ExpirationDate));

                var path = managementObj.Put();

                // The badge is fetched again by its path, so CardNumber is overwritten with the ID
                // as the server stored it.
                managementObj = new ManagementObject(GetScope, path, null);
                dataToTransfer.CardNumber = managementObj["ID"].ToString();
                if (string.IsNullOrEmpty(dataToTransfer.CardNumber) || string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.CardNumber))
                {
                    SetResultException(CommandResultCodes.UnknownError, null);
                    return false;
                }
                DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.CardNumber, dataToTransfer.CardNumber);

                if (!string.IsNullOrEmpty(accessLevelId))
                {
                    // AssignAccessLevel takes an array of level ids. One configured level is sent,
                    // for example "12" becomes { 12 }. A non-integer id throws and is reported as
                    // UnknownError.
                    var methodParams = managementObj.GetMethodParameters("AssignAccessLevel");
                    methodParams.Properties["LevelIn"].Value = new[] { Convert.ToInt32(accessLevelId) };
                    managementObj.InvokeMethod("AssignAccessLevel", methodParams, null);
                }
            }
            catch (Exception ex)
            {
                SetResultException(CommandResultCodes.UnknownError, ex);
                return false;
            }

            GetLogger.RecordMessage("AssignCardToVisitor: End ", LogBase.MessageType.Debug);
            return true;
        }

        /// <summary>
        /// Looks up the ID of the badge type named in Settings.FieldMappings.LenelCardType. The
        /// first match is used. An empty name, no match, a null ID or any exception all give an
        /// empty string.
        /// </summary>
        private string GetLenelCardTypeId()
        {
            var returnVal = string.Empty;

            try
            {
                var cardTypeText = DriverManager.Instance.Settings.FieldMappings.LenelCardType;

                if (string.IsNullOrEmpty(cardTypeText))
                    return returnVal;

                // The name is quoted and escaped because it is placed inside a WQL string literal.
                var query = new ObjectQuery("SELECT * FROM Lnl_BadgeType WHERE Name = '" + EscapeWqlString(cardTypeText) + "'");
                var searcher = new ManagementObjectSearcher(GetScope, query);

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    if (queryObj["ID"] == null)
                        break;
                    returnVal = queryObj["ID"].ToString();
                    break;
                }
            }
            catch
            {
                return returnVal;
            }

            return returnVal;
        }

        /// <summary>
        /// Same lookup as GetLenelCardTypeId, but for the configured access level against
        /// Lnl_AccessLevel.NAME. An empty result means AssignCardToVisitor skips access level
        /// assignment.
        /// </summary>
        private string GetLenelAccessLevelId()
        {
            var returnVal = string.Empty;

            try
            {
                var accessLevelText = DriverManager.Instance.Settings.FieldMappings.LenelAccessLevel;

                if (string.IsNullOrEmpty(accessLevelText))
                    return returnVal;

                var query = new ObjectQuery("SELECT * FROM Lnl_AccessLevel WHERE NAME = '" + EscapeWqlString(accessLevelText) + "'");
                var searcher = new ManagementObjectSearcher(GetScope, query);

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    if (queryObj["ID"] == null)
                        break;
                    returnVal = queryObj["ID"].ToString();
                    break;
                }
            }
            catch
            {
                return returnVal;
            }

            return returnVal;
        }

        /// <summary>
        /// Deletes every Lnl_Badge whose ID equals cardNumber. Finding none still counts as
        /// success. An empty number gives InvalidBadgeId, and a non-numeric one gives UnknownError.
        /// </summary>
        private bool DeleteCard(string cardNumber)
        {
            try
            {
                GetLogger.RecordMessage("DeleteCard: Start ", LogBase.MessageType.Debug);

                if (string.IsNullOrEmpty(cardNumber))
                {
                    SetResultException(CommandResultCodes.InvalidBadgeId, null);
                    return false;
                }

                if (!IsNumericId(cardNumber))
                {
                    SetResultException(CommandResultCodes.UnknownError, null);
                    return false;
                }

                // The number goes into the query unquoted, so it must first pass IsNumericId.
                var query = new ObjectQuery("SELECT * FROM Lnl_Badge WHERE ID = " + cardNumber);
                var managementSearcher = new ManagementObjectSearcher(GetScope, query);

                foreach (ManagementObject queryObj in managementSearcher.Get())
                {
                    queryObj.Delete();
                }
            }
            catch (Exception ex)
            {
                SetResultException(CommandResultCodes.UnknownError, ex);
                return false;
            }

            GetLogger.RecordMessage("DeleteCard: End ", LogBase.MessageType.Debug);
            return true;
        }

        /// <summary>
        /// Removes the badge, then the person, and always appends blank card number and record id
        /// updates in the finally block. The person is looked up in Lnl_Visitor or Lnl_Cardholder
        /// according to IsVisitorClass on the record's card type.
        /// </summary>
        private void DeleteVisitor(LenelFieldMappings lenelFieldMappings)
        {
            GetLogger.RecordMessage("DeleteVisitor: Start ", LogBase.MessageType.Debug);
            try
            {
                var cardDeleted = DeleteCard(lenelFieldMappings.CardNumber);

                // A missing or non-numeric record id skips the person delete without changing the
                // result code.
                if (IsNumericId(lenelFieldMappings.LenelRecordId))
                {
                    ObjectQuery query;
                    if (IsVisitorClass(lenelFieldMappings.LenelCardType))
                        query = new ObjectQuery("SELECT * FROM Lnl_Visitor WHERE ID = " + lenelFieldMappings.LenelRecordId);
                    else
                        query = new ObjectQuery("SELECT * FROM Lnl_Cardholder WHERE ID = " + lenelFieldMappings.LenelRecordId);
                    var managementSearcher = new ManagementObjectSearcher(GetScope, query);

                    foreach (ManagementObject queryObj in managementSearcher.Get())
                    {
                        queryObj.Delete();
                    }
                }

                // A failed card delete keeps the result code DeleteCard set.
                if (cardDeleted)
                    DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.Success;
            }
            catch (Exception ex)
            {
                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.UnknownError;
                GetLogger.RecordMessage("DeleteVisitor ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }
            finally
            {

                DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.CardNumber, "");
                DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.LenelRecordId, "");
            }

            GetLogger.RecordMessage("DeleteVisitor: End ", LogBase.MessageType.Debug);
        }

        /// <summary>
        /// True when no active badge with this number exists or it already belongs to this person;
        /// false with BadgeIdInUse for another owner, and false with InvalidBadgeId for a
        /// non-numeric number or a query error.
        /// </summary>
        private bool IsLenelCardNumberAvailable(LenelFieldMappings dataToTransfer)
        {
            GetLogger.RecordMessage("IsLenelCardIdAvailable: Start ", LogBase.MessageType.Debug);
            try
            {
                var cardNumber = dataToTransfer.CardNumber;

                if (!IsNumericId(cardNumber))
                {
                    DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.InvalidBadgeId;
                    return false;
                }

                var query = new ObjectQuery("SELECT * FROM Lnl_Badge WHERE ID = " + cardNumber);
                var managementSearcher = new ManagementObjectSearcher(GetScope, query);

                ManagementObject queryObj = null;
                // If several badges match, the last one enumerated is the one checked.
                foreach (ManagementObject moQueryObj in managementSearcher.Get())
                {
                    queryObj = moQueryObj;
                }

                // If we didn't get one no need to continue
                if (queryObj == null || queryObj["STATUS"] == null || queryObj["PERSONID"] == null)
                    return true;

                // Is the Status not active
                if (queryObj["STATUS"].ToString() != Constants.BadgeStatusActive)
                    return true;

                // Is this the same person
                if (queryObj["PERSONID"].ToString() == dataToTransfer.LenelRecordId)
                    return true;

                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.BadgeIdInUse;
                return false;
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("IsLenelCardIdAvailable ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }

            GetLogger.RecordMessage("IsLenelCardIdAvailable: End ", LogBase.MessageType.Debug);
            // Reached only through the catch block, since every path in the try returns. A query
            // error is therefore reported as InvalidBadgeId.
            DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.InvalidBadgeId;
            return false;
        }

        /// <summary>
        /// Parses as a long, which accepts forms such as "00123" or "-5", while "" or "12a" fail.
        /// </summary>
        private static bool IsNumericId(string value)
        {
            long id;
            return !string.IsNullOrEmpty(value) && long.TryParse(value, out id);
        }

        /// <summary>
        /// Backslashes are doubled first, so the backslash added before each quote is not doubled
        /// again; for example O'Brien becomes O\'Brien. The value must not be null, and both
        /// callers check for empty first.
        /// </summary>
        private static string EscapeWqlString(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Takes the caller's method name from the stack; the exception is logged after it when
        /// one is given.
        /// </summary>
        private static void SetResultException(CommandResultCodes resultCode, Exception exception)
        {
            var trace = new StackTrace();
            // Frame 1 is the direct caller, so a call from AddVisitor logs "AddVisitor ".
            var methodName = trace.GetFrame(1).GetMethod().Name;

            DriverManager.Instance.CommandResult.ResultCode = resultCode;
            GetLogger.RecordMessage($"{methodName} ", LogBase.MessageType.Error);
            if (exception != null)
                GetLogger.RecordMessage(exception, LogBase.MessageType.Error);
        }
        #endregion
    }
}
