/*
 * Holds the fixed strings the S2 connector works with: upper-case element names and lower-case
 * attribute names for NETBOX-API request and response XML, the API command names, the element
 * names of the connector's own configuration files, and the names of its config and log files. An
 * enum of commands follows.
 */
namespace Dalladex.S2Connector
{
    /// <summary>
    /// Constants for this connector namespace.
    /// </summary>
    public static class Constants
    {
        public const string XmlNodeNetboxApi = "NETBOX-API";
        public const string XmlNodeCommand = "COMMAND";
        public const string XmlNodeParams = "PARAMS";

        public const string XmlNodeUsername = "USERNAME";
        public const string XmlNodePassword = "PASSWORD";

        public const string XmlNodeEncodedCardNumber = "ENCODEDNUM";
        public const string XmlNodeCardId = "HOTSTAMP";
        public const string XmlNodeCardFormat = "CARDFORMAT";
        public const string XmlNodeCardFormats = "CARDFORMATS";
        public const string XmlNodeWantKey = "WANTKEY";

        public const string XmlNodeFirstName = "FIRSTNAME";
        public const string XmlNodeLastName = "LASTNAME";
        public const string XmlNodeMiddleName = "MIDDLENAME";

        public const string XmlNodeExpirationDate = "EXPDATE";
        public const string XmlNodeActivationDate = "ACTDATE";
        public const string XmlNodeS2RecordId = "PERSONID";

        public const string XmlNodeAccessLevels = "ACCESSLEVELS";
        public const string XmlNodeAccessLevel = "ACCESSLEVEL";

        public const string XmlNodeNetbox = "NETBOX";
        public const string XmlNodeResponse = "RESPONSE";
        public const string XmlNodeCode = "CODE";
        public const string XmlNodeDetails = "DETAILS";
        public const string XmlNodeErrorMessage = "ERRMSG";

        public const string XmlResponseSuccess = "SUCCESS";
        public const string XmlResponseFail = "FAIL";

        public const string XmlAttributeSessionId = "sessionid";
        public const string XmlAttributeCommand = "command";
        public const string XmlAttributeName = "name";
        public const string XmlAttributeNum = "num";

        /// <summary>
        /// Command names sent to the API. The two delete constants hold Remove names, so a search
        /// by value will not match the constant's name.
        /// </summary>
        public const string S2CommandLogin = "Login";
        public const string S2CommandAddPerson = "AddPerson";
        public const string S2CommandModifyPerson = "ModifyPerson";
        public const string S2CommandDeletePerson = "RemovePerson";
        public const string S2CommandGetPerson = "GetPerson";
        public const string S2CommandGetAccessLevels = "GetAccessLevels";
        public const string S2CommandGetCardFormats = "GetCardFormats";
        public const string S2CommandAddCredential = "AddCredential";
        public const string S2CommandDeleteCredential = "RemoveCredential";
        
        public const string S2CommandLogout = "Logout";

        /// <summary>
        /// These match the element names of the connector's own files. DriverManager reads the
        /// logger setting at /connector/settings/loggersetting in the config file, and
        /// cardsourceproperties and settings under /accessmanager in the settings file, but it
        /// writes those paths as literals rather than through these constants.
        /// </summary>
        public const string XmlNodeS2Connector = "connector";
        public const string XmlNodeSettings = "settings";
        public const string XmlNodeCardSourceProperties = "cardsourceproperties";
        public const string XmlNodeLoggerSettings = "loggersetting";

        /// <summary>
        /// The value includes the trailing equals sign.
        /// </summary>
        public const string UrlParameterApiCommand = "APIcommand=";

        /// <summary>
        /// DriverManager loads the config file from the assembly's directory, and gives the log
        /// file this name with the temp folder as its location.
        /// </summary>
        public const string FilenameS2Xml = "S2-config.xml";
        public const string FilenameS2Log = "Bratenor.log";
    }


    /// <summary>
    /// Unknown is -1 and the remaining members count up from zero in declared order, so Login is 0
    /// and GetCardFormats is 9. Inserting a member shifts the value of every member after it.
    /// </summary>
    public enum S2Commands
    {

        Unknown = -1,
        Login,
        Logout,
        AddVisitor,
        ModifyVisitor,
        DeleteVisitor,
        GetVisitor,
        AddCredential,
        DeleteCredential,
        GetAccessLevels,
        GetCardFormats
    }
}
