/*
 * Turns one visitor's mapped field values into a DSX import script and drops it as a numbered text
 * file into the configured import folder. ExecuteCommand sends the command to the add, modify or
 * delete handler. Each handler builds its script from the per-table builders, writes it through
 * WriteImportScript, and then records the outcome in DriverManager.Instance.CommandResult, the
 * shared state the caller reads afterwards. The import folder and the card code column name also
 * come from DriverManager.Instance, so its settings must be loaded before a command runs.
 * Exceptions raised inside a command are logged and not rethrown.
 */
using Dalladex.AccessConnector.Base;

namespace Dalladex.DsxConnector
{
    using System;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// Driver is an Class which is used for execute the commands 
    /// </summary>
    class Driver
    {
        #region Instantiation
        /// <summary>
        /// Get logger
        /// </summary>
        static Logger GetLogger
        {
            get
            {
                // Every Driver instance logs through the single logger held by the DriverManager
                // singleton.
                return DriverManager.Instance.GetLogger;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// This method is used to execute the commands
        /// </summary>
        /// <param name="dataToTransfer">Data to transfer</param>
        /// <param name="command">Command to be executed</param>
        public void ExecuteCommand(DsxFieldMappings dataToTransfer, AcsCommands command)
        {
            GetLogger.RecordMessage("AccessControlDSX::ExecuteCommand: Start ", LogBase.MessageType.Debug);
            // Exceptions from any handler are caught below. A failure then leaves CommandResult as
            // the handler last set it, and only the log shows the error.
            try
            {
                // if any param is null then just exit
                if (dataToTransfer == null || command == AcsCommands.Unknown)
                {
                    // Returns without touching CommandResult, so the caller sees whatever result
                    // state was already there.
                    return;
                }

                GetLogger.RecordMessage("ExecuteCommand::Command: " + command, LogBase.MessageType.Info);
                // Commands not listed in this switch fall through with no action and no change to
                // the result.
                switch (command)
                {
                    case AcsCommands.AddVisitor:
                        this.AddVisitor(dataToTransfer);
                        break;
                    case AcsCommands.DeleteVisitor:
                        this.DeleteVisitor(dataToTransfer);
                        break;
                    case AcsCommands.ModifyVisitor:
                        this.ModifyVisitor(dataToTransfer);
                        break;

                    case AcsCommands.GetBadgeIdColumnName:
                        // dataToTransfer must still be non-null to reach this case, even though
                        // this command does not read it.
                        GetBadgeIdColumnName();
                        break;
                    
                }
            }
            catch (Exception exception)
            {
                GetLogger.RecordMessage("ExecuteCommand ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(exception, LogBase.MessageType.Error);
            }
            GetLogger.RecordMessage("AccessControlDSX::ExecuteCommand: End ", LogBase.MessageType.Debug);
        }

        /// <summary>
        /// This method is used to get the badge column name
        /// </summary>
        private static void GetBadgeIdColumnName()
        {
            try
            {
                // The result text is the name of the database column that holds the card code,
                // taken from the settings mappings. The same name is used as the key for
                // DbColumnUpdates elsewhere in this class.
                var fieldMappings = DriverManager.Instance.Settings.FieldMappings;
                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.Success;
                DriverManager.Instance.CommandResult.ResultText = fieldMappings.CardCode;
            }
            catch (Exception)
            {
                // Any exception, such as Settings being null, yields UnknownError with empty
                // result text.
                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.UnknownError;
                DriverManager.Instance.CommandResult.ResultText = String.Empty;
            }
        }

        /// <summary>
        /// This method is used to add the visitor in DSX system
        /// </summary>
        /// <param name="dataToTransfer">Data to transfer</param>
        private void AddVisitor(DsxFieldMappings dataToTransfer)
        {
            GetLogger.RecordMessage("AddVisitor: Start ", LogBase.MessageType.Debug);                        
            if (String.IsNullOrEmpty(dataToTransfer.CardCode))  // we need a cardcode
            {
                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.UnknownError;
                // Clearing first drops any updates already in the shared result. The caller then
                // gets exactly one update, which empties the card code column.
                DriverManager.Instance.CommandResult.DbColumnUpdates.Clear();
                DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.CardCode, "");
                return;
            }
            var visitorscript = this.GetAddVisitorScript(dataToTransfer);
            // GetAddVisitorScript returns null when location, UDF number or unique id is missing.
            // WriteImportScript treats null as a failed write, so those cases also land in this
            // failure branch.
            if (!this.WriteImportScript(visitorscript, DriverManager.Instance.Settings.ImportFileFolder))
            {
                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.UnknownError;
                DriverManager.Instance.CommandResult.DbColumnUpdates.Clear();
                DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.CardCode, "");
            }
            else
            {
                // On success the card code is written back to its mapped column. For example, code
                // 12345 is recorded against the column name taken from the settings.
                DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.CardCode, dataToTransfer.CardCode);
                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.Success;
            }
            GetLogger.RecordMessage("AddVisitor: End ", LogBase.MessageType.Debug);
        }

        /// <summary>
        /// Updates an existing visitor with a script that deletes and then rewrites its Names
        /// record before writing UDF and card data. The result is set the same way as in
        /// AddVisitor.
        /// </summary>
        private void ModifyVisitor(DsxFieldMappings dataToTransfer)
        {
            GetLogger.RecordMessage("ModifyVisitor: Start ", LogBase.MessageType.Debug);
          
            // An empty badge code on modify removes the visitor instead of failing, and the result
            // is the delete's: success with the code column cleared once the script is written.
            if (String.IsNullOrEmpty(dataToTransfer.CardCode))  // treat as delete if no code is defined
            { 
                this.DeleteVisitor(dataToTransfer);
                return;
            }
            else
            {
                var visitorscript = this.GetModifyVisitorScript(dataToTransfer);
                // A missing location, UDF number or unique id makes the script null. The write
                // then fails and the card code column is blanked.
                if (!this.WriteImportScript(visitorscript, DriverManager.Instance.Settings.ImportFileFolder))
                {
                    DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.UnknownError;
                    DriverManager.Instance.CommandResult.DbColumnUpdates.Clear();
                    DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.CardCode, "");
                }
                else
                {
                    DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.CardCode, dataToTransfer.CardCode);
                    DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.Success;
                }
            }
            GetLogger.RecordMessage("ModifyVisitor: End ", LogBase.MessageType.Debug);
        }

        /// <summary>
        /// This method is used to delete the visitor
        /// </summary>
        /// <param name="dsxFieldMappings">Data to transfer</param>
        private void DeleteVisitor(DsxFieldMappings dsxFieldMappings)
        {
            GetLogger.RecordMessage("DeleteVisitor: Start ", LogBase.MessageType.Debug);

            // The delete script needs location, UDF number and unique id but no card code. This is
            // why ModifyVisitor can send a visitor with an empty code here.
            var visitorscript = this.GetDeleteVisitorScript(dsxFieldMappings);
            // Success, and the cleared code column, only once the script reached the import folder.
            if (!this.WriteImportScript(visitorscript, DriverManager.Instance.Settings.ImportFileFolder))
            {
                // On failure DbColumnUpdates is left unchanged. The add and modify failure paths,
                // by contrast, clear it and blank the code.
                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.UnknownError;
            }
            else
            {
                DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.Success;
                DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.CardCode, "");
            }
            GetLogger.RecordMessage("DeleteVisitor: End ", LogBase.MessageType.Debug);
        }


        /// <summary>
        /// This method is used to set generate code and return code while exception occured
        /// </summary>
        /// <param name="resultCode">Result code</param>
        /// <param name="exception">Exception</param>
        private static void SetResultException(CommandResultCodes resultCode, System.Exception exception)
        {
            // this method doesn't need to be public, so can find callers based on method name
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
            // Frame 1 is the direct caller, so a call from WriteImportScript logs
            // "WriteImportScript " as the error message.
            string callingMethod = st.GetFrame(1).GetMethod().Name;

            // Only the result code is set here. ResultText and DbColumnUpdates are left to the
            // command handlers.
            DriverManager.Instance.CommandResult.ResultCode = resultCode;
            GetLogger.RecordMessage(callingMethod + " ", LogBase.MessageType.Error);
            if (exception != null)
            {
                GetLogger.RecordMessage(exception, LogBase.MessageType.Error);
            }
        }

        /// <summary>
        /// This method is used to get add visitor script
        /// </summary>
        /// <param name="dataToTransfer">Data to transfer</param>
        /// <returns>Dsx import script</returns>
        private string GetAddVisitorScript(DsxFieldMappings dataToTransfer)
        {
            // update dsx records
            if (dataToTransfer == null)
            {
                return null;
            }
            // All four values are needed for the header line. A null return becomes a failed write
            // in WriteImportScript.
            if (string.IsNullOrEmpty(dataToTransfer.CardCode) ||
                 string.IsNullOrEmpty(dataToTransfer.DsxLocation) ||
                 string.IsNullOrEmpty(dataToTransfer.DsxUniqueIdUdf) ||
                 string.IsNullOrEmpty(dataToTransfer.UniqueId))
            {
                return null;
            }
            // The header identifies the record by location, UDF number and unique id. For example,
            // location 1, UDF 2 and id V42 give I L1 U2 ^V42^^^.
            string headerRow = "I L" + FieldValue(dataToTransfer.DsxLocation) + " U" + FieldValue(dataToTransfer.DsxUniqueIdUdf) + " ^" + FieldValue(dataToTransfer.UniqueId) + "^^^" + System.Environment.NewLine;
            string allRows = headerRow;
            // Blocks follow in Names, UDF, Cards order, each closed with W. Each builder already
            // ends with a newline, so the added one leaves a blank line between blocks.
            allRows += BuildNamesTable(dataToTransfer, false) + System.Environment.NewLine;
            allRows += BuildUdfTable(dataToTransfer, false) + System.Environment.NewLine;
            allRows += BuildCardsTable(dataToTransfer, false) + System.Environment.NewLine;
            return allRows;
        }

        private string GetModifyVisitorScript(DsxFieldMappings dataToTransfer)
        {
            // the modify will require the unique id to be present.                                    
            // update dsx records
            if (dataToTransfer == null)
            {
                return null;
            }
            // Applies the same four required values as the add script, so a modify cannot run
            // without a card code.
            if (string.IsNullOrEmpty(dataToTransfer.CardCode) ||
                 string.IsNullOrEmpty(dataToTransfer.DsxLocation) ||
                 string.IsNullOrEmpty(dataToTransfer.DsxUniqueIdUdf) ||
                 string.IsNullOrEmpty(dataToTransfer.UniqueId))
            {
                return null;
            }
            string headerRow = "I L" + FieldValue(dataToTransfer.DsxLocation) + " U" + FieldValue(dataToTransfer.DsxUniqueIdUdf) + " ^" + FieldValue(dataToTransfer.UniqueId) + "^^^" + System.Environment.NewLine;            
            // The header is written twice. It comes first with a Names block ending in D, then
            // again with a Names block ending in W, so the name record is deleted and rewritten
            // within one file.
            string allRows = headerRow + BuildNamesTable(dataToTransfer, true) + System.Environment.NewLine;
            allRows += headerRow + BuildNamesTable(dataToTransfer, false) + System.Environment.NewLine;

            // The UDF and Cards blocks follow the second Names block under the same header, as in
            // the add script.
            allRows += BuildUdfTable(dataToTransfer, false) + System.Environment.NewLine;
            allRows += BuildCardsTable(dataToTransfer, false) + System.Environment.NewLine;
            return allRows;
        }


        /// <summary>
        /// This method is used to get delete visitor script
        /// </summary>
        /// <param name="dataToTransfer">Data to transfer</param>
        /// <returns>Dsx import script</returns>
        private string GetDeleteVisitorScript(DsxFieldMappings dataToTransfer)
        {            
            // update dsx records
            if (dataToTransfer == null)
            {
                return null;
            }
            // Card code is not checked here, so a visitor with an empty code can still be deleted.
            if (string.IsNullOrEmpty(dataToTransfer.DsxLocation) ||
                string.IsNullOrEmpty(dataToTransfer.DsxUniqueIdUdf) ||
                string.IsNullOrEmpty(dataToTransfer.UniqueId))
            {
                return null;
            }

            string headerRow = "I L" + FieldValue(dataToTransfer.DsxLocation) + " U" + FieldValue(dataToTransfer.DsxUniqueIdUdf) + " ^" + FieldValue(dataToTransfer.UniqueId) + "^^^" + System.Environment.NewLine;
            string allRows = headerRow;
            // Only a Names block ending in D is sent. No UDF or Cards block is included.
            allRows += BuildNamesTable(dataToTransfer, true) + System.Environment.NewLine;
            return allRows;
        }

        /// <summary>
        /// In delete mode only the first and last name lines come before D. Otherwise company and
        /// the visitor flag are added before W.
        /// </summary>
        private string BuildNamesTable(DsxFieldMappings dataToTransfer, bool deleteAcsData)
        {
            if (dataToTransfer == null)
            {
                return null;
            }
            string namesRow = Constants.DsxTableNames + System.Environment.NewLine;
            namesRow += "F FName ^" + FieldValue(dataToTransfer.FirstName) + "^^^" + System.Environment.NewLine;
            namesRow += "F LName ^" + FieldValue(dataToTransfer.LastName) + "^^^" + System.Environment.NewLine;
            if (deleteAcsData)
            {
                namesRow += Constants.DsxTableCommandDelete + System.Environment.NewLine;
            }
            else
            {
                namesRow += "F Company ^" + FieldValue(dataToTransfer.Company) + "^^^" + System.Environment.NewLine;
                // The visitor flag is written as 1 or 0, giving ^1^^^ for a visitor.
                namesRow += "F Visitor ^" + (dataToTransfer.IsVisitor ? 1 : 0) + "^^^" + System.Environment.NewLine;
                namesRow += Constants.DsxTableCommandWrite + System.Environment.NewLine;
            }
            return namesRow;
        }

        /// <summary>
        /// Pairs the UDF number with the unique id text. These are the same two values that
        /// identify the record in the header line.
        /// </summary>
        private string BuildUdfTable(DsxFieldMappings dataToTransfer, bool deleteAcsData)
        {
            if (dataToTransfer == null)
            {
                return null;
            }
            string udfRow = Constants.DsxTableUdf + System.Environment.NewLine;
            udfRow += "F UdfNum ^" + FieldValue(dataToTransfer.DsxUniqueIdUdf) + "^^^" + System.Environment.NewLine;
            udfRow += "F UdfText ^" + FieldValue(dataToTransfer.UniqueId) + "^^^" + System.Environment.NewLine;
            if (deleteAcsData)
            {
                udfRow += Constants.DsxTableCommandDelete + System.Environment.NewLine;
            }
            else
            {
                udfRow += Constants.DsxTableCommandWrite + System.Environment.NewLine;
            }
            return udfRow;
        }

        /// <summary>
        /// In delete mode only the card code line comes before D. Otherwise PIN, dates, card number
        /// and access level follow before W, each as the text FieldValue produces from it.
        /// </summary>
        private string BuildCardsTable(DsxFieldMappings dataToTransfer, bool deleteAcsData)
        {
            if (dataToTransfer == null)
            {
                return null;
            }

            string cardsRow = Constants.DsxTableCards + System.Environment.NewLine;
            cardsRow += "F Code ^" + FieldValue(dataToTransfer.CardCode) + "^^^" + System.Environment.NewLine;
            if (deleteAcsData)
            {
                cardsRow += Constants.DsxTableCommandDelete + System.Environment.NewLine;
            }
            else
            {
                cardsRow += "F PIN ^" + FieldValue(dataToTransfer.Pin) + "^^^" + System.Environment.NewLine;
                cardsRow += "F StartDate ^" + FieldValue(dataToTransfer.StartDate) + "^^^" + System.Environment.NewLine;
                cardsRow += "F StopDate ^" + FieldValue(dataToTransfer.EndDate) + "^^^" + System.Environment.NewLine;
                cardsRow += "F CardNum ^" + FieldValue(dataToTransfer.CardNumber) + "^^^" + System.Environment.NewLine;
                cardsRow += "F AddAcl ^" + FieldValue(dataToTransfer.DsxAccessLevel) + "^^^" + System.Environment.NewLine;
                cardsRow += Constants.DsxTableCommandWrite + System.Environment.NewLine;
            }
            return cardsRow;
        }

        /// <summary>
        /// Formats a value for a script field, leaving out line breaks, other control characters and the field delimiter
        /// </summary>
        /// <param name="value">Field value</param>
        /// <returns>Field text</returns>
        private static string FieldValue(object value)
        {
            // A null value becomes an empty field, which gives ^^^^ once the prefix and suffix are
            // added.
            if (value == null)
            {
                return String.Empty;
            }
            string text = value.ToString();
            var builder = new System.Text.StringBuilder(text.Length);
            foreach (char c in text)
            {
                // Dropping ^ keeps a value from closing its field early, and dropping control
                // characters keeps it on one line. For example, A^B followed by a line break and C
                // becomes ABC.
                if (c == '^' || Char.IsControl(c))
                {
                    continue;
                }
                builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Writes data to import script
        /// </summary>
        /// <param name="importScriptText">Import script content text</param>
        /// <param name="importFileFolder">Folder the import file is moved to</param>
        private bool WriteImportScript(string importScriptText, string importFileFolder)
        {
            // A null script from a builder counts as a failed write, so its callers report
            // UnknownError.
            if (string.IsNullOrEmpty(importScriptText))
            {
                return false;
            }

            try
            {
                // The script is first written next to the executing assembly under a fixed name,
                // then moved into the import folder.
                string filePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(filePath))
                {
                    return false;
                }

                string filename = filePath + @"\ImportFile.txt";
                // File.CreateText overwrites any ImportFile.txt already in that location.
                StreamWriter streamWriter = File.CreateText(filename);
                streamWriter.Write(importScriptText);
                streamWriter.Close();

                // generate a unique file name
                string dsxImportName = GenerateImportFilePath(importFileFolder);

                // If GenerateImportFilePath returned an empty path, or the target file already
                // exists, File.Move throws. The catch then records UnknownError and returns false.
                File.Move(filename, dsxImportName);
            }
            catch (System.Exception exception)
            {
                // SetResultException logs WriteImportScript as the calling method's name.
                Driver.SetResultException(CommandResultCodes.UnknownError, exception);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Picks the next numbered import file name by scanning the folder for prefixed .txt files.
        /// Returns an empty string when the folder setting is empty or the scan fails.
        /// </summary>
        private string GenerateImportFilePath(string importFileFolder)
        {
            if (String.IsNullOrEmpty(importFileFolder))
            {
                return String.Empty;
            }
            string saveFilePath;
            // check the folder for the most recent default file
            try 
            {
                string[] arrFiles = Directory.GetFiles(importFileFolder, Constants.ImportFileNamePrefix + "*.txt");

                // Starting from the file count keeps the new number above it. For example, with
                // ^Imp3.txt and ^Imp9.txt present the count is 2 and the highest number is 9, so
                // the new file is ^Imp10.txt.
                int lastFileNumber = arrFiles.Length;   // default to this if something goes wrong
                for (int i = 0; i < arrFiles.Length; i++)
                {
                    string fileName = arrFiles[i];
                    if (String.IsNullOrEmpty(fileName))
                    {
                        continue;
                    }
                    fileName = Path.GetFileNameWithoutExtension(fileName);

                    // Names whose remainder is not a whole number, such as ^ImpOld, are skipped by
                    // TryParse, but they still add to the starting count.
                    fileName = fileName.Replace(Constants.ImportFileNamePrefix, "");

                    int fileNameNumber;
                    if (Int32.TryParse(fileName, out fileNameNumber))
                    {
                        lastFileNumber = (fileNameNumber > lastFileNumber) ? fileNameNumber : lastFileNumber;
                    }
                }
                // create path for the new file number
                lastFileNumber++;
                // Folder and name are joined with a backslash whether or not the folder setting
                // already ends with one.
                saveFilePath = importFileFolder + @"\" + Constants.ImportFileNamePrefix + lastFileNumber + ".txt";  // looking for format "c:\DSXinterface\^Imp1.txt"
            }
            catch (Exception)
            {
                // Any exception, such as a missing folder, gives an empty path, which makes the
                // later File.Move throw.
                saveFilePath = String.Empty;
            }
            return saveFilePath;
        }
        #endregion
    }
}
