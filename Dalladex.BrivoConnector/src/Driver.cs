/*
 * Carries out visitor commands against a remote access-control service over XML-RPC and reports
 * the outcome through the shared DriverManager.Instance.CommandResult. ExecuteCommand sends add,
 * delete and modify requests to CreateUser and DeleteUser. These resolve account, card and
 * custom-field ids through list queries, build argument arrays, and send them through
 * SendRpcXmlRequestToBrivo, BuildBrivoXmlRpcRequest and SendWebRequestToBrivo as an HTTP POST.
 * ProcessXmlRequestResultStatus checks the replies and overwrites ResultCode on every call, so a
 * method that wants a specific code such as InvalidBadgeId must set it after its last request.
 * Nearly every method catches and logs its own exceptions, so failures show up as empty lists,
 * empty strings or UnknownError rather than thrown exceptions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using System.Net;
using CookComputing.XmlRpc;
using Dalladex.AccessConnector.Base;

namespace Dalladex.BrivoConnector
{
    internal class Driver
    {
        /// <summary>
        /// Static so the static helpers can log. Each access goes through the DriverManager
        /// singleton, so the driver can't log before that singleton exists.
        /// </summary>
        private static Logger GetLogger
        {
            get
            {
                return DriverManager.Instance.GetLogger;
            }
        }

        #region Interface to Brivo Web Service using XmlRpc

        /// <summary>
        /// Entry point for one command. Failures are logged but not rethrown, and any ResultCode
        /// comes from the methods called below, not from this method's catch block.
        /// </summary>
        public void ExecuteCommand(BrivoGroupFieldMappings dataToTransfer, AcsCommands command)
        {
            GetLogger.RecordMessage("AccessControlBrivo::ExecuteCommand: Start ", LogBase.MessageType.Debug);

            try
            {
                // A null payload or Unknown command leaves CommandResult untouched.
                if (dataToTransfer == null || command == AcsCommands.Unknown)
                    return;

                GetLogger.RecordMessage("ExecuteCommand::Command: " + command, LogBase.MessageType.Info);

                //check the command value first

                if (command == AcsCommands.GetBadgeIdColumnName)
                {
                    // Answers with the mapped card-number column name in ResultText and returns
                    // before the column update below is queued.
                    GetBadgeIdColumnName();
                    //caller does not expect this so just return when done
                    return;
                }

                // Queues an empty value for the mapped card-number column before any visitor
                // command runs. CreateUser adds the card number for the same column only when
                // creation succeeds.
                DriverManager.Instance.CommandResult.DbColumnUpdates.Add(
                    DriverManager.Instance.GetBrivoGroupFieldMappings().CardNumber, "");

                switch (command)
                {
                    case AcsCommands.AddVisitor:     //create a user based on the attributes
                        CreateUser(dataToTransfer);
                        break;

                    case AcsCommands.DeleteVisitor:     //remove the user
                        DeleteUser(dataToTransfer);
                        break;

                    case AcsCommands.ModifyVisitor:      //recreate the user
                        // A modify is a delete followed by a fresh create. CreateUser runs
                        // whatever the delete returned, because DeleteUser always ends by setting
                        // Success.
                        DeleteUser(dataToTransfer); 
                        CreateUser(dataToTransfer);
                        break;

                }//end switch
            }//end try
            catch (Exception ex)
            {
                GetLogger.RecordMessage("ExecuteCommand ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }//end catch

            GetLogger.RecordMessage("AccessControlBrivo::ExecuteCommand: End ", LogBase.MessageType.Debug);
        }//end ExecuteCommand

        #region Group Data Requests

        /// <summary>
        /// Makes one list_groups request for the account, then one retrieve_group request per
        /// returned id. With N groups that is N + 1 round trips.
        /// </summary>
        public List<StructGroup> GetAllBrivoGroups()
        {
            List<StructGroup> groupList = new List<StructGroup>();

            GetLogger.RecordMessage("GetAllBrivoGroups: Start ", LogBase.MessageType.Debug);

            try
            {
                BrivoStructId accountID = new BrivoStructId(Constants.XmlParamBrivoId, GetBrivoAccountId());

                List<BrivoStructId> brivoGroupIds = GetBrivoIds(Constants.MethodListGroups, GetRpcXmlRequestArgArray(accountID));

                // GetBrivoGroup catches its own errors, so a group whose retrieval fails still
                // appears in the list as a default StructGroup rather than being dropped.
                groupList.AddRange(brivoGroupIds.Select(t => GetBrivoGroup(t)));
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("GetAllBrivoGroups ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }

            GetLogger.RecordMessage("GetAllBrivoGroups: End ", LogBase.MessageType.Debug);

            return groupList;
        }

        /// <summary>
        /// The returned StructGroup is filled only when the reply passes the status check and holds
        /// a struct. Otherwise it stays as constructed.
        /// </summary>
        private StructGroup GetBrivoGroup(BrivoStructId brivoId)
        {
            GetLogger.RecordMessage("GetBrivoGroup: Start ", LogBase.MessageType.Debug);

            StructGroup brivoGroup = new StructGroup();

            try
            {
                BrivoStructId accountID = new BrivoStructId(Constants.XmlParamBrivoId, GetBrivoAccountId());

                // retrieve_group takes the account id struct and the group id struct as its two
                // positional arguments.
                string xmlResponse = SendRpcXmlRequestToBrivo(Constants.MethodRetrieveGroup,
                                                              GetRpcXmlRequestArgArray(accountID, brivoId));

                brivoGroup.ReadFromXmlRpcStructure(GetXmlRpcStructFromResponse(xmlResponse));
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("GetBrivoGroup ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }

            GetLogger.RecordMessage("GetBrivoGroup: End ", LogBase.MessageType.Debug);

            return brivoGroup;
        }

        #endregion //end Group Data Requests

        #region Account Data Requests

        /// <summary>
        /// list_accounts is sent with only the trailing empty array, with no account id in front.
        /// </summary>
        private static List<BrivoStructId> GetAllBrivoAccountIds()
        {
            GetLogger.RecordMessage("GetAllBrivoAccountIds: Fetching ", LogBase.MessageType.Debug);

            return GetBrivoIds(Constants.MethodListAccounts, GetRpcXmlRequestArgArray());
        }

        /// <summary>
        /// Caches the account id in the connection settings on first use. If the lookup also
        /// returns empty, nothing is cached and the next call queries list_accounts again.
        /// </summary>
        public string GetBrivoAccountId()
        {
            string accountID = DriverManager.Instance.BrivoConnSettings.AccountId;

            if (string.IsNullOrEmpty(accountID))
            {
                accountID = GetFirstBrivoAccountId();
                DriverManager.Instance.BrivoConnSettings.AccountId = accountID;
            }

            return accountID;
        }

        #endregion //end Account Data Requests

        #region User Data Requests

        /// <summary>
        /// Order matters: the card value is first resolved to a card id (failing gives UnknownError
        /// or InvalidBadgeId), then checked as unassigned, then the custom-field ids are fetched
        /// and the user is created. Each step's request overwrites ResultCode, so the final code
        /// reflects the last step reached.
        /// </summary>
        private void CreateUser(BrivoGroupFieldMappings visitorData)
        {
            GetLogger.RecordMessage("CreateUser: Start ", LogBase.MessageType.Debug);

            try
            {
                if (visitorData == null)
                    return;

                // CardNumber: the brivo card id
                string brivoCardId = GetBrivoCardId(visitorData.CardNumber);
                // GetBrivoCardId has already set the result code for this case (UnknownError for
                // an empty card number, InvalidBadgeId when no card matches).
                if (string.IsNullOrEmpty(brivoCardId))
                    return;

                // Stops here when the card is already held by a user or missing, leaving the
                // result code set to BadgeIdInUse.
                if (IsBrivoCardIdNotInPool(visitorData.CardNumber))
                    return;

                //define the rpc call to send
                BrivoStructId accountID = new BrivoStructId(Constants.XmlParamBrivoId, GetBrivoAccountId());
                // GetUserXmlRpcStruct receives the visitor data, every custom-field id of the
                // account, an empty string and the resolved card id.
                StructUser newUser = new StructUser();

                XmlRpcStruct userXmlRpcStruct = newUser.GetUserXmlRpcStruct(visitorData,
                                                                            GetAllBrivoCustomFieldIds(),
                                                                            String.Empty, brivoCardId);

                // Uses the overload that also serializes the user struct into the request stream
                // before the request itself.
                string xmlResponse = SendRpcXmlRequestToBrivo(Constants.MethodCreateUser,
                                         GetRpcXmlRequestArgArray(accountID, userXmlRpcStruct), userXmlRpcStruct);

                //update the visitor card with the brivo card
                if (ProcessXmlRequestResultStatus(xmlResponse))
                {
                    // Only reached when create_user answers with success. The visitor's card
                    // number is then written back to the mapped column.
                    DriverManager.Instance.CommandResult.DbColumnUpdates.Add(
                        DriverManager.Instance.GetBrivoGroupFieldMappings().CardNumber, visitorData.CardNumber);

                    DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.Success;
                }
            }
            catch (Exception ex)
            {
                // The requests before the failure may have set success; the failure replaces it.
                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.UnknownError;
                GetLogger.RecordMessage("CreateUser ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }

            GetLogger.RecordMessage("CreateUser: End ", LogBase.MessageType.Debug);
        }

        /// <summary>
        /// Deletes the user whose external id is the visitor's record id. A null visitorData throws
        /// inside the try block and is only logged.
        /// </summary>
        private void DeleteUser(BrivoGroupFieldMappings visitorData)
        {
            GetLogger.RecordMessage("DeleteUser: Start ", LogBase.MessageType.Debug);

            try
            {
                // Create external ID from record ID
                BrivoStructId accountID = new BrivoStructId(Constants.XmlParamBrivoId, GetBrivoAccountId());

                // The visitor's record id is sent as the user's external_id. This is also how
                // CreateUser's user is expected to be found again on modify.
                BrivoStructId userID = new BrivoStructId(Constants.XmlParamExternalId, visitorData.LobbyTrackRecordId);

                string xmlResponse = SendRpcXmlRequestToBrivo(Constants.MethodDeleteUser,
                                         GetRpcXmlRequestArgArray(accountID, userID));

                // The status is not used for control flow. The call only logs a fault and copies
                // its message into ErrorMessage.
                ProcessXmlRequestResultStatus(xmlResponse);

                // Overwrites whatever the status check set, so even a delete that the service
                // rejects reports Success.
                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.Success;
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("DeleteUser ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }

            GetLogger.RecordMessage("DeleteUser: End ", LogBase.MessageType.Debug);
        }

        #endregion //end User Data Requests

        #region Custom Field Data Requests

        /// <summary>
        /// One list_custom_field_definitions request per call. CreateUser calls it on every user
        /// creation.
        /// </summary>
        private List<BrivoStructId> GetAllBrivoCustomFieldIds()
        {
            GetLogger.RecordMessage("GetAllBrivoCustomFieldIds: Fetching ", LogBase.MessageType.Debug);

            BrivoStructId accountId = new BrivoStructId(Constants.XmlParamBrivoId, GetBrivoAccountId());

            return GetBrivoIds(Constants.MethodListCustomFields, GetRpcXmlRequestArgArray(accountId));
        }

        #endregion //end Custom Field Data Requests

        #region Card Data Requests

        /// <summary>
        /// Resolves a card number to the service's card id with a list_cards query on card_value eq
        /// the number. Returns the first match's id, or an empty string when there is none or the
        /// request fails.
        /// </summary>
        private string GetBrivoCardId(string cardValue)
        {
            string cardId = String.Empty;

            GetLogger.RecordMessage("GetBrivoCardId: Start ", LogBase.MessageType.Debug);

            try
            {
                if (String.IsNullOrEmpty(cardValue))
                {
                    DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.UnknownError;
                    GetLogger.RecordMessage("GetBrivoCardId: End ", LogBase.MessageType.Debug);
                    // Returns before any request, so UnknownError set here stays as the result
                    // code.
                    return String.Empty;
                }

                BrivoStructId accountID = new BrivoStructId(Constants.XmlParamBrivoId, GetBrivoAccountId());

                StructCriteria cardCriteria = new StructCriteria();
                cardCriteria.Keyword = Constants.KeywordCardValue;
                cardCriteria.Operator = Constants.LogicalOperatorEquals;
                cardCriteria.Value = cardValue;

                //get the brivo card record by card value
                List<BrivoStructId> brivoIds = GetBrivoIds(Constants.MethodListCards,
                                                           GetRpcXmlRequestArgArray(accountID,
                                                                                    new object[]
                                                                                        {
                                                                                            cardCriteria.
                                                                                                BuildXmlRpcStructure()
                                                                                        }));

                if (brivoIds.Count > 0)
                {
                    // With several matches, only the first id returned is used.
                    cardId = brivoIds.ElementAt(0).IdValue;
                }
                else
                {
                    // Set after GetBrivoIds, whose status check has just set Success or
                    // UnknownError, so this code wins.
                    DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.InvalidBadgeId;
                    GetLogger.RecordMessage("GetBrivoCardId: End ", LogBase.MessageType.Debug);
                }
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("GetBrivoCardId ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }

            GetLogger.RecordMessage("GetBrivoCardId: End ", LogBase.MessageType.Debug);

            return cardId;
        }

        //Cards which have ben created but not assigned yet
        private bool IsBrivoCardIdNotInPool(string cardValue)
        {
            // Defaults to false, so an exception inside this method lets CreateUser go on.
            bool cardNotInPool = false;

            GetLogger.RecordMessage("IsBrivoCardIdNotInPool: Start ", LogBase.MessageType.Debug);

            try
            {
                BrivoStructId accountID = new BrivoStructId(Constants.XmlParamBrivoId, GetBrivoAccountId());

                // Both criteria go in one list_cards query. A card matches only when its value
                // equals the card number and it has no user assigned.
                StructCriteria cardValueCriteria = new StructCriteria();
                cardValueCriteria.Keyword = Constants.KeywordCardValue;
                cardValueCriteria.Operator = Constants.LogicalOperatorEquals;
                cardValueCriteria.Value = cardValue;

                StructCriteria userIdCriteria = new StructCriteria();
                userIdCriteria.Keyword = Constants.KeywordUserId;
                userIdCriteria.Operator = Constants.LogicalOperatorIsEmpty;
                userIdCriteria.Value = "";

                List<BrivoStructId> brivoIds = GetBrivoIds(Constants.MethodListCards,
                                                           GetRpcXmlRequestArgArray(accountID,
                                                                                    new object[]
                                                                                        {
                                                                                            cardValueCriteria.BuildXmlRpcStructure
                                                                                                (),
                                                                                            userIdCriteria.BuildXmlRpcStructure
                                                                                                ()
                                                                                        }));

                // True when no unassigned card with this value exists, so CreateUser stops only
                // when the card is not free in the pool.
                cardNotInPool = (brivoIds.Count < 1);
                // GetBrivoIds returns an empty list both when nothing matches and when the request
                // fails, so a failed query is also reported as BadgeIdInUse.
                if (cardNotInPool)
                {
                    DriverManager.Instance.CommandResult.ResultCode =
                        CommandResultCodes.BadgeIdInUse;
                    GetLogger.RecordMessage("IsBrivoCardIdNotInPool: End ", LogBase.MessageType.Debug);
                }
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("IsBrivoCardIdNotInPool ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }

            GetLogger.RecordMessage("IsBrivoCardIdNotInPool: End ", LogBase.MessageType.Debug);

            return cardNotInPool;
        }

        #endregion //end Card Data Requests

        #region Private Helper Methods

        /// <summary>
        /// Picks the first account returned by list_accounts. Returns an empty string when there
        /// are none or the request fails.
        /// </summary>
        private static string GetFirstBrivoAccountId()
        {
            string accountID = string.Empty;

            GetLogger.RecordMessage("retrieveAccountID: Start ", LogBase.MessageType.Debug);

            try
            {
                List<BrivoStructId> accountIds = GetAllBrivoAccountIds();

                if (accountIds.Count > 0)
                {
                    accountID = accountIds.ElementAt(0).IdValue;
                }
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("retrieveAccountID ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }

            GetLogger.RecordMessage("retrieveAccountID: End ", LogBase.MessageType.Debug);

            return accountID;
        }

        /// <summary>
        /// Sends one request and turns the reply into ids. Any failure gives an empty list, so
        /// callers can't tell "no results" from "request failed".
        /// </summary>
        private static List<BrivoStructId> GetBrivoIds(string reqMethod, object[] reqArgs)
        {
            List<BrivoStructId> retBrivoIds = new List<BrivoStructId>();

            GetLogger.RecordMessage("GetBrivoIds: Start ", LogBase.MessageType.Debug);

            try
            {
                // An empty reply from a failed send reaches the status check, which sets
                // UnknownError, and the result is an empty list.
                string xmlResponse = SendRpcXmlRequestToBrivo(reqMethod, reqArgs);

                retBrivoIds = GetBrivoIdsFromResponse(xmlResponse);
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("GetBrivoIds ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }

            GetLogger.RecordMessage("GetBrivoIds: End ", LogBase.MessageType.Debug);

            return retBrivoIds;
        }

        /// <summary>
        /// The reply is parsed twice: once for the status check, which for an array reply fails its
        /// string cast and falls into its catch-all success branch, and again here to read the
        /// array.
        /// </summary>
        private static List<BrivoStructId> GetBrivoIdsFromResponse(string responseXml)
        {
            List<BrivoStructId> returnValue = new List<BrivoStructId>();

            if (!ProcessXmlRequestResultStatus(responseXml))
                return returnValue;

            GetLogger.RecordMessage("GetBrivoIdsFromResponse: Start ", LogBase.MessageType.Debug);

            try
            {
                //parse the xml response
                StringReader sr = new StringReader(responseXml);
                XmlRpcSerializer serializer = new XmlRpcSerializer();

                //Id methods are return a different result type
                XmlRpcResponse objResponse = serializer.DeserializeResponse(sr, null);
                // List methods return an array of structs. A reply whose value isn't an array
                // fails this cast, is logged, and gives an empty list.
                object[] objResponseValues = (object[]) objResponse.retVal;

                for (int i = 0; i < objResponseValues.Count(); ++i)
                {
                    BrivoStructId brivoId = new BrivoStructId();
                    // Each element must be an XmlRpcStruct. A bad element stops the loop, and the
                    // ids collected before it are still returned.
                    brivoId.ReadFromXmlRpcStructure((XmlRpcStruct) objResponseValues[i]);
                    returnValue.Add(brivoId);
                }
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("GetBrivoIdsFromResponse ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }

            GetLogger.RecordMessage("GetBrivoIdsFromResponse: End ", LogBase.MessageType.Debug);

            return returnValue;
        }

        /// <summary>
        /// Every request ends with an empty array argument. The overloads without a second argument
        /// add it themselves, so list_accounts gets [ [] ] and an account-only call gets [ account,
        /// [] ].
        /// </summary>
        private static object[] GetRpcXmlRequestArgArray()
        {
            return new object[] { new object[0] };
        }

        private static object[] GetRpcXmlRequestArgArray(object firstArg)
        {
            return new object[] { firstArg, new object[0] };
        }

        /// <summary>
        /// Chosen for single struct arguments such as a user id or a user struct. The result has
        /// the same two-slot layout as the object[] overload.
        /// </summary>
        private static object[] GetRpcXmlRequestArgArray(object firstArg, object secondArg)
        {
            object[] argsArray = new object[2];
            argsArray[0] = firstArg;
            argsArray[1] = secondArg;
            return argsArray;
        }

        /// <summary>
        /// Criteria go as one array in the second slot, so two criteria in IsBrivoCardIdNotInPool
        /// are combined in one query.
        /// </summary>
        private static object[] GetRpcXmlRequestArgArray(object firstArg, object[] secondArgs)
        {
            object[] argsArray = new object[2];
            argsArray[0] = firstArg;
            argsArray[1] = secondArgs;
            return argsArray;
        }

        /// <summary>
        /// Serializes the method call with the library serializer into memory, rewinds, and reads
        /// it back as UTF-8 text to post. Any failure returns an empty string.
        /// </summary>
        private static string SendRpcXmlRequestToBrivo(string reqMethod, object[] reqArgs)
        {
            string returnValue = string.Empty;

            try
            {
                HttpWebRequest webRequest = BuildBrivoXmlRpcRequest();

                //create a serializer for the xml statement
                XmlRpcRequest reqEntry = new XmlRpcRequest();
                reqEntry.method = reqMethod;
                reqEntry.args = reqArgs;
                XmlRpcSerializer serializer = new XmlRpcSerializer();

                //serialize the request entry into a byte stream
                MemoryStream stream = new MemoryStream();
                serializer.SerializeRequest(stream, reqEntry);
                // Rewinding is needed because SerializeRequest leaves the position at the end.
                // Without it ReadToEnd would return nothing.
                stream.Position = 0;

                //convert the byte stream to text
                StreamReader sr = new StreamReader(stream, Encoding.UTF8);
                string requestText = sr.ReadToEnd();

                returnValue = SendWebRequestToBrivo(webRequest, requestText);
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("SendRpcXmlRequestToBrivo ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }

            return returnValue;
        }

        /// <summary>
        /// Like the two-argument overload, but with two-space indentation and the request written
        /// into the stream returned by Utils.SerializeToStream for the given struct.
        /// </summary>
        private static string SendRpcXmlRequestToBrivo(string reqMethod, object[] reqArgs,
                                                       XmlRpcStruct structToSerialize)
        {
            string returnValue = string.Empty;

            try
            {
                HttpWebRequest webRequest = BuildBrivoXmlRpcRequest();

                //create a serializer for the xml statement
                XmlRpcRequest reqEntry = new XmlRpcRequest();
                reqEntry.method = reqMethod;
                reqEntry.args = reqArgs;

                XmlRpcSerializer serializer = new XmlRpcSerializer
                                                  {
                                                      Indentation = Constants.INDENTSIZE
                                                  };

                //serialize the struct into a byte stream
                Stream stream = Utils.SerializeToStream("Serialize.XmlRpcStruct",
                                                       structToSerialize, Encoding.UTF8, MappingAction.Ignore);
                serializer.SerializeRequest(stream, reqEntry);
                // The stream is rewound to its start and read to the end, so the posted text is
                // everything that stream holds, not only the serialized request.
                stream.Position = 0;

                //convert the byte stream to text
                StreamReader sr = new StreamReader(stream, Encoding.UTF8);
                string requestText = sr.ReadToEnd();

                returnValue = SendWebRequestToBrivo(webRequest, requestText);
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("SendRpcXmlRequestToBrivo ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }

            return returnValue;
        }

        /// <summary>
        /// Builds a fresh POST request for each call. Credentials travel in the query string,
        /// escaped with Uri.EscapeDataString, so a user name "a b" is sent as user=a%20b. A null
        /// user name or password becomes an empty value.
        /// </summary>
        private static HttpWebRequest BuildBrivoXmlRpcRequest()
        {
            GetLogger.RecordMessage("BuildBrivoXmlRpcRequest: Start ", LogBase.MessageType.Debug);

            try
            {
                string requestURI = (DriverManager.Instance.WebServiceAddress ?? "https://" + Constants.WebService) +
                                    Constants.WebServiceUri;
                requestURI = requestURI + "?user=" + Uri.EscapeDataString(DriverManager.Instance.BrivoConnSettings.Username ?? string.Empty);
                requestURI = requestURI + "&pass=" + Uri.EscapeDataString(DriverManager.Instance.BrivoConnSettings.Password ?? string.Empty);

                // WebRequest.Create throws for a malformed address, for example a
                // WebServiceAddress without a scheme. The error is logged and null is returned.
                HttpWebRequest webRequest = (HttpWebRequest) (WebRequest.Create(requestURI));
                webRequest.Method = "POST";
                webRequest.ContentType = "text/xml";
                webRequest.UserAgent = "Dalladex Access Manager";

                return webRequest;
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("BuildBrivoXmlRpcRequest ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }

            // Only reached on the failure path. The successful path returns before this log line.
            GetLogger.RecordMessage("BuildBrivoXmlRpcRequest: End ", LogBase.MessageType.Debug);

            // A null request makes SendWebRequestToBrivo throw, which is logged and gives an empty
            // response, read later as UnknownError.
            return null;
        }

        /// <summary>
        /// Posts the text and returns the whole reply body as UTF-8. A transport error or
        /// non-success HTTP status makes GetResponse throw, which is logged and gives an empty
        /// string.
        /// </summary>
        private static string SendWebRequestToBrivo(WebRequest webRequest, string requestText)
        {
            string responseText = string.Empty;

            GetLogger.RecordMessage("SendWebRequestToBrivo: Start ", LogBase.MessageType.Debug);

            try
            {
                UTF8Encoding encoding = new UTF8Encoding();
                byte[] requestBytes = encoding.GetBytes(requestText);
                // The length is the UTF-8 byte count, not the character count. A text with one "é"
                // is one byte longer than its length. It must be set before GetRequestStream is
                // called.
                webRequest.ContentLength = requestBytes.Length;

                // Both the request stream and the response are closed, also when an error ends the
                // exchange.
                using (Stream requestStream = webRequest.GetRequestStream())
                {
                    requestStream.Write(requestBytes, 0, requestBytes.Length);
                }

                using (HttpWebResponse postResponse = (HttpWebResponse) webRequest.GetResponse())
                {
                    Stream receiveStream = postResponse.GetResponseStream();
                    StreamReader readStream = new StreamReader(receiveStream, Encoding.UTF8);

                    responseText = readStream.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("SendWebRequestToBrivo ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }

            GetLogger.RecordMessage("SendWebRequestToBrivo: End ", LogBase.MessageType.Debug);

            return responseText;
        }

        /// <summary>
        /// Checks the status first. A reply that fails the check gives an empty struct rather than
        /// null.
        /// </summary>
        private static XmlRpcStruct GetXmlRpcStructFromResponse(string responseXml)
        {
            XmlRpcResponse rpcResponse = new XmlRpcResponse();
            XmlRpcStruct returnStruct = new XmlRpcStruct();

            if (!ProcessXmlRequestResultStatus(responseXml))
                return returnStruct;

            GetLogger.RecordMessage("GetXmlRpcStructFromResponse: Start ", LogBase.MessageType.Debug);

            try
            {
                //parse the xml response
                StringReader sr = new StringReader(responseXml);
                XmlRpcSerializer serializer = new XmlRpcSerializer();

                // The expected type is given so a struct reply is read into an XmlRpcStruct.
                rpcResponse = serializer.DeserializeResponse(sr, typeof (XmlRpcStruct));
            }
            catch (Exception ex)
            {
                GetLogger.RecordMessage("GetXmlRpcStructFromResponse ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
            }

            // If deserialization threw, rpcResponse is still the instance created at the top of
            // the method, and its retVal is returned as it stands.
            if (rpcResponse != null)
                returnStruct = (XmlRpcStruct) rpcResponse.retVal;

            GetLogger.RecordMessage("GetXmlRpcStructFromResponse: End ", LogBase.MessageType.Debug);

            return returnStruct;
        }

        /// <summary>
        /// Decides success from a reply and records it in ResultCode on every call. Empty reply:
        /// UnknownError. A string reply equal to "success" in any case: Success. A fault: logged,
        /// then UnknownError. Any other parse or cast failure, including array or struct replies
        /// and text that isn't XML-RPC, counts as Success.
        /// </summary>
        private static bool ProcessXmlRequestResultStatus(string responseXml)
        {
            bool status = false;

            if (String.IsNullOrEmpty(responseXml))
            {
                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.UnknownError;
                return false;
            }

            GetLogger.RecordMessage("ProcessXmlRequestResultStatus: Start ", LogBase.MessageType.Debug);

            //parse the xml response
            StringReader sr = new StringReader(responseXml);
            XmlRpcSerializer serializer = new XmlRpcSerializer();

            try
            {
                XmlRpcResponse objResponse = serializer.DeserializeResponse(sr, null);
                // For list and struct replies this cast throws and lands in the catch-all branch
                // below.
                string objResponseValue = (string) objResponse.retVal;

                status = (objResponseValue.ToLower() == Constants.XmlRequestSuccess);
            }
            catch (XmlRpcFaultException xmlRpcFaultException)
            {
                // trap in case error code matches HTTP associates
                if (xmlRpcFaultException.FaultCode > 0 || xmlRpcFaultException.FaultString.Length > 0)
                {
                    // A fault with code 0 and an empty fault string is not logged and leaves
                    // ErrorMessage as it was, but still gives UnknownError.
                    GetLogger.RecordMessage("ProcessXmlRequestResultStatus", LogBase.MessageType.Warning);
                    GetLogger.RecordMessage(xmlRpcFaultException.ToString(), LogBase.MessageType.Warning);
                    DriverManager.Instance.CommandResult.ErrorMessage = xmlRpcFaultException.Message;
                }
            }
            catch
            {
                //if we don't get an xml rpc type or a fault response we have been returned a 
                //string result which we will assume is the successful result...
                GetLogger.RecordMessage("ProcessXmlRequestResultStatus: End ", LogBase.MessageType.Debug);
                status = true;
            }

            GetLogger.RecordMessage("ProcessXmlRequestResultStatus: End ", LogBase.MessageType.Debug);

            // Runs on every non-empty reply. A method that needs another code must set it after
            // this returns.
            DriverManager.Instance.CommandResult.ResultCode = status
                                                                  ? CommandResultCodes.Success
                                                                  : CommandResultCodes.UnknownError;

            return status;
        }

        #endregion

        #endregion //end Interface to Brivo Web Service using XmlRpc

        /// <summary>
        /// Answers the GetBadgeIdColumnName command with the mapped card-number column name in
        /// ResultText, without contacting the service.
        /// </summary>
        private static void GetBadgeIdColumnName()
        {
            try
            {
                BrivoGroupFieldMappings mappings = DriverManager.Instance.GetBrivoGroupFieldMappings();

                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.Success;
                DriverManager.Instance.CommandResult.ResultText = mappings.CardNumber;
            }
            catch (Exception)
            {
                // Reached if the mappings can't be read. ResultText is cleared so no stale name is
                // returned.
                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.UnknownError;
                DriverManager.Instance.CommandResult.ResultText = String.Empty;
            }
        }

    }    //end class Driver
}    //end namespace Dalladex.BrivoConnector
