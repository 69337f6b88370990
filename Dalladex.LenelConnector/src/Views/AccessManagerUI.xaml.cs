/*
 * Hosts the settings screen that links the parent card program to a Lenel server: it loads a
 * settings file named on the command line, lets the user enter connection details, logs in on a
 * background worker, and fills the badge type and access level lists from the server. The user
 * also maps the parent program's record fields to Lenel fields. Save validates these and writes
 * them to a file. All reads and writes go through the shared DriverManager.Instance.Settings
 * object, so the UI copies values into it (ReadValuesFromUI) before validating, saving or running
 * the debug commands.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System;
using System.Threading;
using System.Windows.Input;
using Dalladex.AccessConnector.Base;

namespace Dalladex.LenelConnector.Views
{
	public partial class AccessManagerUI : UserControl, IAccessManagerUI
	{
		/// <summary>
		/// Runs the login and list retrieval off the UI thread; its three handlers are attached
		/// once in the constructor.
		/// </summary>
		private readonly BackgroundWorker _loginToLenelServerWorker = new BackgroundWorker();
		/// <summary>
		/// Filled by the worker thread and read by the completion handler and the Fill methods on
		/// the UI thread; empty until a login succeeds, and left unchanged when a login fails.
		/// </summary>
		List<string> _lenelCardTypes = new List<string>();
		List<string> _lenelAccessLevels = new List<string>();

		private const string MsgContactingServer = "Attempting to contact Lenel server...";
		private const string MsgLoginSuccess = "Login successful...";
		private const string MsgLoginFailed = "Unable to login to server, check user name and password";
		private const string MsgErrorContactingServer = "Unable to contact server, check server name";
		private const string MsgUnknownErrorOccured = "An unknown error occured, see log file for details";
		private const string MsgRetrievingAccessLevels = "Retrieving data...";
		private const string MsgUnableToRetrieveCardTypes = "Unable to retrieve Lenel Badge Types";
		private const string MsgUnableToRetrieveAccessLevels = "Unable to retrieve Lenel Access Levels";
		private const string MsgCloseAccessManager = "Close Access Manager and discard any changes made to the settings?";
		private const string MsgSettingsSaved = "The configuration has been saved.\n\nDo you want to close Access Manager?";
		private const string MsgSuccess = "Success";

		/// <summary>
		/// Placeholder shown as the first access level entry; ReadFieldMappingSettingsFromUI stores
		/// it as an empty string, and FillLenelAccessLevelsBox maps an empty string back to this
		/// entry at index 0.
		/// </summary>
		private const string UseDefaultAccessLevel = "<only badge default>";
		private readonly string _settingsFileName;
		/// <summary>
		/// Set in LoginToLenelServer just before the wait cursor is shown, and restored by the
		/// completion handler.
		/// </summary>
		private Cursor _originalCursor;

		public AccessManagerUI()
		{
			InitializeComponent();

			// Create and hook an event handler to the background worker
			_loginToLenelServerWorker.WorkerReportsProgress = true;
			_loginToLenelServerWorker.WorkerSupportsCancellation = true;
			_loginToLenelServerWorker.DoWork +=
				LoginToLenelServerDoWork;
			_loginToLenelServerWorker.ProgressChanged +=
				LoginToLenelServerProgressChanged;
			_loginToLenelServerWorker.RunWorkerCompleted +=
				LoginToLenelServerRunWorkerCompleted;

			// Determine what the settings file is called
			_settingsFileName = GetSettingsFileName();
			// Settings must be loaded before the Write*UI calls below, which copy them into the
			// controls.
			DriverManager.Instance.LoadSettingsFile(_settingsFileName);

			// Fill in the form properties
			string parentProgram = SystemUtils.GetParentProgramName();
			lblTitle.Text = parentProgram + " <--> Lenel";
			lblSettingsDirections.Text = "Select the Lenel Badge Type and Access Level that cardholders will be assigned and map the Lenel group fields to " + parentProgram + " record fields. When a record is saved in " + parentProgram + ", the mapped values will be sent to the Lenel server.";
			lblLobbyTrackFields.Content = parentProgram + " " +
				DriverManager.Instance.CardSourceProps.CardSourceName + " Fields";

			// Write the initial fields out to the user interface
			WriteValuesToConnectionUI();
			// At construction no login has run, so both Lenel combo boxes can show only the values
			// already stored in the mappings.
			WriteValuesToFieldMappingUI();
			// Runs after the checkbox has been set from settings, so the username and password
			// controls match the stored credential mode.
			ToggleConnectionUI();
		}

		/// <summary>
		/// Closes without saving; the application shuts down only if the user answers Yes.
		/// </summary>
		public void ExitApp()
		{
			// Ask the User if they want to quit the Access Manager
			MessageBoxResult result = MessageBox.Show(
				MsgCloseAccessManager,
				"Abandon Changes",
				MessageBoxButton.YesNo,
				MessageBoxImage.Question);

			if (result == MessageBoxResult.Yes)
				Application.Current.Shutdown();
		}

		private static string GetSettingsFileName()
		{
			// Any exception while reading the arguments gives an empty file name, which is then
			// used both for loading and for saving.
			try
			{
				var args = Environment.GetCommandLineArgs();
				return args.Count() > 1 ? args[2] : string.Empty;
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}

		#region Lenel

		private void LoginToLenelServerDoWork(object sender, DoWorkEventArgs e)
		{
			// Get the BackgroundWorker object that raised this event.
			var worker = sender as BackgroundWorker;
			if (worker == null)
				return;

			// A report with no user state moves the bar but leaves the label on
			// MsgContactingServer.
			worker.ReportProgress(10);

			// This method will run on a thread other
			// than the UI thread. Be sure not to manipulate any
			// controls created on the UI thread from this method.
			CommandResultCodes loginResult = DriverManager.Instance.Login();
			// Every result except Success reports 100% with an error text and returns early,
			// skipping list retrieval. The sleeps keep each message on screen before the
			// completion handler hides the status panel.
			switch (loginResult)
			{
				case CommandResultCodes.ConnectionTimeout:
					worker.ReportProgress(100, MsgErrorContactingServer);
					Thread.Sleep(4000);
					return;

				case CommandResultCodes.Unauthorized:
					worker.ReportProgress(100, MsgLoginFailed);
					Thread.Sleep(4000);
					return;

				case CommandResultCodes.UnknownError:
				default:
					worker.ReportProgress(100, MsgUnknownErrorOccured);
					Thread.Sleep(4000);
					return;

				case CommandResultCodes.Success:
					worker.ReportProgress(25, MsgLoginSuccess);
					Thread.Sleep(500);
					break;
			}

			worker.ReportProgress(50, MsgRetrievingAccessLevels);
			Thread.Sleep(500);
			// Assigned on this worker thread; the completion handler reads them only after DoWork
			// returns.
			_lenelCardTypes = DriverManager.Instance.GetLenelCardTypes();
			_lenelAccessLevels = DriverManager.Instance.GetLenelAccessLevels();

			string result;
			// Card types are checked first, so if both lists are empty only the badge type message
			// is shown.
			if (_lenelCardTypes.Count < 1)
				result = MsgUnableToRetrieveCardTypes;
			else if (_lenelAccessLevels.Count < 1)
				result = MsgUnableToRetrieveAccessLevels;
			else
				result = MsgSuccess;

			worker.ReportProgress(100, result);
			Thread.Sleep(1000);
		}

		/// <summary>
		/// Runs on the UI thread after DoWork finishes, on success and on failure. It rebuilds both
		/// combo boxes, re-enables the controls and restores the cursor.
		/// </summary>
		private void LoginToLenelServerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// This event handler deals with the results of the
			// background operation.
			if (e.Error != null)
			{
				MessageBox.Show(e.Error.Message, "Error");
			}

			panLenelConnectionStatus.Visibility = Visibility.Hidden;
			FillLenelCardTypesBox();
			FillLenelAccessLevelsBox();
			LenelControl.IsEnabled = true;
			progressBar.Value = 0;
			Cursor = _originalCursor;
			// Switches to the settings tab only when both lists were retrieved; otherwise the user
			// stays on the connection tab to retry.
			tabSettings.IsSelected = _lenelCardTypes.Count > 0 && _lenelAccessLevels.Count > 0;
		}

		private void LoginToLenelServerProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			progressBar.Value = e.ProgressPercentage;
			// The cast is safe because every ReportProgress call passes either no state or a
			// string.
			if (!string.IsNullOrEmpty((string)e.UserState))
				lblProgressBar.Content = e.UserState.ToString();
		}

		private void ToggleConnectionUI()
		{
			// Convert.ToBoolean treats an unset (null) IsChecked as false, so the credential
			// fields are enabled in that case.
			var useWindowsCredentials = Convert.ToBoolean(chkUseWindowsAccount.IsChecked);
			lblUsername.IsEnabled = !useWindowsCredentials;
			txtUsername.IsEnabled = !useWindowsCredentials;
			lblPassword.IsEnabled = !useWindowsCredentials;
			txtPassword.IsEnabled = !useWindowsCredentials;
		}

		#endregion Lenel

		#region Private

		/// <summary>
		/// Pushes the typed credentials into settings before checking them, so validation sees the
		/// current screen values.
		/// </summary>
		private void LoginToLenelServer()
		{
			ReadLoginSettingsFromUI();
			if (!AreConnectionSettingsValid())
				return;

			// Change the cursor to a busy symbol
			_originalCursor = Cursor;
			Cursor = Cursors.Wait;
			// Disabled until the completion handler re-enables it, which keeps the user from
			// editing or starting another login while the worker is busy.
			LenelControl.IsEnabled = false;

			// Show Connection Status Panel
			lblProgressBar.Content = MsgContactingServer;
			panLenelConnectionStatus.Visibility = Visibility.Visible;

			// Start the asynchronous operation.
			_loginToLenelServerWorker.RunWorkerAsync(this);
		}

		/// <summary>
		/// Nothing is written if validation fails; AreSettingsValid has already shown the reason.
		/// </summary>
		private void CmdSaveClick(object sender, RoutedEventArgs e)
		{
			// Make sure all data is on the screen
			ReadValuesFromUI();

			// Validate the User Inputs
			if (!AreSettingsValid())
				return;

			// Write the values back out to a temporary file
			DriverManager.Instance.WriteAccessManagerSettingsToLobbyTrackTmpFile(_settingsFileName);

			// Ask the User if they want to quit the Access Manager
			MessageBoxResult result = MessageBox.Show(
				MsgSettingsSaved,
				MsgSuccess,
				MessageBoxButton.YesNo,
				MessageBoxImage.Question);

			// Answering No keeps the window open after the save so further edits can be made.
			if (result == MessageBoxResult.Yes)
				Application.Current.Shutdown();
		}

		private void CmdCancelClick(object sender, RoutedEventArgs e)
		{
			// Unlike ExitApp, this closes with no confirmation.
			Application.Current.Shutdown();
		}

		private void WriteValuesToConnectionUI()
		{
			txtServerName.Text = DriverManager.Instance.Settings.ConnectionSettings.ServerName;
			chkUseWindowsAccount.IsChecked = DriverManager.Instance.Settings.ConnectionSettings.UseCurrentUsersCredentials;
			txtUsername.Text = DriverManager.Instance.Settings.ConnectionSettings.Username;
			txtPassword.Password = DriverManager.Instance.Settings.ConnectionSettings.Password;
		}

		private void WriteValuesToFieldMappingUI()
		{
			// Lenel Card Types and Access Level
			FillLenelCardTypesBox();
			FillLenelAccessLevelsBox();

			// CardSource Fields
			List<string> fields = DriverManager.Instance.CardSourceProps.CardSourceDatabaseFields;
			// The list is sorted in place with the default string comparison before it fills all
			// nine combo boxes.
			if (fields != null) fields.Sort();
			Utilities.FillComboBox(cmbRecordId, fields, DriverManager.Instance.Settings.FieldMappings.LenelRecordId);
			Utilities.FillComboBox(cmbCardNumber, fields, DriverManager.Instance.Settings.FieldMappings.CardNumber);
			Utilities.FillComboBox(cmbFirstName, fields, DriverManager.Instance.Settings.FieldMappings.FirstName);
			Utilities.FillComboBox(cmbMiddleName, fields, DriverManager.Instance.Settings.FieldMappings.MiddleName);
			Utilities.FillComboBox(cmbLastName, fields, DriverManager.Instance.Settings.FieldMappings.LastName);
			Utilities.FillComboBox(cmbSocialSecurityNumber, fields, DriverManager.Instance.Settings.FieldMappings.SocialSecurityNumber);
			Utilities.FillComboBox(cmbEnableDate, fields, DriverManager.Instance.Settings.FieldMappings.EnableDate);
			Utilities.FillComboBox(cmbExpirationDate, fields, DriverManager.Instance.Settings.FieldMappings.ExpirationDate);
			Utilities.FillComboBox(cmbPIN, fields, DriverManager.Instance.Settings.FieldMappings.Pin);
		}

		private void FillLenelAccessLevelsBox()
		{
			// Fill the Access Level Box
			cmbLenelAccessLevels.Items.Clear();
			// The placeholder is always added first, so index 0 means the badge's default access
			// level.
			var defaultAccessLevel = new ComboBoxItem()
			{
				Content = UseDefaultAccessLevel
			};

			cmbLenelAccessLevels.Items.Add(defaultAccessLevel);
			string currentlyMappedAccessLevel = DriverManager.Instance.Settings.FieldMappings.LenelAccessLevel;
			// Server levels take priority. When there are none, only the stored level is added, so
			// a saved mapping still appears and is preserved on the next save without logging in.
			if (_lenelAccessLevels.Count > 0)
			{
				for (int i = 0; i < _lenelAccessLevels.Count(); i++)
				{
					var item = new ComboBoxItem()
					{
						Content = _lenelAccessLevels[i]
					};

					cmbLenelAccessLevels.Items.Add(item);
				}
			}
			else if (!string.IsNullOrEmpty(currentlyMappedAccessLevel))
			{
				var item = new ComboBoxItem()
				{
					Content = currentlyMappedAccessLevel
				};

				cmbLenelAccessLevels.Items.Add(item);
			}

			// An empty stored level selects the placeholder. Otherwise setting Text selects the
			// matching entry by its content.
			if (string.IsNullOrEmpty(currentlyMappedAccessLevel))
			{
				cmbLenelAccessLevels.SelectedIndex = 0;
			}
			else
				cmbLenelAccessLevels.Text = currentlyMappedAccessLevel;
		}

		/// <summary>
		/// Same pattern as FillLenelAccessLevelsBox but with no placeholder, because a badge type
		/// is required by AreSettingsValid.
		/// </summary>
		private void FillLenelCardTypesBox()
		{
			// Fill the Card Types Box
			cmbLenelCardTypes.Items.Clear();
			string currentlyMappedCardType = DriverManager.Instance.Settings.FieldMappings.LenelCardType;
			if (_lenelCardTypes.Count > 0)
			{
				for (int i = 0; i < _lenelCardTypes.Count(); i++)
				{
					ComboBoxItem item = new ComboBoxItem()
					{
						Content = _lenelCardTypes[i]
					};

					cmbLenelCardTypes.Items.Add(item);
				}
			}
			else if (!string.IsNullOrEmpty(currentlyMappedCardType))
			{
				ComboBoxItem item = new ComboBoxItem()
				{
					Content = currentlyMappedCardType
				};

				cmbLenelCardTypes.Items.Add(item);
			}

			if (string.IsNullOrEmpty(currentlyMappedCardType))
			{
				cmbLenelCardTypes.SelectedIndex = 0;
			}
			else
				cmbLenelCardTypes.Text = currentlyMappedCardType;
		}

		private void ReadLoginSettingsFromUI()
		{
			DriverManager.Instance.Settings.ConnectionSettings.ServerName = txtServerName.Text.Trim();
			DriverManager.Instance.Settings.ConnectionSettings.UseCurrentUsersCredentials = Convert.ToBoolean(chkUseWindowsAccount.IsChecked);
			// With current Windows credentials, any typed username and password are cleared rather
			// than kept.
			if (DriverManager.Instance.Settings.ConnectionSettings.UseCurrentUsersCredentials)
			{
				DriverManager.Instance.Settings.ConnectionSettings.Username = string.Empty;
				DriverManager.Instance.Settings.ConnectionSettings.Password = string.Empty;
			}
			else
			{
				DriverManager.Instance.Settings.ConnectionSettings.Username = txtUsername.Text.Trim();
				DriverManager.Instance.Settings.ConnectionSettings.Password = txtPassword.Password.Trim();
			}
		}

		private void ReadFieldMappingSettingsFromUI()
		{
			DriverManager.Instance.Settings.FieldMappings.LenelCardType = cmbLenelCardTypes.Text;
			// The placeholder is stored as an empty string; for example, choosing "<only badge
			// default>" saves "" and reloads as index 0.
			DriverManager.Instance.Settings.FieldMappings.LenelAccessLevel = cmbLenelAccessLevels.Text == UseDefaultAccessLevel ? "" : cmbLenelAccessLevels.Text;
			DriverManager.Instance.Settings.FieldMappings.LenelRecordId = cmbRecordId.Text;
			DriverManager.Instance.Settings.FieldMappings.CardNumber = cmbCardNumber.Text;
			DriverManager.Instance.Settings.FieldMappings.FirstName = cmbFirstName.Text;
			DriverManager.Instance.Settings.FieldMappings.MiddleName = cmbMiddleName.Text;
			DriverManager.Instance.Settings.FieldMappings.LastName = cmbLastName.Text;
			DriverManager.Instance.Settings.FieldMappings.SocialSecurityNumber = cmbSocialSecurityNumber.Text;

			DriverManager.Instance.Settings.FieldMappings.EnableDate = cmbEnableDate.Text;
			DriverManager.Instance.Settings.FieldMappings.ExpirationDate = cmbExpirationDate.Text;
			DriverManager.Instance.Settings.FieldMappings.Pin = cmbPIN.Text;
		}

		private void ReadValuesFromUI()
		{
			ReadLoginSettingsFromUI();
			ReadFieldMappingSettingsFromUI();
		}

		/// <summary>
		/// Builds a test record from the debug text boxes, not from the field mappings; the debug
		/// buttons pass it to DebugExecuteCommand.
		/// </summary>
		private LenelFieldMappings ReadDebugDataFromUI()
		{
			return new LenelFieldMappings
			{
				FirstName = txtFirstname.Text,
				MiddleName = txtMiddlename.Text,
				LastName = txtLastname.Text,
				SocialSecurityNumber = txtSocialSecurityNumber.Text,
				CardNumber = txtCardNo.Text,
				LenelRecordId = txtRecordId.Text,
				Pin = txtPIN.Text,
				EnableDate = txtStartDate.Text,
				ExpirationDate = txtEndDate.Text
			};
		}
		#endregion Private

		#region Validation Methods

		/// <summary>
		/// Valid when both username and password are non-empty, or when current user credentials
		/// are chosen. For example, with the box checked, ReadLoginSettingsFromUI blanks both
		/// fields, yet the |= below still returns true. The server name is not checked.
		/// </summary>
		private static bool AreConnectionSettingsValid()
		{
			if (DriverManager.Instance.Settings.ConnectionSettings == null)
				return false;

			bool settingsValid =
				(!string.IsNullOrEmpty(DriverManager.Instance.Settings.ConnectionSettings.Username)
				&& !string.IsNullOrEmpty(DriverManager.Instance.Settings.ConnectionSettings.Password));

			settingsValid |= DriverManager.Instance.Settings.ConnectionSettings.UseCurrentUsersCredentials;

			return settingsValid;
		}

		/// <summary>
		/// A connection failure shows its own message and returns before any field checks. Field
		/// checks are all run, so every missing required mapping is listed in one message. Middle
		/// name, SSN, expiration date, PIN and access level may be blank.
		/// </summary>
		private static bool AreSettingsValid()
		{
			if (DriverManager.Instance.Settings.ConnectionSettings == null)
				return false;

			string alertMessage = string.Empty;
			bool wasValid = AreConnectionSettingsValid();
			if (!wasValid)
			{
				alertMessage = "Please enter a valid Login ID and Password.";
				MessageBox.Show(alertMessage, "Login ID / Password Missing", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return false;
			}

			if (string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.LenelCardType))
			{
				alertMessage += "  - Lenel Badge Type cannot be blank" + Environment.NewLine;
				wasValid = false;
			}

			if (string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.LenelRecordId))
			{
				alertMessage += "  - Lenel Record ID field cannot be blank" + Environment.NewLine;
				wasValid = false;
			}

			if (string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.CardNumber))
			{
				alertMessage += "  - Card Number field cannot be blank" + Environment.NewLine;
				wasValid = false;
			}

			if (string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.FirstName))
			{
				alertMessage += "  - First Name field cannot be blank" + Environment.NewLine;
				wasValid = false;
			}

			if (string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.LastName))
			{
				alertMessage += "  - Last Name field cannot be blank" + Environment.NewLine;
				wasValid = false;
			}

			if (string.IsNullOrEmpty(DriverManager.Instance.Settings.FieldMappings.EnableDate))
			{
				alertMessage += "  - Start Date field cannot be blank" + Environment.NewLine;
				wasValid = false;
			}

			if (!wasValid)
			{
				// The accumulated lines, each already ending in a newline, are wrapped between a
				// header and a closing instruction.
				alertMessage = "At least one required field is not mapped." + Environment.NewLine + Environment.NewLine
					   + alertMessage + Environment.NewLine + "Please map the missing fields and try again.";

				MessageBox.Show(alertMessage, "Required Field(s) Missing", MessageBoxButton.OK, MessageBoxImage.Exclamation);

				return false;
			}

			return true;
		}

		#endregion Validation Methods

        // BUTTON EVENTS

        private void CmdLoginClick(object sender, RoutedEventArgs e)
		{
			LoginToLenelServer();
		}

		private void ChkUseWindowsAccountChecked(object sender, RoutedEventArgs e)
		{
			ToggleConnectionUI();
		}

		/// <summary>
		/// Copies the current screen values into settings first, so the command uses the
		/// credentials and mappings as shown, not as last saved.
		/// </summary>
		private void CmdAddVisitorClick(object sender, RoutedEventArgs e)
		{
			// This is for debugging purposes only
			txtResult.Clear();
			ReadValuesFromUI();
			DriverManager.Instance.DebugExecuteCommand(ReadDebugDataFromUI(), AcsCommands.AddVisitor);
			// The result XML is stamped with the local time so successive runs can be told apart.
			txtResult.Text = DateTime.Now + Environment.NewLine + DriverManager.Instance.GetResultXml();
		}

		private void CmdModifyVisitorClick(object sender, RoutedEventArgs e)
		{
			// This is for debugging purposes only
			txtResult.Clear();
			ReadValuesFromUI();
			// Same sequence as CmdAddVisitorClick, differing only in the command passed.
			DriverManager.Instance.DebugExecuteCommand(ReadDebugDataFromUI(), AcsCommands.ModifyVisitor);
			txtResult.Text = DateTime.Now + Environment.NewLine + DriverManager.Instance.GetResultXml();
		}

		private void CmdDeleteVisitorClick(object sender, RoutedEventArgs e)
		{
			// This is for debugging purposes only
			txtResult.Clear();
			ReadValuesFromUI();
			// Same sequence as CmdAddVisitorClick, differing only in the command passed.
			DriverManager.Instance.DebugExecuteCommand(ReadDebugDataFromUI(), AcsCommands.DeleteVisitor);
			txtResult.Text = DateTime.Now + Environment.NewLine + DriverManager.Instance.GetResultXml();
		}
   }
}
