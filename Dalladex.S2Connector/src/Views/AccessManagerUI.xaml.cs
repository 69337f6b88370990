/*
 * Code-behind for a WPF window that edits how the host program talks to an S2 NetBox: the
 * connection settings, the card format and access level given to visitors, and the mapping of host
 * record fields to S2 fields. The constructor loads a settings file through the DriverManager
 * singleton and copies its values into the controls. Login runs on a BackgroundWorker that reports
 * progress to a status panel and stores card formats and access levels in two list fields. The
 * completion handler then loads those lists into combo boxes. Saving copies the controls back into
 * DriverManager.Instance.Settings, validates them and writes them to the same file. Debug buttons
 * send one visitor command and show the returned XML.
 */
using Dalladex.AccessConnector.Base;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dalladex.S2Connector.Views
{
    public partial class AccessManagerUI : IAccessManagerUI
    {
        /// <summary>
        /// Status texts shown in lblProgressBar by the login worker; MsgSuccess is also the caption
        /// of the dialog shown after saving.
        /// </summary>
        private const string MsgContactingServer = "Attempting to contact S2 NetBox...";
        private const string MsgLoginSuccess = "Login successful...";
        private const string MsgLoginFailed = "Unable to login to NetBox, check user name and password";
        private const string MsgErrorContactingServer = "Unable to contact NetBox, check IP Address";
        private const string MsgUnknownErrorOccured = "An unknown error occured, see log file for details";
        private const string MsgRetrievingS2Groups = "Retrieving data...";
        private const string MsgUnableToRetrieveS2CardFormats = "Unable to retrieve S2 card formats.";
        private const string MsgUnableToRetrieveS2AccessLevels = "Unable to retrieve S2 access levels.";
        private const string MsgCloseAccessManager = "Close Access Manager and discard any changes made to the settings?";
        private const string MsgSettingsSaved = "The configuration has been saved.\n\nDo you want to close Access Manager?";
        private const string MsgSuccess = "Success";
       
        /// <summary>
        /// Runs LoginToS2ServerDoWork off the UI thread. Its progress and completion handlers are
        /// raised back on the UI thread that started it, so they may touch controls.
        /// </summary>
        readonly BackgroundWorker _loginToS2ServerWorker = new BackgroundWorker();
        /// <summary>
        /// Read once from the command line, then used both to load the settings at startup and to
        /// write them on save.
        /// </summary>
        private readonly string _settingsFileName;
    
        /// <summary>
        /// Filled by the login worker and read by the fill methods. It stays empty until the worker
        /// has logged in and fetched data, so the combo boxes first show only the saved values.
        /// </summary>
        private List<string> _s2CardFormats = new List<string>();
        private List<string> _s2AccessLevels = new List<string>();
        /// <summary>
        /// Saved when a login starts and restored when the worker completes.
        /// </summary>
        private Cursor _originalCursor;

        public AccessManagerUI()
        {
            InitializeComponent();

            // Setup the worker thread that tests the S2 connection and retrieves S2 card formats and access levels.
            _loginToS2ServerWorker.WorkerReportsProgress = true;
            _loginToS2ServerWorker.WorkerSupportsCancellation = true;
            _loginToS2ServerWorker.DoWork += LoginToS2ServerDoWork;
            _loginToS2ServerWorker.ProgressChanged += LoginToS2ServerProgressChanged;
            _loginToS2ServerWorker.RunWorkerCompleted += LoginToS2ServerRunWorkerCompleted;
            
            // Set the title 
            var parentProgramName = SystemUtils.GetParentProgramName();
            lblTitle.Text = parentProgramName + " <--> S2";

            // Describe where the settings were saved to.
            lblSettingsDirections.Text = @"Select the S2 Card Format and Access Level that visitors will be assigned and map the S2 group fields to " +
                                         parentProgramName + " record fields. When a record is saved in " + parentProgramName + ", the mapped values will be " +
                                         "sent to the S2 NetBox.";

            // Settings must be loaded before the lines below, which read CardSourceProps and
            // Settings from DriverManager to fill the labels and controls.
            _settingsFileName = GetSettingsFileName();
            DriverManager.Instance.LoadSettingsFile(_settingsFileName);

            lblLobbyTrackFields.Content = parentProgramName + " " + DriverManager.Instance.CardSourceProps.CardSourceName + " Fields";
 
            // Fill the login settings.
            WriteValuesToConnectionUI();  

            // Fill the field mapping tab
            WriteValuesToFieldMappingUI();
        }

        /// <summary>
        /// Called from the ViewModel to close the UI.
        /// </summary>
        public void ExitApp()
        {
            // Only a Yes answer logs out and ends the application; No leaves the window open with
            // its unsaved edits.
            const string caption = "Abandon Changes";
            var result = MessageBox.Show(MsgCloseAccessManager, caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                DriverManager.Instance.Logout();
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Get the settings file name that was passed in as a parameter.
        /// </summary>
        /// <returns></returns>
        private static string GetSettingsFileName()
        {
            // Takes element 2 of the argument array, where element 0 is the executable path. Any
            // exception while reading it gives an empty name, which is then used unchanged for
            // both loading and saving.
            try
            {
                var arguments = Environment.GetCommandLineArgs();
                return arguments.Count() > 1 ? arguments[2] : string.Empty;
            }
            catch(Exception)
            {
                return string.Empty;   
            }
        }
 
        /// <summary>
        /// Threaded call to log into the S2 server and retrieve S2 card formats and access levels.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LoginToS2ServerDoWork(object sender, DoWorkEventArgs e)
        {
            // Progress is reported through this worker; any other sender ends the work with no
            // report.
            var worker = sender as BackgroundWorker;
            if (worker == null) return;
            // No message is attached, so the progress handler moves only the bar and the contact
            // text stays.
            worker.ReportProgress(10);

            // Login to the server
            var result = DriverManager.Instance.Login();

            var cmdResultDescription = string.Empty;
            // Every result other than Success reports 100 percent with its message and ends the
            // work before any data is fetched. In that case both list fields keep their previous
            // contents.
            switch (result)
            {
                case CommandResultCodes.ConnectionTimeout:
                    worker.ReportProgress(100, MsgErrorContactingServer);
                    // The pause keeps the error on the status panel, because the completion
                    // handler collapses that panel as soon as this method returns.
                    Thread.Sleep(4000);
                    return;
                case CommandResultCodes.Unauthorized:
                    worker.ReportProgress(100, MsgLoginFailed);
                    Thread.Sleep(4000);
                    return;
                case CommandResultCodes.Success:
                    // Success reports only 25 percent and falls through to data retrieval.
                    worker.ReportProgress(25, MsgLoginSuccess);
                    Thread.Sleep(500);
                    break;
                default:
                    worker.ReportProgress(100, MsgUnknownErrorOccured);
                    Thread.Sleep(4000);
                    return;
            }

            worker.ReportProgress(50, MsgRetrievingS2Groups);
            Thread.Sleep(500);

            // Retrieve S2 card formats
            _s2CardFormats = DriverManager.Instance.GetS2CardFormats();

            // Retrieve S2 access levels
            _s2AccessLevels = DriverManager.Instance.GetS2AccessLevels();
            // Only the first missing list is reported. When card formats are empty, an empty
            // access level list goes unmentioned.
            if (_s2CardFormats.Count() < 1)
            {
                cmdResultDescription = MsgUnableToRetrieveS2CardFormats;
            }
            else if (_s2AccessLevels.Count < 1)
            {
                cmdResultDescription = MsgUnableToRetrieveS2AccessLevels;
            }    
            else
            {
                cmdResultDescription = MsgSuccess;
            }

            // Example: a server with three card formats and no access levels ends at 100 percent
            // with the access level message.
            worker.ReportProgress(100, cmdResultDescription);
            // The final pause holds the result message on the panel until completion hides it.
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Process what happens after the S2 login timed operation.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LoginToS2ServerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception thrown in the worker arrives here as e.Error. It is shown, and the rest
            // of the handler still runs to restore the controls.
            if (e.Error != null) { MessageBox.Show(e.Error.Message, "Error"); }

            // Hide the connection status indicator.  
            panS2ConnectionStatus.Visibility = Visibility.Collapsed;

            // Populate the card formats and access levels.
            FillS2CardFormatsBox();
            // The boxes are refilled after every attempt. After a failed login they show the lists
            // from an earlier successful login if there was one, and otherwise only the saved
            // values.
            FillS2AccessLevelsBox();

            // Enable the login controls
            S2Control.IsEnabled = true;

            // Reset the progress counter
            progressBar.Value = 0;

            // Restore the mouse
            Cursor = _originalCursor;

            // If we've got the card formats give the settings tab focus.
            tabSettings.IsSelected = _s2CardFormats.Count > 0;
        }

        /// <summary>
        /// Update the login progress indicator during the worker thread.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LoginToS2ServerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Update progress bar.
            progressBar.Value = e.ProgressPercentage;

            // If supplied, write the current message if there is one.
            if (string.IsNullOrEmpty((string)e.UserState)) return;
            // Get the description
            lblProgressBar.Content = e.UserState.ToString();
        }

        /// <summary>
        /// Login to the S2 server
        /// </summary>
        private void LoginToS2Server()
        {
            // Text boxes are copied into the shared settings first, because the validation below
            // reads them from there and the worker's Login call takes no arguments.
            ReadLoginSettingsFromUI();
            // Invalid settings end the attempt with no message and no change to the controls. A
            // port that failed to parse was stored as 0 and fails here.
            if (!AreConnectionSettingsValid()) return;

            // Change the mouse cursor.
            _originalCursor = Cursor;
            // The login controls stay disabled until the completion handler re-enables them, so
            // RunWorkerAsync cannot be called again while the worker is still busy.
            Cursor = Cursors.Wait;

            // Disable the login controls
            S2Control.IsEnabled=false;

            // Write the startup label
            lblProgressBar.Content = MsgContactingServer;

            // Show the connection status indicator
            panS2ConnectionStatus.Visibility = Visibility.Visible;

            // Login to the S2 server and get card formats and access levels (threaded call).
            _loginToS2ServerWorker.RunWorkerAsync(this);
        }

        /// <summary>
        /// OK button CLICK event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CmdSaveClick(object sender, RoutedEventArgs e)
        {
            // Controls are copied into DriverManager.Instance.Settings before validation, so a
            // rejected save still leaves the edited values in memory.
            ReadValuesFromUI();
            // Validate settings
            if (!AreSettingsValid()) return;

            // Save settings to the settings file.
            DriverManager.Instance.WriteAccessManagerSettingsToLobbyTrackTmpFile(_settingsFileName);
            
            // Close Access Manager
            var result = MessageBox.Show(MsgSettingsSaved, MsgSuccess, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            
            // Yes logs out and shuts down. No and Cancel leave the window open.
            if (result == MessageBoxResult.Yes)
            {
                DriverManager.Instance.Logout();
                // Close the window
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Cancel button CLICK event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CmdCancelClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Logout of the server.
            DriverManager.Instance.Logout();

            // Close the window 
            Application.Current.Shutdown();

        }

        /// <summary>
        /// Write the loaded connection settings to the assoc. UI controls.
        /// </summary>
        private void WriteValuesToConnectionUI()
        {
            // Port is turned into text here and parsed back in ReadLoginSettingsFromUI.
            txtIpAddrss.Text = DriverManager.Instance.Settings.ConnectionSettings.IpAddress;
            txtPort.Text = DriverManager.Instance.Settings.ConnectionSettings.Port.ToString();
            txtUsername.Text = DriverManager.Instance.Settings.ConnectionSettings.Username;
            txtPassword.Password = DriverManager.Instance.Settings.ConnectionSettings.Password;
        }

        /// <summary>
        /// Write values to the field mapping UI tab.
        /// </summary>
        private void WriteValuesToFieldMappingUI()
        {
            // This runs from the constructor, while the S2 lists are still empty, so each box
            // shows at most its saved value until a login fills it.
            FillS2CardFormatsBox();
            FillS2AccessLevelsBox();

            var cardSourceFields = DriverManager.Instance.CardSourceProps.CardSourceDatabaseFields;
            // Sorts the card source's field list in place. A null list is passed on to
            // FillComboBox as it is.
            if (cardSourceFields != null) cardSourceFields.Sort();
            // Each box gets the same field list, together with the field saved for that S2 value.
            Utilities.FillComboBox(cmbRecordId, cardSourceFields, DriverManager.Instance.Settings.FieldMappings.S2RecordId);
            Utilities.FillComboBox(cmbEncodedNumber, cardSourceFields, DriverManager.Instance.Settings.FieldMappings.EncodedCardNumber);
            Utilities.FillComboBox(cmbCardId, cardSourceFields, DriverManager.Instance.Settings.FieldMappings.CardId);
            Utilities.FillComboBox(cmbFirstName, cardSourceFields, DriverManager.Instance.Settings.FieldMappings.FirstName);
            Utilities.FillComboBox(cmbMiddleName, cardSourceFields, DriverManager.Instance.Settings.FieldMappings.MiddleName);
            Utilities.FillComboBox(cmbLastName, cardSourceFields, DriverManager.Instance.Settings.FieldMappings.LastName);
            Utilities.FillComboBox(cmbEnableDate, cardSourceFields, DriverManager.Instance.Settings.FieldMappings.ActivationDate);
            Utilities.FillComboBox(cmbExpirationDate, cardSourceFields, DriverManager.Instance.Settings.FieldMappings.ExpirationDate);
            
        }

        /// <summary>
        /// Fill the S2 access levels combo box.
        /// </summary>
        private void FillS2AccessLevelsBox()
        {
            // Items are cleared first because this method runs again after every login attempt.
            cmbS2AccessLevels.Items.Clear();
            var currentValue = DriverManager.Instance.Settings.FieldMappings.S2AccessLevel;

            // The server list is used when it has entries; otherwise the saved value becomes the
            // only item. Example: no server data and a saved level of Visitor gives one item,
            // Visitor, which the Text assignment below then shows.
            if (_s2AccessLevels.Count > 0)
            {
                for (var idx = 0; idx < _s2AccessLevels.Count(); idx++)
                {
                    var item = new ComboBoxItem { Content = _s2AccessLevels[idx] };
                    cmbS2AccessLevels.Items.Add(item);
                }
            }
            else if (!string.IsNullOrEmpty(currentValue))
            {
                var item = new ComboBoxItem { Content = currentValue };
                cmbS2AccessLevels.Items.Add(item);
            }

            // With no saved value the first item is picked. Otherwise the saved text is set, and
            // ReadFieldMappingSettingsFromUI later reads Text back.
            if (string.IsNullOrEmpty(currentValue))
            {
                cmbS2AccessLevels.SelectedIndex = 0;
            }
            else
            {
                cmbS2AccessLevels.Text = currentValue;
            }
        }

        /// <summary>
        /// Fill the S2 card formats combo box.
        /// </summary>
        private void FillS2CardFormatsBox()
        {
            // Same steps as FillS2AccessLevelsBox, applied to the card format list and its saved
            // value.
            cmbS2CardFormats.Items.Clear();
            var currentValue = DriverManager.Instance.Settings.FieldMappings.S2CardFormat;
            if (_s2CardFormats.Count > 0)
            {
                for (var idx = 0; idx < _s2CardFormats.Count(); idx++)
                {
                    var item = new ComboBoxItem { Content = _s2CardFormats[idx] };
                    cmbS2CardFormats.Items.Add(item);
                }
            }
            else if (!string.IsNullOrEmpty(currentValue))
            {
                var item = new ComboBoxItem { Content = currentValue };
                cmbS2CardFormats.Items.Add(item);
            }

            if (string.IsNullOrEmpty(currentValue))
            {
                cmbS2CardFormats.SelectedIndex = 0;
            }
            else
            {
                cmbS2CardFormats.Text = currentValue;
            }
        }

        /// <summary>
        /// Store the current settings UI values into the relative driver settings.
        /// </summary>
        private void ReadValuesFromUI()
        {
            ReadLoginSettingsFromUI();
            ReadFieldMappingSettingsFromUI();
        }

        /// <summary>
        /// Read connection settings from the UI items.
        /// </summary>
        private void ReadLoginSettingsFromUI()
        {
            // Every value is trimmed, including the password.
            DriverManager.Instance.Settings.ConnectionSettings.IpAddress = txtIpAddrss.Text.Trim();
            long port;
            // Text that does not parse as a long stores port 0, which AreConnectionSettingsValid
            // rejects. For example, 80a gives 0, while 8080 is stored as it is.
            if (long.TryParse(txtPort.Text.Trim(), out port))
            {
                DriverManager.Instance.Settings.ConnectionSettings.Port = port;
            }
            else
            {
                DriverManager.Instance.Settings.ConnectionSettings.Port = 0;
            }
            DriverManager.Instance.Settings.ConnectionSettings.Username = txtUsername.Text.Trim();
            DriverManager.Instance.Settings.ConnectionSettings.Password = txtPassword.Password.Trim();
        }

        /// <summary>
        /// Read the field mapping values from the UI.
        /// </summary>
        private void ReadFieldMappingSettingsFromUI()
        {
            // Copies the Text of each combo box. A box with nothing chosen gives an empty string,
            // which AreSettingsValid reports for the required fields.
            DriverManager.Instance.Settings.FieldMappings.S2CardFormat = cmbS2CardFormats.Text;
            DriverManager.Instance.Settings.FieldMappings.S2AccessLevel = cmbS2AccessLevels.Text;
            DriverManager.Instance.Settings.FieldMappings.S2RecordId = cmbRecordId.Text;
            DriverManager.Instance.Settings.FieldMappings.EncodedCardNumber = cmbEncodedNumber.Text;
            DriverManager.Instance.Settings.FieldMappings.CardId = cmbCardId.Text;
            DriverManager.Instance.Settings.FieldMappings.FirstName = cmbFirstName.Text;
            DriverManager.Instance.Settings.FieldMappings.MiddleName = cmbMiddleName.Text;
            DriverManager.Instance.Settings.FieldMappings.LastName =  cmbLastName.Text;
            DriverManager.Instance.Settings.FieldMappings.ActivationDate = cmbEnableDate.Text;
            DriverManager.Instance.Settings.FieldMappings.ExpirationDate = cmbExpirationDate.Text;            
        }

        /// <summary>
        /// Read values from the debug tab.
        /// </summary>
        /// <returns></returns>
        private S2FieldMappings ReadDebugDataFromUI()
        {
            // Person and card values come from the debug tab's text boxes, but the card format and
            // access level come from the settings tab's combo boxes.
            var fields = new S2FieldMappings();
            
            fields.FirstName = txtFirstname.Text;
            fields.MiddleName = txtMiddlename.Text;
            fields.LastName = txtLastname.Text;
            fields.EncodedCardNumber = txtEncodedNumber.Text;
            fields.CardId = txtCardId.Text;
            fields.S2RecordId = txtRecordId.Text;
            fields.S2AccessLevel = cmbS2AccessLevels.Text;
            fields.S2CardFormat = cmbS2CardFormats.Text;
            fields.ActivationDate = txtStartDate.Text;
            fields.ExpirationDate = txtEndDate.Text;

            return fields;
        }

        /// <summary>
        /// Validate the connection settings
        /// </summary>
        /// <returns></returns>
        private static bool AreConnectionSettingsValid()
        {
            // All four values must be set and the port must be positive; the address format is not
            // checked.
            if (DriverManager.Instance.Settings.ConnectionSettings ==null) return false;
            var result = !string.IsNullOrEmpty(DriverManager.Instance.Settings.ConnectionSettings.Username) &&
                !string.IsNullOrEmpty(DriverManager.Instance.Settings.ConnectionSettings.Password) &&
                !string.IsNullOrEmpty(DriverManager.Instance.Settings.ConnectionSettings.IpAddress) && DriverManager.Instance.Settings.ConnectionSettings.Port>0;

            return result;
        }

        /// <summary>
        /// Validate the login settings.
        /// </summary>
        /// <returns></returns>
        private static bool AreSettingsValid()
        {
            // Connection problems are reported on their own and stop the check before any field
            // mapping is looked at.
            if (DriverManager.Instance.Settings.ConnectionSettings == null) return false;
            var errMsg = string.Empty;
            var result = AreConnectionSettingsValid();
            if (!result)
            {
                errMsg = "Please enter a valid Login ID and Password.";
                MessageBox.Show(errMsg, "Login ID / Password Missing", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
           
            
            // Field mappings
            if (string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.S2CardFormat))
            {
                // Each blank required mapping adds a line and the checks go on, so one dialog
                // lists every gap. MiddleName, CardId, ExpirationDate and S2AccessLevel are not
                // checked.
                errMsg += @"  - S2 Card Format cannot be blank" + Environment.NewLine;
                result = false;
            }

            if (string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.S2RecordId))
            {
                errMsg += @"  - S2 Record ID field cannot be blank" + Environment.NewLine;
                result = false;
            }

            if (string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.EncodedCardNumber))
            {
                errMsg += @"  - Encoded Card Number field cannot be blank" + Environment.NewLine;
                result = false;
            }

            if (string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.FirstName))
            {
                errMsg += @"  - First Name field cannot be blank" + Environment.NewLine;
                result = false;
            }
            
            if (string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.LastName))
            {
                errMsg += (@"  - Last Name field cannot be blank" + Environment.NewLine);
                result = false;
            }

            if (string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.ActivationDate))
            {
                errMsg += @"  - Start Date field cannot be blank" + Environment.NewLine;
                result = false;
            }

            // Example: blank first and last names give a message with two lines between the
            // heading and the closing request.
            if (result) return true;
            errMsg = "At least one required field is not mapped." + Environment.NewLine + Environment.NewLine +
                     errMsg + Environment.NewLine + "Please map the missing fields and try again.";

            MessageBox.Show(errMsg, "Required Field(s) Missing", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return false;
        }

        /// <summary>
        /// Check the login info but do not save it yet.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CmdLoginClick(object sender, RoutedEventArgs e)
        {
            LoginToS2Server();
        }

        private void CmdAddVisitorClick(object sender, RoutedEventArgs e)
        {
            // Settings are read from the controls first, so DriverManager.Instance.Settings holds
            // the current connection and mapping values when the command runs; unlike saving,
            // nothing is validated. The driver's result XML is then shown under the current time.
            txtResult.Clear();
            ReadValuesFromUI();
            DriverManager.Instance.DebugExecuteCommand(ReadDebugDataFromUI(), Dalladex.AccessConnector.Base.AcsCommands.AddVisitor);
            txtResult.Text = DateTime.Now + Environment.NewLine + DriverManager.Instance.GetResultXml();
        }

        private void CmdModifyVisitorClick(object sender, RoutedEventArgs e)
        {
            // Same steps as CmdAddVisitorClick, using the ModifyVisitor command.
            txtResult.Clear();
            ReadValuesFromUI();
            DriverManager.Instance.DebugExecuteCommand(ReadDebugDataFromUI(), Dalladex.AccessConnector.Base.AcsCommands.ModifyVisitor);
            txtResult.Text = DateTime.Now + Environment.NewLine + DriverManager.Instance.GetResultXml();
        }

        private void CmdDeleteVisitorClick(object sender, RoutedEventArgs e)
        {
            // Same steps using DeleteVisitor; the whole debug record is still sent.
            txtResult.Clear();
            ReadValuesFromUI();
            DriverManager.Instance.DebugExecuteCommand(ReadDebugDataFromUI(), Dalladex.AccessConnector.Base.AcsCommands.DeleteVisitor);
            txtResult.Text = DateTime.Now + Environment.NewLine + DriverManager.Instance.GetResultXml();
        }
    }
}
