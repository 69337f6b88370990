/*
 * Shared string constants for the connector: XML element names, the configuration and log file
 * names, and the text value that marks a badge as active.
 */
namespace Dalladex.LenelConnector
{
    public static class Constants
    {
        public const string XmlNodeResult = "result";
        public const string XmlNodeErrorMessage = "errormessage";
        public const string XmlNodeLenelConnector = "connector";
        public const string XmlNodeSettings = "settings";
        public const string XmlNodeCardSourceProperties = "cardsourceproperties";
        public const string XmlNodeLoggerSettings = "loggersetting";

        public const string FilenameLenelXml = "lenel-config.xml";
        public const string FilenameLenelLog = "calrilix.log";

        public const string BadgeStatusActive = "1";
    }
}
