using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

using Dalladex.AccessConnector.Base;

namespace Dalladex.S2Connector
{
	/// <summary>
	/// This Driver handles the low level interface between the connector and
	/// the S2 C.CURE 9000 software.
	/// </summary>
	class Driver
	{
		// Public Properties

		public static System.Net.Security.RemoteCertificateValidationCallback ServerCertificateValidationCallback { get; set; }

		// Private Properties

		private static Logger GetLogger
		{
			get { return DriverManager.Instance.GetLogger; }
		}

		private static long GetSessionId
		{
			get { return DriverManager.Instance.GetSessionID; }
		}

		/// <summary>
		/// Logs into the S2 API.
		/// </summary>
		/// <returns>The command result.</returns>
		public CommandResultCodes Login(ref long sessionId)
		{
			CommandResultCodes commandResult;

			try
			{
				XmlDocument xmlResponse = new XmlDocument();
				SendXml(BuildXmlRequest(S2Commands.Login, null), ref xmlResponse);

				if (!WasActionSuccessful(xmlResponse))
				{
					// Both a server refusal and a missing session id are routed through this
					// exception, so they report Unauthorized instead of UnknownError.
					throw new UnauthorizedAccessException();
				}

				// The session id is read from the NETBOX root attribute, not from the
				// RESPONSE/DETAILS path used for other data.
				string sessionIdString = xmlResponse.SelectSingleNode(Constants.XmlNodeNetbox).Attributes[Constants.XmlAttributeSessionId]?.Value;

				if (String.IsNullOrEmpty(sessionIdString))
				{
					throw new UnauthorizedAccessException();
				}

				// The id is kept only if it parses as a 64-bit integer. Non-numeric text is
				// treated as a failed login, not as a generic error.
				commandResult = Int64.TryParse(sessionIdString, out sessionId) ? CommandResultCodes.Success : CommandResultCodes.Unauthorized;
			}
			catch (UnauthorizedAccessException) // Bad login password
			{
                GetLogger.RecordMessage("DataManager::Login Failed - Unauthorized", LogBase.MessageType.Error);

				commandResult = CommandResultCodes.Unauthorized;
			}
			catch (Exception e)
			{
                GetLogger.RecordMessage("DataManager::Login Failed", LogBase.MessageType.Error);
                GetLogger.RecordMessage(e, LogBase.MessageType.Error);

				commandResult = CommandResultCodes.UnknownError;
			}
			finally
			{
                // Logged after both success and failure.
                GetLogger.RecordMessage("DataManager::Login ", LogBase.MessageType.Info);
			}

			return commandResult;
		}

		/// <summary>
		/// Logs out of the S2 API.
		/// </summary>
		/// <returns>The command result.</returns>
		public CommandResultCodes Logout()
		{
			CommandResultCodes commandResult;

			try
			{
				XmlDocument xmlResponse = new XmlDocument();
				SendXml(BuildXmlRequest(S2Commands.Logout, null), ref xmlResponse);
				// The document is created just above and SendXml never replaces it, so failure is
				// found by the success check on the next line.
				if (xmlResponse == null) { return CommandResultCodes.UnknownError; }
				commandResult = !WasActionSuccessful(xmlResponse) ? CommandResultCodes.UnknownError : CommandResultCodes.Success;
			}
			catch (Exception ex)
			{
				GetLogger.RecordMessage("DataManager::Logout", LogBase.MessageType.Error);
				GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
				return CommandResultCodes.UnknownError;
			}

            GetLogger.RecordMessage("DataManager::Logout ", LogBase.MessageType.Info);

			return commandResult;
		}

		/// <summary>
		/// Returns a list of available S2 Access Levels.
		/// </summary>
		/// <returns>A list of strings that contains the S2 Access Levels.</returns>
		public List<string> GetS2AccessLevels()
		{
			XmlDocument xmlResponse = new XmlDocument();
			var accessLevels = new List<string>();
			SendXml(BuildXmlRequest(S2Commands.GetAccessLevels, null), ref xmlResponse);

			// If the server does not report success, the result is an empty list. If the
			// DETAILS/ACCESSLEVELS node is missing, the result is null, so callers must handle
			// both.
			if (!WasActionSuccessful(xmlResponse)) { return accessLevels; }

			try
			{
				XmlNode accessLevelNode = GetDetailsNode(xmlResponse, Constants.XmlNodeAccessLevels);
				if (accessLevelNode == null) { return null; }
				int size = accessLevelNode.ChildNodes.Count;

				for (int index = 0; index < size; index++)
				{
					string accessLevelName = accessLevelNode.ChildNodes[index].InnerText;
					// Blank entries are skipped, so the list can be shorter than the number of
					// child nodes.
					if (!String.IsNullOrEmpty(accessLevelName))
					{
						accessLevels.Add(accessLevelName);
					}
				}
			}
			catch (Exception e)
			{
                GetLogger.RecordMessage("GetS2AccessLevels ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(e, LogBase.MessageType.Error);
			}

			return accessLevels;
		}

		/// <summary>
		/// Returns a list of available S2 Card Formats.
		/// </summary>
		/// <returns>A list of strings that contains the S2 Card Formats.</returns>
		public List<string> GetS2CardFormats()
		{
			XmlDocument xmlResponse = new XmlDocument();
			var lstCardFormats = new List<string>();
			SendXml(BuildXmlRequest(S2Commands.GetCardFormats, null), ref xmlResponse);

			// Same rule as for access levels: a failed call returns an empty list, and a missing
			// CARDFORMATS node returns null.
			if (!WasActionSuccessful(xmlResponse)) { return lstCardFormats; }

			try
			{
				XmlNode cardFormatNode = GetDetailsNode(xmlResponse, Constants.XmlNodeCardFormats);
				if (cardFormatNode == null) { return null; }
				int size = cardFormatNode.ChildNodes.Count;

				for (int index = 0; index < size; index++)
				{
					string cardFormatName = cardFormatNode.ChildNodes[index].InnerText;
					if (!String.IsNullOrEmpty(cardFormatName))
					{
						lstCardFormats.Add(cardFormatName);
					}
				}
			}
			catch (Exception e)
			{
                GetLogger.RecordMessage("GetS2CardFormats ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(e, LogBase.MessageType.Error);
			}

			return lstCardFormats;
		}

		/// <summary>
		/// Executes the db command.
		/// </summary>
		/// <param name="dataToTransfer">The data to write to the S2 software.</param>
		/// <param name="command">The command's ID number.</param>
		public void ExecuteCommand(S2FieldMappings dataToTransfer, AcsCommands command)
		{
            if (dataToTransfer == null || command == AcsCommands.Unknown) { return; }

			try
			{
                GetLogger.RecordMessage("ExecuteComand::Command: " + command, LogBase.MessageType.Info);

				//-------------------------------------

				// User asked for only the Card-ID.
				if (command == AcsCommands.GetBadgeIdColumnName)
				{
					// Only this command skips the column setup below. It reports the configured
					// card-number column name through ResultText and touches no server data.
					GetBadgeIdColumnName();
					return;
				}

				//-------------------------------------

				// Set the list of DB url's to read.
				DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.EncodedCardNumber, "");
				DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.S2RecordId, "");

				//-------------------------------------

				switch (command)
				{
					case AcsCommands.AddVisitor: // Adding existing visitor will replace the visitor's credentials.
						{
							// AddVisitor and ModifyVisitor are handled the same way. The choice between modify
							// and add depends only on whether GetPerson succeeds for the stored
							// record id.
							if (DoesVisitorExist(dataToTransfer)) { ModifyVisitor(dataToTransfer); }
							else { AddVisitor(dataToTransfer); }
						}
						break;

					case AcsCommands.ModifyVisitor: // Modifying a visitor that doesn't exist will create a new visitor.
						{
							if (DoesVisitorExist(dataToTransfer)) { ModifyVisitor(dataToTransfer); }
							else { AddVisitor(dataToTransfer); }
						}
						break;

					case AcsCommands.DeleteVisitor: // Ignore deleting a visitor that doesn't exist in the software.
						{
							// Delete is sent whether or not the person exists. Server failures are
							// not checked, and the result is always Success.
							DeleteVisitor(dataToTransfer);
						}
						break;
				}
			}
			catch (Exception ex)
			{
                GetLogger.RecordMessage("ExecuteCommand ", LogBase.MessageType.Error);
				GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
			}
			finally
			{
                GetLogger.RecordMessage("AccessControlLenel::ExecuteCommand: End ", LogBase.MessageType.Debug);
			}
		}

		/// <summary>
		/// Sets the Badge ID column's name to the command result.
		/// </summary>
		private static void GetBadgeIdColumnName()
		{
			try
			{
				S2FieldMappings fieldMappings = DriverManager.Instance.Settings.FieldMappings;
				DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.Success;
				DriverManager.Instance.CommandResult.ResultText = fieldMappings.EncodedCardNumber;
			}
			catch (Exception)
			{
				DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.UnknownError;
				DriverManager.Instance.CommandResult.ResultText = string.Empty;
			}
		}

		/// <summary>
		/// Adds the visitor.
		/// </summary>
		/// <param name="dataToTransfer">The data to transfer.</param>
		private void AddVisitor(S2FieldMappings dataToTransfer)
		{
            GetLogger.RecordMessage("AddVisitor: Start ", LogBase.MessageType.Debug);

			// Builder Add Requests
			var responseXml = new XmlDocument();
			SendXml(BuildXmlRequest(S2Commands.AddVisitor, dataToTransfer), ref responseXml);

			if (WasActionSuccessful(responseXml))
			{
				// GET PERSON ID.
				XmlNode personIdNode = GetDetailsNode(responseXml, Constants.XmlNodeS2RecordId);
				if (personIdNode == null) { return; }

				string personId = personIdNode.InnerText;
				if (String.IsNullOrEmpty(personId)) { return; }

				//-----------------------------------

				// Add credentials.
				dataToTransfer.S2RecordId = personId;
				// The new person id is written into the caller's data before the credential
				// request, so AddCredential and any rollback delete both refer to the person just
				// created.
				SendXml(BuildXmlRequest(S2Commands.AddCredential, dataToTransfer), ref responseXml);

				if (WasActionSuccessful(responseXml))
				{
					// SUCCESSFULLY ADDED VISITOR & CREDENTIALS.
					DriverManager.Instance.CommandResult.DbColumnUpdates.Clear();
					DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.EncodedCardNumber, dataToTransfer.EncodedCardNumber);
					DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.S2RecordId, personId);
					DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.Success;
					return;
				}
				else
				{
					// COULD NOT ADD VISITOR CREDENTIALS: Delete visitor.
					DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.UnknownError;
					DriverManager.Instance.CommandResult.ErrorMessage = GetErrorMessageFromResponse(responseXml);

					// If the credential cannot be added, the just-created person is removed so
					// that no person is left without a card. The result of this delete is not
					// checked, and the failure code set above stands.
					SendXml(BuildXmlRequest(S2Commands.DeleteVisitor, dataToTransfer), ref responseXml);
				}
			}
			else
			{
				// COULD NOT ADD VISITOR.
				DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.UnknownError;
				DriverManager.Instance.CommandResult.ErrorMessage = GetErrorMessageFromResponse(responseXml);
			}

			// Clear ENCODEDCARDNUM & S2_RECORDID columns from the Visitor table.
			DriverManager.Instance.CommandResult.DbColumnUpdates.Clear();
			DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.S2RecordId, "");
			DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.EncodedCardNumber, "");
		}

		/// <summary>
		/// Modifies the visitor in the S2.
		/// </summary>
		/// <param name="dataToTransfer">The data to transfer.</param>
		private void ModifyVisitor(S2FieldMappings dataToTransfer)
		{
            GetLogger.RecordMessage("ModifyVisitor: Start ", LogBase.MessageType.Debug);

			// Build modify requests.
			var responseXml = new XmlDocument();

			// 1. We aren't sure if the data is new or modified yet, so we delete the credential, regardless.
			SendXml(BuildXmlRequest(S2Commands.DeleteCredential, dataToTransfer), ref responseXml);

			// Check if input data is empty.
			if (String.IsNullOrEmpty(dataToTransfer.S2RecordId)) { return; }

			// If we have no encoded card number, then delete the visitor.
			if (String.IsNullOrEmpty(dataToTransfer.EncodedCardNumber))
			{
				// An empty encoded card number means the visitor should have no card, so the whole
				// person is removed instead of being left without a credential.
				DeleteVisitor(dataToTransfer);
				return;
			}

			// 2. Modify the visitor.
			SendXml(BuildXmlRequest(S2Commands.ModifyVisitor, dataToTransfer), ref responseXml);

			if (WasActionSuccessful(responseXml))
			{
				// A new credential is added only after the person update succeeds, because the old
				// credential was already removed in step 1.
				SendXml(BuildXmlRequest(S2Commands.AddCredential, dataToTransfer), ref responseXml);

				if (WasActionSuccessful(responseXml))
				{
					// SUCCESSFULLY MODIFIED VISITOR & CREDENTIALS.
					DriverManager.Instance.CommandResult.DbColumnUpdates.Clear();
					DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.EncodedCardNumber, dataToTransfer.EncodedCardNumber);
					DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.S2RecordId, dataToTransfer.S2RecordId);
					DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.Success;
					return;
				}
				else
				{
					// COULD NOT MODIFY VISITOR CREDENTIALS.
					DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.UnknownError;
					DriverManager.Instance.CommandResult.ErrorMessage = GetErrorMessageFromResponse(responseXml);

					// Because of bad credential data - delete visitor.
					SendXml(BuildXmlRequest(S2Commands.DeleteVisitor, dataToTransfer), ref responseXml);
				}
			}
			else
			{
				// COULD NOT MODIFY VISITOR.
				DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.UnknownError;
				DriverManager.Instance.CommandResult.ErrorMessage = GetErrorMessageFromResponse(responseXml);
			}

			// Clear ENCODEDCARDNUM & S2_RECORDID columns from the Visitor table.
			DriverManager.Instance.CommandResult.DbColumnUpdates.Clear();
			DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.S2RecordId, "");
			DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.EncodedCardNumber, "");
		}

		/// <summary>
		/// Deletes the visitor from the S2 Server.
		/// </summary>
		/// <param name="s2FieldMappings">The S2 personnel Id.</param>
		private void DeleteVisitor(S2FieldMappings s2FieldMappings)
		{
            GetLogger.RecordMessage("DeleteVisitor: Start ", LogBase.MessageType.Debug);

			// SET the XML connection.
			var xResponse = new XmlDocument();

			// Copy data
			var dataToDelete = new S2FieldMappings();
			// The delete requests are built from a copy, so the caller's mapping object is not
			// passed to the request builders.
			dataToDelete.Assign(s2FieldMappings);

			SendXml(BuildXmlRequest(S2Commands.DeleteCredential, dataToDelete), ref xResponse);
			SendXml(BuildXmlRequest(S2Commands.DeleteVisitor, dataToDelete), ref xResponse);

			// The outcome of both delete requests is ignored. The result is always Success and the
			// card-number column is blanked, and the record id column keeps whatever
			// ExecuteCommand put there.
			DriverManager.Instance.CommandResult.ResultCode = CommandResultCodes.Success;
			// This Add runs after ExecuteCommand has already added the same key. If
			// DbColumnUpdates rejects duplicate keys, this throws and the caller's catch logs it.
			DriverManager.Instance.CommandResult.DbColumnUpdates.Add(DriverManager.Instance.Settings.FieldMappings.EncodedCardNumber, "");

			GetLogger.RecordMessage("DeleteVisitor: End ", LogBase.MessageType.Debug);
		}

		/// <summary>
		/// Check if the visitor exist by getting the visitor by S2 Personnel Id.
		/// </summary>
		/// <param name="visitorData">The visitor data.</param>
		/// <returns>True if the visitor exists - otherwise false.</returns>
		private bool DoesVisitorExist(S2FieldMappings visitorData)
		{
			var xResponse = new XmlDocument();

			// Check if input data is empty.
			if (visitorData == null || String.IsNullOrEmpty(visitorData.S2RecordId)) { return false; }


			SendXml(BuildXmlRequest(S2Commands.GetVisitor, visitorData), ref xResponse);
			// Any non-success answer counts as "does not exist", including a failed connection. In
			// that case the caller goes on to add a new person.
			return WasActionSuccessful(xResponse);
		}

		/// <summary>
		/// Sends the XML data to the S2 connection.
		/// </summary>
		/// <param name="xmlData">The XML data.</param>
		/// <param name="responseXml">The response XML.</param>
		private void SendXml(string xmlData, ref XmlDocument responseXml)
		{
			HttpWebRequest request = null;
			HttpWebResponse response = null;

			// Check if the request data is empty.
			if (String.IsNullOrEmpty(xmlData)) { return; }

			try
			{
				// 1) UTF8Encoding Encoding: To guarantee that every character can be encoded.
				var encoding = new UTF8Encoding();

				// 2) Convert the command to bytes.
				byte[] data = encoding.GetBytes(Constants.UrlParameterApiCommand + xmlData);

				// Create and update the web request
				request = (HttpWebRequest)WebRequest.Create(DriverManager.Instance.Settings.ConnectionSettings.GenerateWebAddress());
				request.Method = "POST";
				request.ContentType = "application/x-www-form-urlencoded";

				// ContentLength is the byte count after UTF-8 encoding, not the character count.
				// For example, "APIcommand=" is 11 bytes, and a request containing one "é" adds
				// two bytes for that one character.
				request.ContentLength = data.Length;

				// Use the configured certificate validation for the S2 API server, if any; otherwise the platform default applies.
				if (ServerCertificateValidationCallback != null)
				{
					// The callback is set per request, so it affects only calls made through this
					// driver and leaves the process-wide validation setting untouched.
					request.ServerCertificateValidationCallback = ServerCertificateValidationCallback;
				}

				// Send the command the S2; the stream is closed, also on error, to complete the sending.
				using (Stream newStream = request.GetRequestStream())
				{
					newStream.Write(data, 0, data.Length);
				}

				// Get the response from the API.
				response = (HttpWebResponse)request.GetResponse();

				// Open the data stream.
				Stream receiveStream = response.GetResponseStream();

				// Pipes the stream to a higher level stream reader with the required encoding format.
				// This allows for the reading of all characters in the stream and with the complex settings.
				using (XmlReader xReader = XmlReader.Create(receiveStream))
				{
					// The response is loaded into the caller's document. If any step throws, the
					// exception is logged and not rethrown, so the caller gets back its document
					// unchanged, normally still empty. Callers therefore detect failure only
					// through WasActionSuccessful finding no CODE node.
					responseXml.Load(xReader);
					xReader.Close();
				}
			}
			catch (Exception ex)
			{
                GetLogger.RecordMessage("SendXml ", LogBase.MessageType.Error);
                GetLogger.RecordMessage(ex, LogBase.MessageType.Error);
			}
			finally
			{
				// Close the response stream after the call; the request stream was closed once it was
				// written, and asking for it again after the response throws.
				if (response != null) { response.GetResponseStream().Close(); }
			}
		}

		/// <summary>
		/// Builds the XML request.
		/// </summary>
		/// <param name="command">The command.</param>
		/// <param name="dataToTransfer">The data to transfer.</param>
		/// <returns>System.String.</returns>
		private string BuildXmlRequest(S2Commands command, S2FieldMappings dataToTransfer)
		{
			if (command == S2Commands.Unknown) { return string.Empty; }
			string commandName = "";
			string xmlParams = "";

			// Builds the input data.
			switch (command)
			{
				case S2Commands.AddVisitor:
				{
					xmlParams = BuildAddVisitorXml(dataToTransfer);
					commandName = Constants.S2CommandAddPerson;
					break;
				}
				case S2Commands.ModifyVisitor:
				{
					xmlParams = BuildModifyVisitorXml(dataToTransfer);
					commandName = Constants.S2CommandModifyPerson;
					break;
				}
				case S2Commands.DeleteVisitor:
				{
					xmlParams = BuildDeleteVisitorXml(dataToTransfer);
					commandName = Constants.S2CommandDeletePerson;
					break;
				}
				case S2Commands.GetVisitor:
				{
					xmlParams = BuildGetVisitorXml(dataToTransfer);
					commandName = Constants.S2CommandGetPerson;
					break;
				}
				case S2Commands.AddCredential:
				{
					xmlParams = BuildAddCredentialXml(dataToTransfer);
					commandName = Constants.S2CommandAddCredential;
					break;
				}
				case S2Commands.DeleteCredential:
				{
					xmlParams = BuildDeleteCredentialXml(dataToTransfer);
					commandName = Constants.S2CommandDeleteCredential;
					break;
				}
				case S2Commands.Login:
				{
					xmlParams = BuildLoginXml();
					commandName = Constants.S2CommandLogin;
					break;
				}
				case S2Commands.Logout:
				{
					// Logout without a session id has nothing to end. Returning empty makes
					// SendXml skip the call, and Logout then reports UnknownError because the
					// empty response has no success code.
					if (GetSessionId == 0) { return string.Empty; }
					commandName = Constants.S2CommandLogout;
					break;
				}
				case S2Commands.GetAccessLevels:
				{
					xmlParams = BuildGetAccessLevelsXml();
					commandName = Constants.S2CommandGetAccessLevels;
					break;
				}
				case S2Commands.GetCardFormats:
				{
					commandName = Constants.S2CommandGetCardFormats;
					break;
				}
				default:
					return string.Empty;
			}

			// Only Logout and GetCardFormats take no PARAMS element. Any other command whose
			// parameter builder returned empty, usually because the data was null, is dropped
			// rather than sent with no parameters.
			if (String.IsNullOrEmpty(xmlParams) && command != S2Commands.Logout && command != S2Commands.GetCardFormats)
			{
				return string.Empty;
			}

			// IMPORTANT: StringWriter Object Data Types ARE READ-ONLY.
			using (var stringWriter = new StringWriter())
			{
				var xwSettings = new XmlWriterSettings {Indent = true, OmitXmlDeclaration = true};

				// Create the xml builder object that writes to the streamWriter's data.
				using (XmlWriter xWriter = XmlWriter.Create(stringWriter, xwSettings))
				{
					// XmlWriter.Create does not return null. This check only protects the build if
					// that ever changes.
					if (xWriter == null) { return String.Empty; }

					// API COMMAND TAG
					xWriter.WriteStartElement(Constants.XmlNodeNetboxApi);

					// The session id attribute is added only after login has set one. That is why
					// the Login request itself goes out without it.
					if (GetSessionId != 0)
					{
						// Add the sessions ID.
						xWriter.WriteAttributeString(Constants.XmlAttributeSessionId, GetSessionId.ToString());
					}

					// S2 COMMAND
					xWriter.WriteStartElement(Constants.XmlNodeCommand);
					xWriter.WriteAttributeString(Constants.XmlAttributeName, commandName);
					xWriter.WriteAttributeString(Constants.XmlAttributeNum, "1");

					// WriteRaw inserts the PARAMS fragment without escaping. This works because
					// each builder produced that fragment with its own XmlWriter, which already
					// escaped the field values.
					if (!String.IsNullOrEmpty(xmlParams)) { xWriter.WriteRaw(xmlParams); }

					// End S2 command.
					xWriter.WriteEndElement();

					// End API command.
					xWriter.WriteEndElement();

					// Close the XML document
					xWriter.Close();

					return stringWriter.ToString();
				} // end using
			} // end using
		}

		/// <summary>
		/// Builds the login XML.
		/// </summary>
		/// <returns>System.String.</returns>
		private string BuildLoginXml()
		{
			string loginData;

			// IMPORTANT: StringWriter Object Data Types ARE READ-ONLY.
			using (var stringWriter = new StringWriter())
			{
				var xwSettings = new XmlWriterSettings {Indent = true, OmitXmlDeclaration = true};

				// Create the xml builder object that writes to the streamWriter's data.
				using (XmlWriter xWriter = XmlWriter.Create(stringWriter, xwSettings))
				{
					if (xWriter == null) { return String.Empty; }

					// Server setup data
					xWriter.WriteStartElement(Constants.XmlNodeParams);
					xWriter.WriteElementString(Constants.XmlNodeUsername, DriverManager.Instance.Settings.ConnectionSettings.Username);
					xWriter.WriteElementString(Constants.XmlNodePassword, DriverManager.Instance.Settings.ConnectionSettings.Password);
					xWriter.WriteEndElement();

					xWriter.Close();

					loginData = stringWriter.ToString();
				} // end using
			} // end using

			// Return the clean string data.
			return loginData;
		}

		/// <summary>
		/// Builds the add visitor XML.
		/// </summary>
		/// <param name="dataToTransfer">The data to transfer.</param>
		/// <returns>System.String.</returns>
		private string BuildAddVisitorXml(S2FieldMappings dataToTransfer)
		{
			if (dataToTransfer == null) { return string.Empty; }
			string visitorData;

			// IMPORTANT: StringWriter Object Data Types ARE READ-ONLY.
			using (var stringWriter = new StringWriter())
			{
				var xwSettings = new XmlWriterSettings {Indent = true, OmitXmlDeclaration = true};

				// Create the xml builder object that writes to the streamWriter's data.
				using (XmlWriter xWriter = XmlWriter.Create(stringWriter, xwSettings))
				{
					if (xWriter == null) { return String.Empty; }

					xWriter.WriteStartElement(Constants.XmlNodeParams);
					xWriter.WriteElementString(Constants.XmlNodeLastName, dataToTransfer.LastName);
					xWriter.WriteElementString(Constants.XmlNodeFirstName, dataToTransfer.FirstName);
					xWriter.WriteElementString(Constants.XmlNodeMiddleName, dataToTransfer.MiddleName);
					xWriter.WriteElementString(Constants.XmlNodeExpirationDate, dataToTransfer.ExpirationDate);
					xWriter.WriteElementString(Constants.XmlNodeActivationDate, dataToTransfer.ActivationDate);
					// The access-level block is inserted as already-escaped XML, so it must come
					// from BuildAccessLevelsXml and not from raw user text.
					xWriter.WriteRaw(BuildAccessLevelsXml(dataToTransfer));

					xWriter.WriteEndElement();
					xWriter.Close();

					visitorData = stringWriter.ToString();
				} // end using
			} // end using

			// Return the clean string data.
			return visitorData;
		}

		/// <summary>
		/// Builds the modify visitor XML.
		/// </summary>
		/// <param name="dataToTransfer">The data to transfer.</param>
		/// <returns>System.String.</returns>
		private string BuildModifyVisitorXml(S2FieldMappings dataToTransfer)
		{
			if (dataToTransfer == null) { return string.Empty; }
			string visitorData;

			// IMPORTANT: StringWriter Object Data Types ARE READ-ONLY.
			using (var stringWriter = new StringWriter())
			{
				var xwSettings = new XmlWriterSettings {Indent = true, OmitXmlDeclaration = true};

				// Create the xml builder object that writes to the streamWriter's data.
				using (XmlWriter xWriter = XmlWriter.Create(stringWriter, xwSettings))
				{
					if (xWriter == null) { return String.Empty; }

					// Server setup data
					xWriter.WriteStartElement(Constants.XmlNodeParams);
					xWriter.WriteElementString(Constants.XmlNodeLastName, dataToTransfer.LastName);
					xWriter.WriteElementString(Constants.XmlNodeFirstName, dataToTransfer.FirstName);
					xWriter.WriteElementString(Constants.XmlNodeMiddleName, dataToTransfer.MiddleName);
					xWriter.WriteElementString(Constants.XmlNodeExpirationDate, dataToTransfer.ExpirationDate);
					xWriter.WriteElementString(Constants.XmlNodeActivationDate, dataToTransfer.ActivationDate);
					xWriter.WriteRaw(BuildAccessLevelsXml(dataToTransfer));
					// PERSONID identifies the person to change. The other fields replace the
					// server's current values, including with empty strings when fields are blank.
					xWriter.WriteElementString(Constants.XmlNodeS2RecordId, dataToTransfer.S2RecordId);

					xWriter.WriteEndElement();
					xWriter.Close();

					visitorData = stringWriter.ToString();
				} // end using
			} // end using

			// Return the clean string data.
			return visitorData;
		}

		/// <summary>
		/// Builds the delete visitor XML.
		/// </summary>
		/// <param name="dataToTransfer">The data to transfer.</param>
		/// <returns>System.String.</returns>
		private string BuildDeleteVisitorXml(S2FieldMappings dataToTransfer)
		{
			if (dataToTransfer == null) { return string.Empty; }
			string myData;

			// IMPORTANT: StringWriter Object Data Types ARE READ-ONLY.
			using (var stringWriter = new StringWriter())
			{
				var xwSettings = new XmlWriterSettings {Indent = true, OmitXmlDeclaration = true};

				// Create the xml builder object that writes to the streamWriter's data.
				using (XmlWriter xWriter = XmlWriter.Create(stringWriter, xwSettings))
				{
					if (xWriter == null) { return String.Empty; }

					xWriter.WriteStartElement(Constants.XmlNodeParams);
					xWriter.WriteElementString(Constants.XmlNodeS2RecordId, dataToTransfer.S2RecordId);
					xWriter.WriteEndElement();
					xWriter.Close();

					myData = stringWriter.ToString();
				} // end using
			} // end using

			// Return the clean string data.
			return myData;
		}

		/// <summary>
		/// Builds the get visitor XML.
		/// </summary>
		/// <param name="dataToTransfer">The data to transfer.</param>
		/// <returns>System.String.</returns>
		private string BuildGetVisitorXml(S2FieldMappings dataToTransfer)
		{
			if (dataToTransfer == null) { return string.Empty; }
			string myData;

			// IMPORTANT: StringWriter Object Data Types ARE READ-ONLY.
			using (var stringWriter = new StringWriter())
			{
				var xwSettings = new XmlWriterSettings {Indent = true, OmitXmlDeclaration = true};

				// Create the xml builder object that writes to the streamWriter's data.
				using (XmlWriter xWriter = XmlWriter.Create(stringWriter, xwSettings))
				{
					if (xWriter == null) { return String.Empty; }

					xWriter.WriteStartElement(Constants.XmlNodeParams);
					xWriter.WriteElementString(Constants.XmlNodeS2RecordId, dataToTransfer.S2RecordId);
					xWriter.WriteEndElement();
					xWriter.Close();

					myData = stringWriter.ToString();
				} // end using
			} // end using

			// Return the clean string data.
			return myData;
		}

		/// <summary>
		/// Builds the add credential XML.
		/// </summary>
		/// <param name="dataToTransfer">The data to transfer.</param>
		/// <returns>System.String.</returns>
		private string BuildAddCredentialXml(S2FieldMappings dataToTransfer)
		{
			if (dataToTransfer == null) { return string.Empty;}
			string myData;

			// IMPORTANT: StringWriter Object Data Types ARE READ-ONLY.
			using (var stringWriter = new StringWriter())
			{
				var xwSettings = new XmlWriterSettings {Indent = true, OmitXmlDeclaration = true};

				// Create the xml builder object that writes to the streamWriter's data.
				using (XmlWriter xWriter = XmlWriter.Create(stringWriter, xwSettings))
				{
					if (xWriter == null) { return String.Empty; }
					xWriter.WriteStartElement(Constants.XmlNodeParams);

					xWriter.WriteElementString(Constants.XmlNodeS2RecordId, dataToTransfer.S2RecordId);
					// ENCODEDNUM and HOTSTAMP are sent only when they have a value, but PERSONID
					// and CARDFORMAT are always written, even when empty.
					if (!String.IsNullOrEmpty(dataToTransfer.EncodedCardNumber))
					{
						xWriter.WriteElementString(Constants.XmlNodeEncodedCardNumber, dataToTransfer.EncodedCardNumber);
					}
					if (!String.IsNullOrEmpty(dataToTransfer.CardId))
					{
						xWriter.WriteElementString(Constants.XmlNodeCardId, dataToTransfer.CardId);
					}
					xWriter.WriteElementString(Constants.XmlNodeCardFormat, dataToTransfer.S2CardFormat);

					xWriter.WriteEndElement();
					xWriter.Close();

					myData = stringWriter.ToString();
				} // end using
			} // end using

			// Return the clean string data.
			return myData;
		}

		/// <summary>
		/// Builds the delete credential XML.
		/// </summary>
		/// <param name="dataToTransfer">The data to transfer.</param>
		/// <returns>System.String.</returns>
		private string BuildDeleteCredentialXml(S2FieldMappings dataToTransfer)
		{
			if (dataToTransfer == null) { return string.Empty; }

			// IMPORTANT: StringWriter Object Data Types ARE READ-ONLY.
			using (var stringWriter = new StringWriter())
			{
				var xwSettings = new XmlWriterSettings {Indent = true, OmitXmlDeclaration = true};

				// Create the xml builder object that writes to the streamWriter's data.
				using (XmlWriter xWriter = XmlWriter.Create(stringWriter, xwSettings))
				{
					if (xWriter == null) { return String.Empty; }

					xWriter.WriteStartElement(Constants.XmlNodeParams);

					xWriter.WriteElementString(Constants.XmlNodeS2RecordId, dataToTransfer.S2RecordId);
					// Uses the same identifying fields as AddCredential, so the server can find
					// the credential by the same values that created it.
					if (!String.IsNullOrEmpty(dataToTransfer.EncodedCardNumber))
					{
						xWriter.WriteElementString(Constants.XmlNodeEncodedCardNumber, dataToTransfer.EncodedCardNumber);
					}
					if (!String.IsNullOrEmpty(dataToTransfer.CardId))
					{
						xWriter.WriteElementString(Constants.XmlNodeCardId, dataToTransfer.CardId);
					}
					xWriter.WriteElementString(Constants.XmlNodeCardFormat, dataToTransfer.S2CardFormat);

					xWriter.WriteEndElement();
					xWriter.Close();

					return stringWriter.ToString();
				} // end using
			} // end using
		}

		/// <summary>
		/// Builds the get access levels XML.
		/// </summary>
		/// <returns>System.String.</returns>
		private string BuildGetAccessLevelsXml()
		{
			string myData;

			// IMPORTANT: StringWriter Object Data Types ARE READ-ONLY.
			using (var stringWriter = new StringWriter())
			{
				var xwSettings = new XmlWriterSettings {Indent = true, OmitXmlDeclaration = true};

				// Create the xml builder object that writes to the streamWriter's data.
				using (XmlWriter xWriter = XmlWriter.Create(stringWriter, xwSettings))
				{
					if (xWriter == null) { return String.Empty; }
					xWriter.WriteStartElement(Constants.XmlNodeParams);
					// Access levels are requested without their keys, so the list holds names
					// only.
					xWriter.WriteElementString(Constants.XmlNodeWantKey, "False");
					xWriter.WriteEndElement();
					xWriter.Close();

					myData = stringWriter.ToString();
				} // end using
			} // end using

			// Return the clean string data.
			return myData;
		}

		/// <summary>
		/// Builds the XML data for the set of access-levels.
		/// </summary>
		/// <param name="dataToTransfer">A structure of visitor data.</param>
		/// <returns>A string that contains the xml data or empty.</returns>
		private string BuildAccessLevelsXml(S2FieldMappings dataToTransfer)
		{
			string myData;

			// IMPORTANT: StringWriter Object Data Types ARE READ-ONLY.
			using (var stringWriter = new StringWriter())
			{
				var xwSettings = new XmlWriterSettings {Indent = true, OmitXmlDeclaration = true};

				// Create the xml builder object that writes to the streamWriter's data.
				using (XmlWriter xWriter = XmlWriter.Create(stringWriter, xwSettings))
				{
					if (xWriter == null) { return String.Empty; }
					xWriter.WriteStartElement(Constants.XmlNodeAccessLevels);
					// Exactly one access level is sent per visitor.
					xWriter.WriteElementString(Constants.XmlNodeAccessLevel, dataToTransfer.S2AccessLevel);
					xWriter.WriteEndElement();
					xWriter.Close();

					myData = stringWriter.ToString();
				} // end using
			} // end using

			// Return the clean string data.
			return myData;
		}

		/// <summary>
		/// Get the inner response node.
		/// </summary>
		/// <param name="responseXml">The response data.</param>
		/// <param name="nodeName">Name of the node.</param>
		/// <returns>The result node data.</returns>
		private XmlNode GetInnerResponseNode(XmlDocument responseXml, string nodeName)
		{
			if (responseXml == null || String.IsNullOrEmpty(nodeName)) { return null; }

			// Get the response node
			XmlNode serverNode = responseXml.SelectSingleNode(Constants.XmlNodeNetbox);
			if (serverNode == null) { return null; }

			// Get the response node
			XmlNode responseNode = serverNode.SelectSingleNode(Constants.XmlNodeResponse);
			if (responseNode == null) { return null; }

			// Get the node
			return responseNode.SelectSingleNode(nodeName);
		}

		/// <summary>
		/// Gets the result node's inner data.
		/// </summary>
		/// <param name="responseXml">The xml response.</param>
		/// <param name="nodeName">Name of the node.</param>
		/// <returns>The node's data.</returns>
		private XmlNode GetDetailsNode(XmlDocument responseXml, string nodeName)
		{
			// Get the node
			XmlNode detailsNode = GetInnerResponseNode(responseXml, Constants.XmlNodeDetails);
			if (detailsNode == null) { return null; }

			// DETAILS content is always read under NETBOX/RESPONSE/DETAILS. A null result means
			// that path or the named child is missing.
			return detailsNode.SelectSingleNode(nodeName);
		}

		/// <summary>
		/// Determines whether the specified action was successful.
		/// </summary>
		/// <param name="responseXml">The response from the server.</param>
		/// <returns><c>true</c> if was successful; otherwise, <c>false</c>.</returns>
		private bool WasActionSuccessful(XmlDocument responseXml)
		{
			// Check if the request data is empty
			if (responseXml == null) { return false; }

			try
			{
				// Get the command code data.
				string commandResult = GetInnerResponseNode(responseXml, Constants.XmlNodeCode).InnerText;

				// Check if the command succeeded.
				if (String.Equals(Constants.XmlResponseSuccess, commandResult, StringComparison.OrdinalIgnoreCase)) { return true; }

				// Get the error message.
				string errMsg = responseXml.SelectSingleNode(Constants.XmlNodeErrorMessage).InnerText;
				// Any server error text is stored on the shared command result here. A later step
				// can overwrite it, as AddVisitor and ModifyVisitor do with
				// GetErrorMessageFromResponse.
				if (!String.IsNullOrEmpty(errMsg)) { DriverManager.Instance.CommandResult.ErrorMessage = errMsg; }

				return false;
			}
			catch (Exception ex)
			{
				GetLogger.RecordMessage("WasActionSuccessful ", LogBase.MessageType.Error);
				GetLogger.RecordMessage(ex, LogBase.MessageType.Error);

				return false;
			}
		}

		/// <summary>
		/// Gets the error message from response.
		/// </summary>
		/// <param name="responseXml">The response XML.</param>
		/// <returns>The error message.</returns>
		private string GetErrorMessageFromResponse(XmlDocument responseXml)
		{
			if (responseXml == null) { return string.Empty; }

			// Get the node
			XmlNode errMsgNode = GetDetailsNode(responseXml, Constants.XmlNodeErrorMessage);

			// A missing error node gives an empty message, not null.
			return errMsgNode == null ? string.Empty : errMsgNode.InnerText;
		}

        /// <summary>
        /// Accepts certificates that pass the platform's chain and host name verification.
        /// </summary>
        /// <returns>True if no SSL policy errors were reported; otherwise false.</returns>
        public static bool AcceptValidCertificatePolicy(object sender, X509Certificate certificate, X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Returns true only when the platform reported no policy errors, so a certificate with
            // a chain problem, a name mismatch or no certificate at all is refused.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
	}
}
