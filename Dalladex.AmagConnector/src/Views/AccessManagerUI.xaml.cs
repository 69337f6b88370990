/*
 * Code-behind for a WPF window that edits connector settings held on the DriverManager.Instance
 * singleton: the constructor loads a settings file named on the command line and copies its values
 * into the connection and field-mapping controls. The login button copies the credentials back
 * into the settings and starts a BackgroundWorker. Its DoWork logs in and fetches card types and
 * access codes into two list fields. ProgressChanged drives the progress bar, and
 * RunWorkerCompleted refills both combo boxes from those lists. Save reads every control back into
 * the settings, validates them and writes the file, while the three visitor buttons run single
 * commands with test values and show the returned XML.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalladex.AccessConnector.Base;

// ReSharper disable once CheckNamespace
namespace Dalladex.AmagConnector.Views
{
    public partial class AccessManagerUI : IAccessManagerUI
    {
        #region Constants

        /// <summary>
        /// Texts shown either in lblProgressBar through ProgressChanged or in message boxes;
        /// MsgSuccess serves both as the final progress text and as the caption of the save dialog.
        /// </summary>
        private const string MsgContactingServer = "Attempting to contact AMAG server...";
        private const string MsgLoginSuccess = "Login successful...";
        private const string MsgLoginFailed = "Unable to login to server, check user name and password";
        private const string MsgErrorContactingServer = "Unable to contact server, check server name";
        private const string MsgUnknownErrorOccured = "An unknown error occured, see log file for details";
        private const string MsgRetrievingAmagGroups = "Retrieving data...";
        private const string MsgUnableToRetrieveAmagGroups = "Unable to retrieve AMAG groups.";
        private const string MsgUnableToRetrieveAmagAccessCodes = "Unable to retrieve AMAG Access Codes.";
        private const string MsgCloseAccessManager = "Close Access Manager and discard any changes made to the settings?";
        private const string MsgSettingsSaved = "The configuration has been saved.\n\nDo you want to close Access Manager?";
        private const string MsgSuccess = "Success";

        #endregion

        #region Declarations

        /// <summary>
        /// One worker is reused for every login; RunWorkerAsync throws if it is still busy, and
        /// LoginToAmagServer disables AmagControl for the length of a run.
        /// </summary>
        private readonly BackgroundWorker _loginToAmagServerWorker = new BackgroundWorker();
        /// <summary>
        /// Both lists are filled by DoWork on the worker thread and read on the UI thread in
        /// RunWorkerCompleted; until a login succeeds they stay empty, and the fill methods then
        /// fall back to the single value stored in the settings.
        /// </summary>
        private List<DataPair> _amagCardTypes = new List<DataPair>();
        private List<DataPair> _amagAccessCodes = new List<DataPair>();
        private readonly string _settingsFileName;
        /// <summary>
        /// Saved just before a login starts and restored in RunWorkerCompleted, so the wait cursor
        /// lasts exactly as long as the worker runs.
        /// </summary>
        private Cursor _originalCursor;

        #endregion

        #region Constructor

        /// <summary>
        /// The order matters: the settings file must be loaded before the Write methods, because
        /// they read DriverManager.Instance.Settings. ToggleConnectionUI runs last so that the
        /// checkbox state just loaded decides which credential controls are enabled.
        /// </summary>
        public AccessManagerUI()
        {
            InitializeComponent();

            // DoWork runs on a pool thread, while ProgressChanged and RunWorkerCompleted are
            // raised back on the UI thread because the worker is started from it; only those two
            // handlers may touch controls.
            _loginToAmagServerWorker.WorkerReportsProgress = true;
            _loginToAmagServerWorker.WorkerSupportsCancellation = true;
            _loginToAmagServerWorker.DoWork += LoginToAmagServerDoWork;
            _loginToAmagServerWorker.ProgressChanged += LoginToAmagServerProgressChanged;
            _loginToAmagServerWorker.RunWorkerCompleted += LoginToAmagServerRunWorkerCompleted;

            // May be an empty string when no usable argument was given; that value is passed on to
            // both loading and saving.
            _settingsFileName = GetSettingsFileName();
            DriverManager.Instance.LoadSettingsFile(_settingsFileName);

            var parentProgName = SystemUtils.GetParentProgramName();

            // Every caption is built from the parent program's name, so the same window text
            // adapts to whichever program launched it.
            lblTitle.Text =  parentProgName + @" <--> AMAG";
            lblSettingsDirections.Text = @"Select the AMAG Badge Type and Access Code then map the AMAG fields to " + parentProgName +
                                         @" record fields. When a record is saved in " + parentProgName + @", the mapped values will be sent to the AMAG server.";
            lblEmployeeReference.Text = @"* Employee Reference, available only when the Cardholder Badge Type is selected, can be used to store the " + parentProgName + @" ID number.";
            lblLobbyTrackFields.Content = (parentProgName + @" " + DriverManager.Instance.CardSourceProps.CardSourceName + @" Fields");

            WriteValuesToConnectionUI();
            WriteValuesToFieldMappingUI();
            ToggleConnectionUI();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Shuts the application down only on Yes; on No nothing changes and the window stays open
        /// with its edits.
        /// </summary>
        public void ExitApp()
        {
            var result = MessageBox.Show(MsgCloseAccessManager, "Abandon Changes", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if(result == MessageBoxResult.Yes)
                Application.Current.Shutdown();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Element 0 of GetCommandLineArgs is the executable itself, so the path is the second
        /// argument after it. For example, with exe, -s and cfg.xml, args has three elements and
        /// cfg.xml is returned. With only one argument, indexing [2] throws and the catch returns
        /// an empty string.
        /// </summary>
        private static string GetSettingsFileName()
        {
            try
            {
                // Get the file name and path from the commandLine
                string[] args = Environment.GetCommandLineArgs();
                return (args.Count())>1 ? args[2] : string.Empty;
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }

        #region Async Call Routines

        /// <summary>
        /// Progress advances in fixed stages of 10, 25, 50 and 100. Each failure reports 100 with
        /// its message and sleeps four seconds so the text stays readable before RunWorkerCompleted
        /// hides the panel. On an early return the two list fields keep whatever a previous login
        /// left in them.
        /// </summary>
        void LoginToAmagServerDoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            if (worker == null)
                return;

            // No UserState is passed here, so the label keeps the "contacting server" text set in
            // LoginToAmagServer.
            worker.ReportProgress(10);
            var result = DriverManager.Instance.Login();
            switch (result)
            {
                case CommandResultCodes.ConnectionTimeout:
                    worker.ReportProgress(100, MsgErrorContactingServer);
                    Thread.Sleep(4000);
                    return;
                case CommandResultCodes.Unauthorized:
                    worker.ReportProgress(100, MsgLoginFailed);
                    Thread.Sleep(4000);
                    return;
                // Only this case falls through to fetching data; every other result, including any
                // unlisted code, returns early after its message.
                case CommandResultCodes.Success:
                    worker.ReportProgress(25, MsgLoginSuccess);
                    Thread.Sleep(500);
                    break;
                case CommandResultCodes.UnknownError:
                default:
                    worker.ReportProgress(100, MsgUnknownErrorOccured);
                    Thread.Sleep(4000);
                    return;
            }

            worker.ReportProgress(50, MsgRetrievingAmagGroups);
            Thread.Sleep(500);

            // Assigned on the worker thread; RunWorkerCompleted reads them only after DoWork has
            // finished, so no further locking is done here.
            _amagCardTypes = DriverManager.Instance.GetAmagCardTypes();
            _amagAccessCodes = DriverManager.Instance.GetAmagAccessCodes();

            string msg;
            // Card types are checked first, so if both lists come back empty only the card-type
            // message is shown. Success is reported only when both have at least one entry.
            if (_amagCardTypes.Count() < 1)
                msg = MsgUnableToRetrieveAmagGroups;
            else if (_amagAccessCodes.Count < 1)
                msg = MsgUnableToRetrieveAmagAccessCodes;
            else msg = MsgSuccess;
 
            worker.ReportProgress(100, msg);
            Thread.Sleep(1000);
        }

        /// <summary>
        /// e.Error is set when anything inside DoWork threw, such as Login or a fetch; the message
        /// box shows it, and the panel is still hidden, the combos refilled and the controls
        /// re-enabled afterwards.
        /// </summary>
        void LoginToAmagServerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
                MessageBox.Show(e.Error.Message, "Error");

            panAmagConnectionStatus.Visibility = Visibility.Hidden;

            // Refilling uses the lists from DoWork when they are non-empty and otherwise the saved
            // settings, so a failed login still leaves the stored choices visible.
            FillAmagCardTypesBox();
            FillAmagAccessCodeBox();

            AmagControl.IsEnabled = true;
            progressBar.Value = 0;
            Cursor = _originalCursor;
            // The Settings tab is selected once card types came back.
            tabSettings.IsSelected = (_amagCardTypes.Count > 0);
        }

        /// <summary>
        /// Reports made without a state, such as ReportProgress(10), arrive with a null UserState,
        /// which leaves the label unchanged and updates only the bar.
        /// </summary>
        void LoginToAmagServerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBar.Value = e.ProgressPercentage;

            if (!string.IsNullOrEmpty((string)e.UserState))
               lblProgressBar.Content = e.UserState.ToString();


        }
        /// <summary>
        /// IsChecked is a bool?, and a null (indeterminate) state converts to false, so the
        /// credential fields are enabled unless the box is definitely checked.
        /// </summary>
        private void ToggleConnectionUI()
        {
            var useWindowsCredentials = Convert.ToBoolean(chkUseWindowsAccount.IsChecked);
            lblUsername.IsEnabled = !useWindowsCredentials;
            txtUsername.IsEnabled = !useWindowsCredentials;
            lblPassword.IsEnabled = !useWindowsCredentials;
            txtPassword.IsEnabled = !useWindowsCredentials;
        }

        /// <summary>
        /// DriverManager.Instance.Login takes no arguments, so the credentials must be copied into
        /// the settings before the worker starts. If they are incomplete, this returns silently
        /// with no message and starts nothing.
        /// </summary>
        private void LoginToAmagServer()
        {
            ReadLoginSettingsFromUI();
            if (!AreConnectionSettingsValid())
                return;

            _originalCursor = Cursor;
            Cursor = Cursors.Wait;
            AmagControl.IsEnabled = false;
            lblProgressBar.Content = MsgContactingServer;
            panAmagConnectionStatus.Visibility = Visibility.Visible;
            // The argument is handed to DoWork as e.Argument, but DoWork reads sender and the
            // singleton instead.
            _loginToAmagServerWorker.RunWorkerAsync(this);
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// AreSettingsValid shows its own message box on failure. On success the file is written
        /// before the question, so answering No or Cancel keeps the saved file and leaves the
        /// window open for further edits.
        /// </summary>
        private void CmdSaveClick(object sender, RoutedEventArgs e)
        {
            ReadValuesFromUI();
            if (!AreSettingsValid())
                return;

            DriverManager.Instance.WriteAccessManagerSettingsToLobbyTrackTmpFile(_settingsFileName);
            var result = MessageBox.Show(MsgSettingsSaved, MsgSuccess, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if(result == MessageBoxResult.Yes)
                Application.Current.Shutdown();
        }
        /// <summary>
        /// Closes at once without the confirmation that ExitApp asks for, discarding unsaved edits.
        /// </summary>
        private void CmdCancelClick(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        #endregion

        #region Read / Write UI/Settings File Values

        private void WriteValuesToConnectionUI()
        {
            txtServerName.Text = DriverManager.Instance.Settings.ConnectionSettings.ServerName;
            chkUseWindowsAccount.IsChecked = DriverManager.Instance.Settings.ConnectionSettings.UseCurrentUserCredentials;
            txtUsername.Text = DriverManager.Instance.Settings.ConnectionSettings.UserName;
            txtPassword.Password = DriverManager.Instance.Settings.ConnectionSettings.Password;
        }

        /// <summary>
        /// Sort reorders the list held by CardSourceProps in place, so every later reader of
        /// CardSourceDatabaseFields sees it sorted. The same list backs all eight combos, each
        /// preselecting its saved mapping.
        /// </summary>
        private void WriteValuesToFieldMappingUI()
        {
            FillAmagCardTypesBox();
            FillAmagAccessCodeBox();

            var list = DriverManager.Instance.CardSourceProps.CardSourceDatabaseFields;
            if (list != null)
                list.Sort();

            Utilities.FillComboBox(cmbCardNumber,           list, DriverManager.Instance.Settings.FieldMappings.CardNumber);
            Utilities.FillComboBox(cmbEmployeeReference,    list, DriverManager.Instance.Settings.FieldMappings.EmployeeReference);
            Utilities.FillComboBox(cmbFirstName,            list, DriverManager.Instance.Settings.FieldMappings.FirstName);
            Utilities.FillComboBox(cmbMiddleName,           list, DriverManager.Instance.Settings.FieldMappings.MiddleName);
            Utilities.FillComboBox(cmbLastName,             list, DriverManager.Instance.Settings.FieldMappings.LastName);
            Utilities.FillComboBox(cmbEnableDate,           list, DriverManager.Instance.Settings.FieldMappings.ActivateDate);
            Utilities.FillComboBox(cmbExpirationDate,       list, DriverManager.Instance.Settings.FieldMappings.ExpireDate);
            Utilities.FillComboBox(cmbPIN,                  list, DriverManager.Instance.Settings.FieldMappings.Pin);
        }

        /// <summary>
        /// Linear search by an exact, case-sensitive match on Value. If nothing matches, the
        /// selection stays where it was, which after the Clear in FillAmagAccessCodeBox means no
        /// selection.
        /// </summary>
        private void WriteAccessCodeToUI(string amagAccessCode)
        {
            for (var i = 0; i < cmbAmagAccessCode.Items.Count; i++)
            {
                var accessCode = ((cmbAmagAccessCode.Items[i]) as DataPair);
                if (accessCode == null) continue;
                if (accessCode.Value != amagAccessCode)
                    continue;
                cmbAmagAccessCode.SelectedIndex = i;
                return;
            }
        }

        /// <summary>
        /// Item values are numeric strings compared with the enum's integer value; an item whose
        /// Value does not parse throws, is swallowed by the empty catch, and is simply skipped.
        /// </summary>
        private void WriteAmagCardTypeToUI(AmagCardTypes amagCardType)
        {
            for (var i = 0; i < cmbAmagCardTypes.Items.Count; i++)
            {
                var group = (cmbAmagCardTypes.Items[i]) as DataPair;
                if (group == null) continue;
                try
                {
                    if (Int32.Parse(group.Value) == (int) amagCardType)
                    {
                        cmbAmagCardTypes.SelectedIndex = i;
                        break;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// A fetched list replaces the contents; without one, a single item is built from the saved
        /// enum with its name as key and its integer, as text, as value. For example, Cardholder is
        /// stored with Value set to its number, which WriteAmagCardTypeToUI then parses back to
        /// select it.
        /// </summary>
        private void FillAmagCardTypesBox()
        {
            cmbAmagCardTypes.Items.Clear();
            var amagCardType = DriverManager.Instance.Settings.FieldMappings.AmagCardType;

            // If pulled card types from Amag, then refresh list
            if (_amagCardTypes.Count() > 0)
            {
                for (var i = 0; i < _amagCardTypes.Count(); i++)
                    cmbAmagCardTypes.Items.Add(_amagCardTypes[i]);
            }
            else if (!string.IsNullOrEmpty(amagCardType.ToString()))
            {
                cmbAmagCardTypes.Items.Add(new DataPair(amagCardType.ToString(), ((int) amagCardType).ToString()));
            }

            // If AMAG card type in config file is empty, then populate with default (first one in list).
            // Otherwise, populate with one in config file.
            if (string.IsNullOrEmpty(amagCardType.ToString()))
                cmbAmagCardTypes.SelectedIndex = 0;
            else
                WriteAmagCardTypeToUI(amagCardType);

        }
        
        /// <summary>
        /// Same pattern as the card types, except that the saved code string is used as both key
        /// and value. An empty saved code selects index 0, and a non-empty one is searched for by
        /// WriteAccessCodeToUI.
        /// </summary>
        private void FillAmagAccessCodeBox()
        {
            cmbAmagAccessCode.Items.Clear();
            var amagAccessCode = DriverManager.Instance.Settings.FieldMappings.AmagAccessCode;

            // If pulled accessCodes from Amag, then refresh list
            if (_amagAccessCodes.Count > 0)
            {
                for (var i = 0; i < _amagAccessCodes.Count(); i++)
                    cmbAmagAccessCode.Items.Add(_amagAccessCodes[i]);
            }
            else if (!string.IsNullOrEmpty(amagAccessCode))
            {
                cmbAmagAccessCode.Items.Add(new DataPair(amagAccessCode, amagAccessCode));
            }

            // If AMAG accesscode in config file is empty, then populate with default (first one in list).
            // Otherwise, populate with one in config file.
            if (string.IsNullOrEmpty(amagAccessCode))
                cmbAmagAccessCode.SelectedIndex = 0;
            else
                WriteAccessCodeToUI(amagAccessCode);

        }

        /// <summary>
        /// Trimming also removes leading or trailing spaces from the password. When the current
        /// Windows account is used, the stored user name and password are blanked, so they are not
        /// kept in the settings.
        /// </summary>
        private void ReadLoginSettingsFromUI()
        {
            // Remove inadvertant invisible characters
            DriverManager.Instance.Settings.ConnectionSettings.ServerName  = txtServerName.Text.Trim();
            DriverManager.Instance.Settings.ConnectionSettings.UseCurrentUserCredentials = Convert.ToBoolean(chkUseWindowsAccount.IsChecked);
            if (DriverManager.Instance.Settings.ConnectionSettings.UseCurrentUserCredentials)
            {
                DriverManager.Instance.Settings.ConnectionSettings.UserName = String.Empty;
                DriverManager.Instance.Settings.ConnectionSettings.Password = String.Empty;
            }
            else
            {
                // Remove inadvertant invisible characters
                DriverManager.Instance.Settings.ConnectionSettings.UserName = txtUsername.Text.Trim();
                DriverManager.Instance.Settings.ConnectionSettings.Password = txtPassword.Password.Trim();
            }
        }

        /// <summary>
        /// The combo Text is the shown field name, and it is empty when nothing is selected;
        /// AreSettingsValid relies on that emptiness to detect missing required mappings.
        /// </summary>
        private void ReadFieldMappingSettingsFromUI()
        {
            DriverManager.Instance.Settings.FieldMappings.AmagCardType          = ReadAmagCardTypeFromUI();
            DriverManager.Instance.Settings.FieldMappings.AmagAccessCode        = ReadAccessCodeFromUI();
            DriverManager.Instance.Settings.FieldMappings.CardNumber            = cmbCardNumber.Text;
            DriverManager.Instance.Settings.FieldMappings.EmployeeReference     = cmbEmployeeReference.Text;
            DriverManager.Instance.Settings.FieldMappings.FirstName             = cmbFirstName.Text;
            DriverManager.Instance.Settings.FieldMappings.MiddleName            = cmbMiddleName.Text;
            DriverManager.Instance.Settings.FieldMappings.LastName              = cmbLastName.Text;
            DriverManager.Instance.Settings.FieldMappings.ActivateDate          = cmbEnableDate.Text;
            DriverManager.Instance.Settings.FieldMappings.ExpireDate            = cmbExpirationDate.Text;
            DriverManager.Instance.Settings.FieldMappings.Pin                   = cmbPIN.Text;
        }

        private void ReadValuesFromUI()
        {
            ReadLoginSettingsFromUI();
            ReadFieldMappingSettingsFromUI();
        }

        /// <summary>
        /// Reuses the mapping type to carry literal test values from the debug text boxes rather
        /// than field names; only the card type and access code still come from the combos.
        /// </summary>
        private AmagFieldMappings ReadDebugDataFromUI()
        {
            return new AmagFieldMappings
            {
                AmagCardType       = ReadAmagCardTypeFromUI(),
                AmagAccessCode     = ReadAccessCodeFromUI(),
                FirstName          = txtFirstname.Text,
                MiddleName         = txtMiddlename.Text,
                LastName           = txtLastname.Text,
                EmployeeReference  = txtEmployeeReference.Text,
                CardNumber         = txtCardNo.Text,
                ActivateDate       = txtStartDate.Text,
                ExpireDate         = txtEndDate.Text,
                Pin                = txtPIN.Text
            };
        }

        /// <summary>
        /// Returns the selected item's Value, or an empty string when there is no selection.
        /// </summary>
        private string ReadAccessCodeFromUI()
        {
            var accessCode = cmbAmagAccessCode.SelectedItem as DataPair;
            if (accessCode != null)
                return accessCode.Value;

            return "";
        }

        /// <summary>
        /// Falls back to Cardholder when nothing is selected. The selected Value must be a numeric
        /// string, because Int32.Parse throws on anything else and no catch surrounds it here.
        /// </summary>
        private AmagCardTypes ReadAmagCardTypeFromUI()
        {
            var group = cmbAmagCardTypes.SelectedItem as DataPair;
            if (group != null)
                return (AmagCardTypes)Int32.Parse(group.Value);

            return AmagCardTypes.Cardholder;
        }

        #endregion

        #region Validation Routines

        /// <summary>
        /// Passes when the user name and password are both non-empty, or when Windows credentials
        /// are chosen. For example, with UseCurrentUserCredentials true and an empty user name the
        /// result is true; null connection settings give false.
        /// </summary>
        private static bool AreConnectionSettingsValid()
        {
            if (DriverManager.Instance.Settings.ConnectionSettings == null)
                return false;

            var credentialsOk = !string.IsNullOrEmpty(DriverManager.Instance.Settings.ConnectionSettings.UserName) && !string.IsNullOrEmpty(DriverManager.Instance.Settings.ConnectionSettings.Password);
            credentialsOk |= DriverManager.Instance.Settings.ConnectionSettings.UseCurrentUserCredentials;
            return credentialsOk;
        }

        /// <summary>
        /// The credential check runs first and returns after its own message box, so mapping errors
        /// are listed only once the credentials pass. Each missing mapping then adds a line to one
        /// combined message.
        /// </summary>
        private static bool AreSettingsValid()
        {
            if (DriverManager.Instance.Settings.ConnectionSettings == null)
                return false;

            var errors = string.Empty;
            var valid = AreConnectionSettingsValid();
            if (!valid)
            {
                errors = "Please enter a valid Login ID and Password.";
                MessageBox.Show(errors, "Login ID / Password Missing", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
                return false;
            }
            if (string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.AmagCardType.ToString()))
            {
                errors += @"  - AMAG Badge Type cannot be blank" + Environment.NewLine;
                valid = false;
            }
            // Required mappings are card number, first name, last name and start date; middle
            // name, expiration date, PIN, employee reference and access code are never checked.
            if (string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.CardNumber))
            {
                errors += @"  - Card Number field cannot be blank" + Environment.NewLine;
                valid = false;
            }
            if (string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.FirstName))
            {
                errors += @"  - First Name field cannot be blank" + Environment.NewLine;
                valid = false;
            }
            if (string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.LastName))
            {
                errors += @"  - Last Name field cannot be blank" + Environment.NewLine;
                valid = false;
            }
            if (string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.ActivateDate))
            {
                errors += @"  - Start Date field cannot be blank" + Environment.NewLine;
                valid = false;
            }
            if (!valid)
            {
                errors = @"At least one required field is not mapped." + 
                          Environment.NewLine +
                          Environment.NewLine +
                          errors +
                          Environment.NewLine +
                          @"Please map the missing fields and try again."; 
                MessageBox.Show(errors, "Required Field(s) Missing", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            return true;
        }
        #endregion

        #endregion

        /// <summary>
        /// Runs the whole login sequence: credential copy, validation and the background worker.
        /// </summary>
        private void CmdLoginClick(object sender, RoutedEventArgs e)
        {
            LoginToAmagServer();
        }

        /// <summary>
        /// ToggleConnectionUI reads the checkbox state itself, so this handler only needs to
        /// trigger it.
        /// </summary>
        private void ChkUseWindowsAccountChecked(object sender, RoutedEventArgs e)
        {
            ToggleConnectionUI();
        }

        /// <summary>
        /// ReadValuesFromUI updates the connection and mapping settings before the command runs,
        /// and the command then gets the literal test values. Its result XML is shown with a
        /// timestamp.
        /// </summary>
        private void CmdAddVisitorClick(object sender, RoutedEventArgs e)
        {
            txtResult.Clear();
            ReadValuesFromUI();
            DriverManager.Instance.DebugExecuteCommand(ReadDebugDataFromUI(), AcsCommands.AddVisitor);
            txtResult.Text = DateTime.Now + Environment.NewLine + DriverManager.Instance.GetResultXml();
        }

        /// <summary>
        /// Identical to the add handler except for the command sent.
        /// </summary>
        private void CmdModifyVisitorClick(object sender, RoutedEventArgs e)
        {
            txtResult.Clear();
            ReadValuesFromUI();
            DriverManager.Instance.DebugExecuteCommand(ReadDebugDataFromUI(), AcsCommands.ModifyVisitor);
            txtResult.Text = DateTime.Now + Environment.NewLine + DriverManager.Instance.GetResultXml();
        }

        /// <summary>
        /// Identical to the add handler except for the command sent; the delete uses the same full
        /// set of test values.
        /// </summary>
        private void CmdDeleteVisitorClick(object sender, RoutedEventArgs e)
        {
            txtResult.Clear();
            ReadValuesFromUI();
            DriverManager.Instance.DebugExecuteCommand(ReadDebugDataFromUI(), AcsCommands.DeleteVisitor);
            txtResult.Text = DateTime.Now + Environment.NewLine + DriverManager.Instance.GetResultXml();
        }

    }
}
