/*
 * Shared enums and constants for the connector. Driver writes AmagActions values into an import
 * row's RecordRequest column and uses AmagCardTypes to pick the import table. It compares the
 * record-status strings against each RecordStatus value it polls.
 */
namespace Dalladex.AmagConnector
{
    public enum AmagActions
    {
        AddOrModify = 0,
        Modify = 1,
        Deactivate = 2,
        Reactivate = 5,
        Delete = 42
    }

    public enum AmagCardTypes
    {
        Cardholder = 0,
        Visitor = 1,
        /// <summary>
        /// Count is not a card type: it is the upper bound of the loop in Driver.GetAmagCardTypes,
        /// so new card types must come before it.
        /// </summary>
        Count = 2
    }

    static class Constants
    {
        public const string XmlNodeResult = "result";
        public const string XmlNodeErrorMessage = "errormessage";
        public const string XmlNodeAmagConnector = "connector";
        public const string XmlNodeSettings = "settings";
        public const string XmlNodeLoggerSettings = "loggersetting";
        public const string FilenameAmagXml = "amag-config.xml";
        public const string FilenameAmagLog = "garraro.log";

        /// <summary>
        /// Number of status polls made before an import that is still unresolved is treated as
        /// successful.
        /// </summary>
        public const int RecordStatusCheckAttempts = 3;
        /// <summary>
        /// Compared as strings because the polled RecordStatus value is converted with ToString
        /// before comparison.
        /// </summary>
        public const string RecordStatusUpdateNotPerformed = "0";
        public const string RecordStatusUpdateSuccessful = "1";
    }
}
