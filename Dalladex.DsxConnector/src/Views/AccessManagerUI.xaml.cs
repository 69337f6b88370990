/*
 * WPF window for editing how visitor records are sent to DSX. The constructor loads the settings
 * file named on the command line into the DriverManager singleton, then fills the controls from
 * its settings. Saving copies the controls back into those shared settings and validates them. If
 * they pass, it writes them to the same file and offers to close. The debug handlers reuse the
 * same DSX values but take record values from test text boxes. They then run add, modify or delete
 * commands and show the result XML. Apart from the file name, all state lives in
 * DriverManager.Instance.Settings rather than in this window.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Dalladex.AccessConnector.Base;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Utilities = Dalladex.AccessConnector.Base.Utilities;

namespace Dalladex.DsxConnector.Views
{
    public partial class AccessManagerUI : IAccessManagerUI
    {
        const string MsgCloseAccessManager = "Close Access Manager and discard any changes made to the settings?";
        /// <summary>
        /// Shown as a Yes/No prompt after a successful save; Yes closes the application.
        /// </summary>
        const string MsgSettingsSaved = "The configuration has been saved.\n\nDo you want to close Access Manager?";
        const string MsgSuccess = "Success";

        /// <summary>
        /// Read once in the constructor; the same path is used to load settings and, in
        /// CmdSaveClick, to write them back.
        /// </summary>
        readonly string _settingsFileName;

        public AccessManagerUI()
        {
            InitializeComponent();

            _settingsFileName = GetSettingsFileName();
            // Must run before the two WriteValues calls below, because both read
            // DriverManager.Instance.Settings.
            DriverManager.Instance.LoadSettingsFile(_settingsFileName);

            var programName = SystemUtils.GetParentProgramName();

            lblTitle.Text = programName + " <--> DSX";
            lblSettingsDirections.Text = "Enter the DSX Access Level that visitors will be assigned and map the DSX group fields to "
                                         + programName
                                         + " record fields. When a record is saved in "
                                         + programName
                                         + ", the mapped values will be sent to the DSX system.";
            // The source name comes from the card source properties loaded by DriverManager.
            lblLobbyTrackFields.Content = string.Format("{0} Fields", DriverManager.Instance.CardSourceProps.CardSourceName);

            WriteValuesToConfigurationUI();
            WriteValuesToFieldMappingUI();
        }

        #region Required Methods

        /// <summary>
        /// Asks for confirmation and shuts down only on Yes; nothing is written to the settings
        /// file on this path.
        /// </summary>
        public void ExitApp()
        {
            var rc = MessageBox.Show(
                    MsgCloseAccessManager,
                    "Abandon Changes",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

            if(rc == MessageBoxResult.Yes)
            {
                Application.Current.Shutdown();
            }
        }

        #endregion

        #region UI Methods

        /// <summary>
        /// The settings file name is read from the third command-line entry. Any exception while
        /// reading it yields an empty string, which is then passed to LoadSettingsFile.
        /// </summary>
        static string GetSettingsFileName()
        {
            try
            {
                // Calling application should have passed the file name as an argument
                var args = Environment.GetCommandLineArgs();
                return args.Count() > 1 ? args[2] : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }


        void WriteValuesToConfigurationUI()
        {
            txtImportFileFolder.Text = DriverManager.Instance.Settings.ImportFileFolder;
            txtLocationNum.Text = DriverManager.Instance.Settings.FieldMappings.DsxLocation;
            txtUDFFieldNumber.Text = DriverManager.Instance.Settings.FieldMappings.DsxUniqueIdUdf;
            chkIsVisitor.IsChecked = DriverManager.Instance.Settings.FieldMappings.IsVisitor;
        }


        void WriteValuesToFieldMappingUI()
        {
            txtDsxAccessLevel.Text = DriverManager.Instance.Settings.FieldMappings.DsxAccessLevel;

            // Sorted before filling, so all nine combo boxes list the fields in the same order.
            // When null, the sort is skipped and null is passed on to FillComboBox.
            var sourceFields = DriverManager.Instance.CardSourceProps.CardSourceDatabaseFields;

            if(sourceFields != null)
                sourceFields.Sort();

            Utilities.FillComboBox(cmbUniqueId, sourceFields, DriverManager.Instance.Settings.FieldMappings.UniqueId);
            Utilities.FillComboBox(cmbCardCode, sourceFields, DriverManager.Instance.Settings.FieldMappings.CardCode);
            Utilities.FillComboBox(cmbCardNumber, sourceFields, DriverManager.Instance.Settings.FieldMappings.CardNumber);
            Utilities.FillComboBox(cmbFirstName, sourceFields, DriverManager.Instance.Settings.FieldMappings.FirstName);
            Utilities.FillComboBox(cmbLastName, sourceFields, DriverManager.Instance.Settings.FieldMappings.LastName);
            Utilities.FillComboBox(cmbCompany, sourceFields, DriverManager.Instance.Settings.FieldMappings.Company);
            Utilities.FillComboBox(cmbEnableDate, sourceFields, DriverManager.Instance.Settings.FieldMappings.StartDate);
            Utilities.FillComboBox(cmbExpirationDate, sourceFields, DriverManager.Instance.Settings.FieldMappings.EndDate);
            Utilities.FillComboBox(cmbPIN, sourceFields, DriverManager.Instance.Settings.FieldMappings.Pin);
        }

        #endregion

        #region Data Methods

        /// <summary>
        /// Order matters only for readability; both halves write straight into the shared settings
        /// object, so its values change before any validation runs.
        /// </summary>
        private void ReadValuesFromUI()
        {
            ReadConfigurationFromUI();
            ReadFieldMappingSettingsFromUI();
        }


        private void ReadConfigurationFromUI()
        {
            // Text boxes are trimmed, so a value of only spaces becomes empty and fails the
            // required checks in AreConfigurationSettingsValid.
            DriverManager.Instance.Settings.ImportFileFolder = txtImportFileFolder.Text.Trim();
            DriverManager.Instance.Settings.FieldMappings.DsxLocation = txtLocationNum.Text.Trim();
            DriverManager.Instance.Settings.FieldMappings.DsxUniqueIdUdf = txtUDFFieldNumber.Text.Trim();
            DriverManager.Instance.Settings.FieldMappings.IsVisitor = chkIsVisitor.IsChecked.Value;
        }


        private void ReadFieldMappingSettingsFromUI()
        {
            DriverManager.Instance.Settings.FieldMappings.DsxAccessLevel = txtDsxAccessLevel.Text.Trim();
            // Combo box text is stored as shown, without trimming.
            DriverManager.Instance.Settings.FieldMappings.UniqueId = cmbUniqueId.Text;
            DriverManager.Instance.Settings.FieldMappings.CardCode = cmbCardCode.Text;
            DriverManager.Instance.Settings.FieldMappings.CardNumber = cmbCardNumber.Text;
            DriverManager.Instance.Settings.FieldMappings.FirstName = cmbFirstName.Text;
            DriverManager.Instance.Settings.FieldMappings.LastName = cmbLastName.Text;
            DriverManager.Instance.Settings.FieldMappings.Company = cmbCompany.Text;
            DriverManager.Instance.Settings.FieldMappings.StartDate = cmbEnableDate.Text;
            DriverManager.Instance.Settings.FieldMappings.EndDate = cmbExpirationDate.Text;
            DriverManager.Instance.Settings.FieldMappings.Pin = cmbPIN.Text;
        }


        /// <summary>
        /// Returns a separate object that is not stored in the settings. The DSX values come from
        /// the same configuration boxes as the saved settings, but the record values come from the
        /// test text boxes rather than the field-name combo boxes.
        /// </summary>
        private DsxFieldMappings ReadDebugDataFromUI()
        {
            return new DsxFieldMappings
                                   {
                                       IsVisitor = chkIsVisitor.IsChecked.Value,
                                       DsxLocation = txtLocationNum.Text.Trim(),
                                       DsxUniqueIdUdf = txtUDFFieldNumber.Text.Trim(),
                                       DsxAccessLevel = txtDsxAccessLevel.Text.Trim(),
                                       UniqueId = txtUniqueId.Text,
                                       CardCode = txtCardCode.Text,
                                       CardNumber = txtCardNo.Text,
                                       FirstName = txtFirstname.Text,
                                       LastName = txtLastname.Text,
                                       Company = txtCompany.Text,
                                       StartDate = txtStartDate.Text,
                                       EndDate = txtEndDate.Text,
                                       Pin = txtPIN.Text
                                   };
        }


        /// <summary>
        /// Configuration checks run first and stop at the first failure, each with its own message.
        /// The mapping checks then collect every missing field into one warning. For example, if
        /// UniqueId and Company are both blank, the warning lists two lines. First name, card
        /// number, dates, PIN and access level are not required here.
        /// </summary>
        private static bool AreSettingsValid()
        {
            string msg = string.Empty;

            var rc = AreConfigurationSettingsValid();

            if(rc == false)
                return false;

            if(string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.UniqueId))
            {
                msg += " - Unique ID cannot be blank" + Environment.NewLine;
                rc = false;
            }

            if(string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.LastName))
            {
                msg += " - Last Name cannot be blank" + Environment.NewLine;
                rc = false;
            }

            if(string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.Company))
            {
                msg += " - Company cannot be blank" + Environment.NewLine;
                rc = false;
            }

            if(string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.CardCode))
            {
                msg += " - Card Code cannot be blank" + Environment.NewLine;
                rc = false;
            }

            if(rc == false)
            {
                msg = "At least one required field is not mapped." + Environment.NewLine +
                      Environment.NewLine +
                      msg +
                      Environment.NewLine +
                      "Please map the missing fields and try again.";

                MessageBox.Show(
                    msg,
                    "Required Fields(s) Missing",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning);

                return false;
            }

            return true;
        }


        /// <summary>
        /// Checks run in a fixed order: folder set, folder exists, location number, unique-ID UDF
        /// number. Only the first failure is reported, so fixing it may reveal the next on the
        /// following save.
        /// </summary>
        private static bool AreConfigurationSettingsValid()
        {
            var folder = DriverManager.Instance.Settings.ImportFileFolder;

            if(string.IsNullOrEmpty(folder))
            {
                MessageBox.Show(
                    "The location where the import file is to be written to must be set.",
                    "Import File Location Missing",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning);

                return false;
            }

            // Runs only after the empty check above, so Directory.Exists always gets a non-empty
            // path here.
            if(!Directory.Exists(folder))
            {
                MessageBox.Show(
                    "The entered Import File Folder does not exist.  Select a different folder.",
                    "Invalid Import File Folder",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return false;
            }

            if(string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.DsxLocation))
            {
                MessageBox.Show(
                    "Enter a location number for this group.",
                    "Required Location Number Missing",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return false;
            }
            if(string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.DsxUniqueIdUdf))
            {
                MessageBox.Show(
                    "Enter the user defined field number that corresponsed with the Unique ID field.",
                    "Unique ID UDF Number Missing",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return false;
            }


            return true;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// The chosen path is copied only when the dialog returns OK. It is not checked until save
        /// time, and the dialog is disposed either way.
        /// </summary>
        private void cmdBrowse_Click(object sender, RoutedEventArgs e)
        {
            var folderDialog = new FolderBrowserDialog();

            if(folderDialog.ShowDialog() == DialogResult.OK)
            {
                txtImportFileFolder.Text = folderDialog.SelectedPath;
            }

            folderDialog.Dispose();
        }

        // ReSharper disable UnusedMember.Local


        private void CmdAddVisitorClick(object sender, RoutedEventArgs e)
        {
            // The three debug handlers differ only in the command sent.
            txtResult.Clear();

            // Update values from UI
            ReadValuesFromUI();
            // ReadValuesFromUI has already pushed the current controls into the shared settings.
            // The debug object is built separately from the same boxes plus the test fields.
            var values = ReadDebugDataFromUI();

            // Send command
            DriverManager.Instance.DebugExecuteCommand(values, AcsCommands.AddVisitor);
            
            // Get result
            txtResult.Text = DateTime.Now + Environment.NewLine + DriverManager.Instance.GetResultXml();
        }


        private void CmdModifyVisitorClick(object sender, RoutedEventArgs e)
        {
            txtResult.Clear();

            // Update values from UI
            ReadValuesFromUI();
            // As in the add handler, the shared settings are updated from the controls before the
            // modify command is sent, even though nothing is saved to file.
            var values = ReadDebugDataFromUI();

            // Send command
            DriverManager.Instance.DebugExecuteCommand(values, AcsCommands.ModifyVisitor);
            
            // Get result
            txtResult.Text = DateTime.Now + Environment.NewLine + DriverManager.Instance.GetResultXml();
        }


        private void CmdDeleteVisitorClick(object sender, RoutedEventArgs e)
        {
            txtResult.Clear();

            // Update values from UI
            ReadValuesFromUI();
            // As in the add handler, the shared settings are updated from the controls before the
            // delete command is sent.
            var values = ReadDebugDataFromUI();

            // Send command
            DriverManager.Instance.DebugExecuteCommand(values, AcsCommands.DeleteVisitor);
            
            // Get result
            txtResult.Text = DateTime.Now + Environment.NewLine + DriverManager.Instance.GetResultXml();
        }
        
        // ReSharper restore UnusedMember.Local


        private void CmdSaveClick(object sender, RoutedEventArgs e)
        {
            // Settings are copied into memory before validation. If validation fails, the file is
            // left untouched but the in-memory settings keep the edits.
            ReadValuesFromUI();

            if(AreSettingsValid() == false)
                return;

            // Written to the same path that was loaded at startup.
            DriverManager.Instance.WriteAccessManagerSettingsToLobbyTrackTmpFile(_settingsFileName);

            var rc = MessageBox.Show(
                    MsgSettingsSaved,
                    MsgSuccess,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

            if(rc == MessageBoxResult.Yes)
            {
                Application.Current.Shutdown();
            }
        }


        private void CmdCancelClick(object sender, RoutedEventArgs e)
        {
            // Closes immediately without the confirmation that ExitApp asks for, discarding
            // unsaved changes.
            Application.Current.Shutdown();
        }

        #endregion
    }
}
