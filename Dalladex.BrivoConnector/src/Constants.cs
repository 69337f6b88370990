/*
 * Names shared by the connector: XML-RPC method names and parameter keys for the remote service,
 * search keywords and operators, the default endpoint pieces, field names, configuration XML node
 * names and file names.
 */
namespace Dalladex.BrivoConnector
{
    /// <summary>
    /// All members are compile-time string or int constants, so callers get the literal values at
    /// build time.
    /// </summary>
    public static class Constants
    {
        //xml cmds
        public const string MethodListGroups = "list_groups";
        /// <summary>
        /// Sent as the XML-RPC method name. The Driver class sends list_groups, retrieve_group,
        /// create_user, delete_user, list_custom_field_definitions, list_accounts and list_cards.
        /// </summary>
        public const string MethodRetrieveGroup = "retrieve_group";
        public const string MethodCreateUser = "create_user";
        public const string MethodStoreUser = "store_user";
        public const string MethodDeleteUser = "delete_user";
        public const string MethodListUsers = "list_users";
        public const string MethodRetrieveUser = "retrieve_user";
        public const string MethodListCustomFields = "list_custom_field_definitions";
        public const string MethodListAccounts = "list_accounts";
        public const string MethodListCards = "list_cards";

        //xml parameter types
        public const string XmlParamBrivoId = "brivo_id";        
        /// <summary>
        /// BrivoStructId pairs one of these keys with an id value. Driver passes the account id
        /// under brivo_id and identifies a user for delete_user under external_id.
        /// </summary>
        public const string XmlParamExternalId = "external_id";
        public const string XmlParamId = "id";
        public const string XmlParamCardId = "card_id";
        public const string XmlParamCardIds = "card_ids";
        public const string XmlParamGroupIds = "group_ids";
        public const string XmlParamPin = "pin";
        public const string XmlParamName = "name";
        public const string XmlParamFirstName = "first_name";
        public const string XmlParamLastName = "last_name";
        public const string XmlParamEnabledDate = "enabled";
        public const string XmlParamExpiresDate = "expires";
        public const string XmlParamValue = "value";
        public const string XmlParamType = "type";
        public const string XmlParamKeyword = "keyword";
        public const string XmlParamLogicalOperator = "operator";
        public const string XmlParamMemberCount = "member_count";
        public const string XmlParamCustomFields = "custom_fields";
        public const string XmlParamFacility = "facility";
        public const string XmlParamFormatId = "format_id";

        /// <summary>
        /// Used as the Keyword of a StructCriteria in card searches: card_value to match the card
        /// number, user_id to test whether the card has a holder.
        /// </summary>
        public const string KeywordCardValue = "card_value";
        public const string KeywordUserId = "user_id";

        /// <summary>
        /// Criteria operators. IsBrivoCardIdNotInPool pairs user_id with empty and an empty Value,
        /// so only cards with no assigned user match.
        /// </summary>
        public const string LogicalOperatorEquals = "eq";
        public const string LogicalOperatorIsEmpty = "empty";

        //Brivo Web Service Address
        public const string WebService = "api.brivo.com";
        public const string WebServiceUri = "/sso/xml-rpc";
        public const string OnSiteUri = "/cgi-bin/acs.fcgi";

        //xml struct format indent
        public const int INDENTSIZE = 2;

        //brivo field names
        public const string BrivoParamLobbyTrackRecordId = "recordid";
        public const string BrivoParamCardNumber = "cardnumber";
        public const string BrivoParamFirstName = "firstname";
        public const string BrivoParamLastName = "lastname";
        public const string BrivoParamEnableDate = "enabledate";
        public const string BrivoParamExpirationDate = "expirationdate";

        //config xml nodes
        public const string XmlNodeData = "data";
        /// <summary>
        /// Element names read from the connector configuration XML.
        /// </summary>
        public const string XmlNodeGroups = "groups";
        public const string XmlNodeGroup = "group";
        public const string XmlNodeConnection = "connection";
        public const string XmlNodeUsername = "username";
        public const string XmlNodePassword = "password";
        public const string XmlNodeAccountId = "accountid";
        public const string XmlNodeMapping = "mapping";
        public const string XmlNodeGroupName = "groupname";
        public const string XmlNodeTime = "time";
        public const string XmlNodeSystem = "system";
        public const string XmlNodeTransfer = "transfer";
        public const string XmlNodeResult = "result";
        public const string XmlNodeErrorMessage = "errormessage";
        /// <summary>
        /// ProcessXmlRequestResultStatus compares the lower-cased string reply against this value,
        /// so a reply of "Success" also counts.
        /// </summary>
        public const string XmlRequestSuccess = "success";
        public const string XmlNodeBrivoConnector = "connector";
        public const string XmlNodeSettings = "settings";
        //logger xml nodes
        public const string XmlNodeLoggerSettings = "loggersetting";
        /// <summary>
        /// File names of the connector configuration, its log and the logger settings.
        /// </summary>
        public const string FilenameBrivoconXml = "brivo-config.xml";
        public const string FilenameBrivoconLog = "caldafen.log";
        public const string FilenameLoggerXml = "logger.xml";
    }
}
