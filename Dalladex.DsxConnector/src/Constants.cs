/*
 * Holds the string constants shared by the connector: XML tag names for settings and results, the
 * configuration and log file names, and the building blocks of the DSX import-script text that
 * Driver writes.
 */
namespace Dalladex.DsxConnector
{
    /// <summary>
    /// Constants (Reserved words)
    /// </summary>
    class Constants
    {
        #region Access control software specific xml tags

        public const string XmlNodeResult = "result";
        public const string XmlNodeErrorMessage = "errormessage";

        public const string XmlNodeDsxConnector = "connector";                 // connector root tag
        public const string XmlNodeSettings = "settings";                       // settings element name
        public const string XmlNodeCardSourceProperties = "cardsourceproperties";   // cardsourceelement name
        public const string XmlNodeLoggerSettings = "loggersetting";                // loggersetting tag
        #endregion

        #region File Settings
        public const string FilenameDsxXml = "dsx-config.xml";
        public const string FilenameDsxLog = "gardelor.log";
        #endregion

        #region DSX Settings
        /// <summary>
        /// Each field value in a script sits between this prefix and suffix, so a first name of Ann
        /// becomes ^Ann^^^. Driver writes these characters inline rather than through these
        /// constants.
        /// </summary>
        public const string DsxDataPrefix = "^";
        public const string DsxDataSuffix = "^^^";

        /// <summary>
        /// Driver ends each table block with one of these command lines: W when the block carries
        /// data to write, D when the block is built for deletion.
        /// </summary>
        public const string DsxTableCommandWrite = "W";
        public const string DsxTableCommandDelete = "D";

        /// <summary>
        /// Each block opens with one of these table lines on its own line, followed by the block's
        /// field lines.
        /// </summary>
        public const string DsxTableNames = "T Names";
        public const string DsxTableUdf = "T UDF";
        public const string DsxTableCards = "T Cards";

        /// <summary>
        /// Field line labels. Driver spells the same labels inline, so changing one here does not
        /// change the scripts it generates.
        /// </summary>
        public const string DsxFieldFirstName = "F FName";
        public const string DsxFieldLastName = "F LName";
        public const string DsxFieldCompany = "F Company";
        public const string DsxFieldVisitor = "F Visitor";
        public const string DsxFieldUdfNum = "F UdfNum";
        public const string DsxFieldUdfText = "F UdfText";
        public const string DsxFieldCardCode = "F Code";
        public const string DsxFieldCardNum = "F CardNum";
        public const string DsxFieldPin = "F PIN";
        public const string DsxFieldStartDate = "F StartDate";
        public const string DsxFieldStopDate = "F StopDate";
        public const string DsxFieldAccessLevel = "F AddAcl";

        /// <summary>
        /// Import files are named with this prefix plus a number and .txt, for example ^Imp7.txt.
        /// GenerateImportFilePath searches the folder for this prefix to choose the next number.
        /// </summary>
        public const string ImportFileNamePrefix = "^Imp";

        #endregion
    }
}
