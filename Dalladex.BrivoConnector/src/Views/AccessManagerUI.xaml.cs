/*
 * Drives the settings window that links the parent program's cardholder records to Brivo: the user
 * enters a login, fetches Brivo groups on a background worker, picks a group, maps record fields,
 * then saves. All settings live on the shared DriverManager.Instance; the view copies them into
 * controls at construction and copies them back in ReadValuesFromUI before validating, saving or
 * running debug commands. Group retrieval logs in and fetches groups in DoWork, reports progress
 * with status text, and RunWorkerCompleted restores the controls and opens the Settings tab only
 * after a successful fetch. A Debug tab, kept only when configuration enables it, sends add,
 * modify and delete commands with typed test values.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalladex.AccessConnector.Base;

namespace Dalladex.BrivoConnector.Views
{
    /// <summary>
    /// Interaction logic for AccessManagerUI.xaml
    /// </summary>
    public partial class AccessManagerUI : UserControl, IAccessManagerUI
    {
        private const string MsgContactingServer = "Contacting Brivo Server...";
        private const string MsgRetrievingGroups = "Retrieving Brivo Groups...";
        private const string MsgLoginFailed = "Unable to login to server, check username and password";
        private const string MsgSuccess = "Success";
        private const string MsgUnableToRetrieveGroups = "Unable to retrieve Brivo Groups";
        private const string MsgCloseAccessManager = "Close Access Manager and discard any changes made to the settings?";
        
        /// <summary>
        /// Index of the Debug tab within tabsContainer, removed at construction when debugging is
        /// off.
        /// </summary>
        private const int DebugTab = 2;

        private readonly BrivoGroupFieldMappings _brivoGroupFieldMappings;
        private readonly string _settingsFileName;
        private readonly BackgroundWorker _retrieveBrivoGroupsWorker = new BackgroundWorker();
        /// <summary>
        /// Replaced wholesale by the worker thread in RetrieveBrivoGroupsDoWork and read on the UI
        /// thread by FillBrivoGroupsBox.
        /// </summary>
        private List<StructGroup> _brivoGroups;
        /// <summary>
        /// Written by the worker thread and read in RetrieveBrivoGroupsRunWorkerCompleted, which
        /// runs only after DoWork has returned.
        /// </summary>
        private bool _loginSuccessful;

        public AccessManagerUI()
        {
            InitializeComponent();
            _settingsFileName = GetSettingsFileName();
            // Loads the settings file before any of the DriverManager values below are read into
            // the controls.
            DriverManager.Instance.LoadSettingsFile(_settingsFileName);
            _brivoGroupFieldMappings = new BrivoGroupFieldMappings();
            _brivoGroups = new List<StructGroup>();

            _retrieveBrivoGroupsWorker.WorkerReportsProgress = true;
            _retrieveBrivoGroupsWorker.WorkerSupportsCancellation = true;
            _retrieveBrivoGroupsWorker.DoWork += RetrieveBrivoGroupsDoWork;
            _retrieveBrivoGroupsWorker.ProgressChanged += RetrieveBrivoGroupsProgressChanged;
            _retrieveBrivoGroupsWorker.RunWorkerCompleted += RetrieveBrivoGroupsRunWorkerCompleted;

            string programName = SystemUtils.GetParentProgramName();
            lblTitle.Text = programName + " <--> Brivo";
            lblSettingsDirections.Text = "Select the Brivo Group to which " + programName + " cardholders will be added and "
                + "map the Brivo record fields to " + programName + " record fields. When a record is saved in " + programName + ", the "
                + "cardholder will be added to the selected Group and the mapped values will be sent to the Brivo server.";
            lblLobbyTrackFields.Content = programName + " " + DriverManager.Instance.CardSourceName + " Fields";

            // Replaces the empty mappings created above with the ones loaded from the settings
            // file.
            _brivoGroupFieldMappings = DriverManager.Instance.GetBrivoGroupFieldMappings();
            WriteValuesToConnectionUI();
            WriteValuesToFieldMappingUI();

            // Removes the tab at index DebugTab unless the debug app setting is exactly "1".
            if (!IsDebugEnabled())
                tabsContainer.Items.RemoveAt(DebugTab);
            _loginSuccessful = false;
            // Passing false leaves the current tab selected; the Settings tab is enabled only if
            // the group combobox already holds items.
            ToggleSettingsUI(false);
        }

        public void ExitApp()
        {
            // Only a Yes answer shuts the application down; No leaves the window open with its
            // edits intact.
            MessageBoxResult result = MessageBox.Show(MsgCloseAccessManager, "Abandon Changes", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
                Application.Current.Shutdown();
        }

        private static string GetSettingsFileName()
        {
            try
            {
                string[] commandLineArgs = Environment.GetCommandLineArgs();
                // With more than one argument the third argument is taken as the settings file
                // name; any exception, including an index past the end of the array, yields an
                // empty string.
                return Enumerable.Count(commandLineArgs) > 1 ? commandLineArgs[2] : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;                
            }
        }

        /// <summary>
        /// Runs on the worker thread, so it touches no controls and passes status text to the UI
        /// only through ReportProgress.
        /// </summary>
        private void RetrieveBrivoGroupsDoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            if (worker == null)
                return;

            worker.ReportProgress(10);
            if (!DriverManager.Instance.LoginToBrivoServer())
            {
                // Progress 100 with the failure text fills the bar; the sleep keeps the message
                // readable before RunWorkerCompleted hides the status panel.
                worker.ReportProgress(100, MsgLoginFailed);
                _loginSuccessful = false;

                Thread.Sleep(2000);
                return;
            }
            else
            {
                worker.ReportProgress(50, MsgRetrievingGroups);
                _brivoGroups = DriverManager.Instance.GetAllBrivoGroups();
                
                // No group counts as failure here, so the Settings tab is not selected
                // automatically in that case.
                _loginSuccessful = _brivoGroups.Count > 0;
                // Progress 80 is the value RetrieveBrivoGroupsProgressChanged watches for to fill
                // the group combobox and jump the bar to 100.
                worker.ReportProgress(80, _loginSuccessful ? MsgSuccess : MsgUnableToRetrieveGroups);

                Thread.Sleep(1500);
            }
        }

        private void RetrieveBrivoGroupsRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // e.Error is set when DoWork threw, for example from the server calls; the error is
            // shown and the login is treated as failed.
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message, "Error");
                _loginSuccessful = false;
            }

            panBrivoConnectionStatus.Visibility = Visibility.Hidden;
            // Refills the combobox and re-enables the controls disabled in
            // RetrieveBrivoGroupsFromServer; when retrieval succeeded, ToggleSettingsUI switches
            // to the Settings tab.
            FillBrivoGroupsBox();
            BrivoControl.IsEnabled = true;
            progressBar.Value = 0;
            ToggleSettingsUI(_loginSuccessful);
            Mouse.OverrideCursor = null;
        }

        private void RetrieveBrivoGroupsProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBar.Value = e.ProgressPercentage;
            // The first report at 10 carries no state, so the cast yields null and the label keeps
            // its previous text.
            if (!string.IsNullOrEmpty((string) e.UserState))
                lblProgressBar.Content = e.UserState.ToString();
            if (e.ProgressPercentage == 80)
            {
                FillBrivoGroupsBox();
                progressBar.Value = 100;
            }
        }

        private void RetrieveBrivoGroupsFromServer()
        {
            // The wait cursor stays on until RetrieveBrivoGroupsRunWorkerCompleted clears it, or
            // is cleared right here when validation stops the retrieval.
            Mouse.OverrideCursor = Cursors.Wait;

            ReadLoginSettingsFromUI();
            if (!AreLoginSettingsValid())
            {
                Mouse.OverrideCursor = null;
                return;
            }

            // Disabling the control keeps the login from being started again while the worker is
            // busy, since RunWorkerAsync throws on a busy worker.
            BrivoControl.IsEnabled = false;
            // Cleared before the worker starts, so a failed login leaves FillBrivoGroupsBox
            // showing only the saved group.
            _brivoGroups.Clear();
            lblProgressBar.Content = MsgContactingServer;
            panBrivoConnectionStatus.Visibility = Visibility.Visible;
            _retrieveBrivoGroupsWorker.RunWorkerAsync(this);
        }

        private void ToggleSettingsUI(bool moveToSettingsTab)
        {
            // The tab is enabled whenever the combobox has items, even after a failed login, but
            // it is selected only when moveToSettingsTab is true.
            tabSettings.IsEnabled = cmbBrivoGroup.Items.Count > 0;

            if (!tabSettings.IsEnabled) return;
            if (moveToSettingsTab)
                tabSettings.IsSelected = true;
        }

        private void cmdSave_Click(object sender, RoutedEventArgs e)
        {
            // Copies the login, group and field choices into DriverManager and
            // _brivoGroupFieldMappings first, so validation checks what is on screen.
            ReadValuesFromUI();
            if (!AreSettingsValid()) return;

            DriverManager.Instance.SetBrivoGroupFieldMappings(_brivoGroupFieldMappings);
            // Writes the settings to the file named on the command line, which may be an empty
            // string when no name was given.
            DriverManager.Instance.WriteAccessManagerSettingsToLobbyTrackTmpFile(_settingsFileName);

            MessageBoxResult result = MessageBox.Show("The configuration has been saved.\n\nDo you want to close Access Manager?",
                MsgSuccess, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
                Application.Current.Shutdown();
        }

        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
            // Unlike ExitApp, this shuts down at once without asking for confirmation.
            Application.Current.Shutdown();
        }

        private void WriteValuesToConnectionUI()
        {
            txtUsername.Text = DriverManager.Instance.BrivoConnSettings.Username;
            txtPassword.Password = DriverManager.Instance.BrivoConnSettings.Password;
            FillBrivoGroupsBox();
        }

        private void WriteValuesToFieldMappingUI()
        {
            // Fill the UI's drop down boxes.  Get the current values from the settings file and put in cmbBoxes
            List<string> lobbyTrackFieldNames = DriverManager.Instance.CardSourceDatabaseFields;
            // Sorts the list in place so every mapping combobox shows the field names
            // alphabetically.
            lobbyTrackFieldNames.Sort();

            // Each combobox receives the same field names, together with the field currently
            // mapped to that Brivo value.
            Utilities.FillComboBox(cmbRecordId, lobbyTrackFieldNames, _brivoGroupFieldMappings.LobbyTrackRecordId);
            Utilities.FillComboBox(cmbCardNumber, lobbyTrackFieldNames, _brivoGroupFieldMappings.CardNumber);
            Utilities.FillComboBox(cmbFirstName, lobbyTrackFieldNames, _brivoGroupFieldMappings.FirstName);
            Utilities.FillComboBox(cmbLastName, lobbyTrackFieldNames, _brivoGroupFieldMappings.LastName);
            Utilities.FillComboBox(cmbStartDate, lobbyTrackFieldNames, _brivoGroupFieldMappings.StartDate);
            Utilities.FillComboBox(cmbEndDate, lobbyTrackFieldNames, _brivoGroupFieldMappings.EndDate);
            Utilities.FillComboBox(cmbPin, lobbyTrackFieldNames, _brivoGroupFieldMappings.Pin);
        }

        private void FillBrivoGroupsBox()
        {
            // Rebuilds the list on every call; it runs at construction, at progress 80 and again
            // when the worker finishes.
            cmbBrivoGroup.Items.Clear();

            if (_brivoGroups.Count > 0)
            {
                var groupsCount = Enumerable.Count(_brivoGroups);

                for (int index = 0; index < groupsCount; index++)
                {
                    string brivoGroupId = _brivoGroups[index].BrivoId.IdValue;
                    var comboBoxItem = new ComboBoxItem();
                    comboBoxItem.Content = _brivoGroups[index].Name;
                    // The Tag holds the group id as an int, 0 when the id is empty, so a group
                    // named Lobby with id "42" becomes an item showing Lobby with Tag 42; an id
                    // that is not numeric makes Convert.ToInt32 throw.
                    comboBoxItem.Tag = brivoGroupId.Length > 0 ? Convert.ToInt32(brivoGroupId) : 0;
                    cmbBrivoGroup.Items.Add(comboBoxItem);
                }
            }
            else
            {
                // just put the saved group in the combobox, this is a blank database
                string groupId = DriverManager.Instance.BrivoConnSettings.BrivoGroup.Id;
                var comboBoxItem = new ComboBoxItem();
                comboBoxItem.Content = DriverManager.Instance.BrivoConnSettings.BrivoGroup.Name;
                // The saved id gets the same conversion, so an unset group gives a single item
                // with the saved name and Tag 0.
                comboBoxItem.Tag = groupId.Length > 0 ? Convert.ToInt32(groupId) : 0;
                cmbBrivoGroup.Items.Add(comboBoxItem);
            }

            string brivoGroupName = DriverManager.Instance.BrivoConnSettings.BrivoGroup.Name;
            if (string.IsNullOrEmpty(brivoGroupName))
            {
                // none selected
                cmbBrivoGroup.SelectedIndex = 0;
            }
            else
                cmbBrivoGroup.Text = brivoGroupName;
        }

        private void ReadLoginSettingsFromUI()
        {
            // Trimmed values are stored, so input consisting only of spaces becomes empty and
            // fails the login checks.
            DriverManager.Instance.BrivoConnSettings.Username = txtUsername.Text.Trim();
            DriverManager.Instance.BrivoConnSettings.Password = txtPassword.Password.Trim();
        }

        private void ReadValuesFromUI()
        {
            ReadLoginSettingsFromUI();

            // A selected item with Tag 42 stores the id "42" and its shown name; with nothing
            // selected both become empty, which AreSettingsValid reports as a blank group.
            DriverManager.Instance.BrivoConnSettings.BrivoGroup.Id = cmbBrivoGroup.SelectedItem == null ? string.Empty :
                ((ComboBoxItem) cmbBrivoGroup.SelectedItem).Tag.ToString();
            DriverManager.Instance.BrivoConnSettings.BrivoGroup.Name = cmbBrivoGroup.SelectedItem == null ? string.Empty :
                ((ComboBoxItem)cmbBrivoGroup.SelectedItem).Content.ToString();
            _brivoGroupFieldMappings.LobbyTrackRecordId = cmbRecordId.Text;
            _brivoGroupFieldMappings.CardNumber = cmbCardNumber.Text;
            _brivoGroupFieldMappings.FirstName = cmbFirstName.Text;
            _brivoGroupFieldMappings.LastName = cmbLastName.Text;
            _brivoGroupFieldMappings.StartDate = cmbStartDate.Text;
            _brivoGroupFieldMappings.EndDate = cmbEndDate.Text;
            _brivoGroupFieldMappings.Pin = cmbPin.Text;
        }

        /// <summary>
        /// Unlike AreSettingsValid, this checks only the login fields, as retrieving groups needs
        /// nothing else.
        /// </summary>
        private static bool AreLoginSettingsValid()
        {
            if (DriverManager.Instance.BrivoConnSettings == null)
                return false;

            bool valuesAreGood = !string.IsNullOrEmpty(DriverManager.Instance.BrivoConnSettings.Username) &&
                                 !string.IsNullOrEmpty(DriverManager.Instance.BrivoConnSettings.Password);
            if (!valuesAreGood)    // no reason to check for more invalid entries, the user has to redo this anyway
            {
                MessageBox.Show( "Please enter a valid Login ID and Password.", "Login ID / Password Missing",
                 MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            return true;
        }

        private bool AreSettingsValid()
        {
            string msg = string.Empty;

            if (DriverManager.Instance.BrivoConnSettings == null)
                return false;

            bool valuesAreGood = !string.IsNullOrEmpty(DriverManager.Instance.BrivoConnSettings.Username) &&
                                 !string.IsNullOrEmpty(DriverManager.Instance.BrivoConnSettings.Password);
            // A missing login stops validation here, so the field list below is never shown
            // together with the login message.
            if (!valuesAreGood)    // no reason to check for more invalid entries, the user has to redo this anyway
            {
                msg = "Please enter a valid Login ID and Password.";
                MessageBox.Show(msg, "Login ID / Password Missing",
                 MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }

            // Each blank required field adds one line to msg; EndDate and Pin are not checked, so
            // they may stay unmapped.
            if (string.IsNullOrEmpty(DriverManager.Instance.BrivoConnSettings.BrivoGroup.Name))
            {
                msg = msg + "  - Brivo Group cannot be blank" + Environment.NewLine;
                valuesAreGood = false;
            }
            if (string.IsNullOrEmpty(_brivoGroupFieldMappings.LobbyTrackRecordId))
            {
                msg = msg + "  - Record ID field cannot be blank" + Environment.NewLine;
                valuesAreGood = false;
            }
            if (string.IsNullOrEmpty(_brivoGroupFieldMappings.CardNumber))
            {
                msg = msg + "  - Card Number field cannot be blank" + Environment.NewLine;
                valuesAreGood = false;
            }
            if (string.IsNullOrEmpty(_brivoGroupFieldMappings.FirstName))
            {
                msg = msg + "  - First Name field cannot be blank" + Environment.NewLine;
                valuesAreGood = false;
            }
            if (string.IsNullOrEmpty(_brivoGroupFieldMappings.LastName))
            {
                msg = msg + "  - Last Name field cannot be blank" + Environment.NewLine;
                valuesAreGood = false;
            }
            if (string.IsNullOrEmpty(_brivoGroupFieldMappings.StartDate))
            {
                msg = msg + "  - Start Date field cannot be blank" + Environment.NewLine;
                valuesAreGood = false;
            }

            if (!valuesAreGood)
            {
                // With the group and Card Number blank, the message reads the header, a blank
                // line, "  - Brivo Group cannot be blank" and "  - Card Number field cannot be
                // blank" on separate lines, then the closing request.
                msg = "At least one required field is not mapped." + Environment.NewLine + Environment.NewLine +
                    msg + Environment.NewLine + "Please map the missing fields and try again.";
                MessageBox.Show(msg, "Required Field(s) Missing",
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            return true;
        }

        private void cmdLogin_Click(object sender, RoutedEventArgs e)
        {
            // Starts the asynchronous group retrieval; the result arrives later through the
            // worker's event handlers.
            RetrieveBrivoGroupsFromServer();
        }

        /// <summary>
        /// Reuses the mapping type to carry typed test values for one record rather than field
        /// names.
        /// </summary>
        private BrivoGroupFieldMappings ReadDebugDataFromUI()
        {
            var fieldMappings = new BrivoGroupFieldMappings
                                    {
                                        FirstName = txtFirstname.Text,
                                        LastName = txtLastname.Text,
                                        CardNumber = txtCardNo.Text,
                                        LobbyTrackRecordId = txtRecordId.Text,
                                        Pin = txtPIN.Text,
                                        StartDate = txtStartDate.Text,
                                        EndDate = txtEndDate.Text
                                    };
            return fieldMappings;
        }

        private void CmdAddVisitorClick(object sender, RoutedEventArgs e)
        {
            txtResult.Clear();

            // Stores the current login, group and mappings in DriverManager before the test record
            // is sent.
            ReadValuesFromUI();
            DriverManager.Instance.DebugExecuteCommand(ReadDebugDataFromUI(), AcsCommands.AddVisitor);
            // The result XML is prefixed with the current time on its own line.
            txtResult.Text = DateTime.Now + Environment.NewLine + DriverManager.Instance.GetResultXml();
        }

        private void CmdModifyVisitorClick(object sender, RoutedEventArgs e)
        {
            txtResult.Clear();

            ReadValuesFromUI();
            DriverManager.Instance.DebugExecuteCommand(ReadDebugDataFromUI(), AcsCommands.ModifyVisitor);
            txtResult.Text = DateTime.Now + Environment.NewLine + DriverManager.Instance.GetResultXml();
        }

        private void CmdDeleteVisitorClick(object sender, RoutedEventArgs e)
        {
            txtResult.Clear();

            ReadValuesFromUI();
            DriverManager.Instance.DebugExecuteCommand(ReadDebugDataFromUI(), AcsCommands.DeleteVisitor);
            txtResult.Text = DateTime.Now + Environment.NewLine + DriverManager.Instance.GetResultXml();
        }

        private static bool IsDebugEnabled()
        {
            try
            {
                // A missing key reads as null and any configuration error is caught, so both leave
                // debugging off.
                bool isDebugEnabled = ConfigurationManager.AppSettings["debug"] == "1";
                return isDebugEnabled;
            }
            catch
            {
                return false;
            }
        }
    }
}
