/*
 * Holds the server name and credentials for a Lenel connection and round-trips them through a
 * "connectionsettings" XML element. WriteXmlNode serialises the four values, encrypting a
 * non-empty password with machine-scoped DPAPI and Base64-encoding the result. ReadXmlNode reads
 * the values back and passes the stored password through ReadPassword. Assign copies all four
 * values from another instance.
 */
namespace Dalladex.LenelConnector
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Xml;
    using AccessConnector.Base;

    internal class LenelConnectionSettings : BaseClass<LenelConnectionSettings>
    {
        private const string SaveTag = "connectionsettings";

        public string ServerName { get; set; }
        public bool UseCurrentUsersCredentials { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        
        /// <summary>
        /// A new instance defaults to the current user's credentials, so it needs no username or
        /// password until settings say otherwise.
        /// </summary>
        public LenelConnectionSettings() => UseCurrentUsersCredentials = true;
        public override string GetXmlNodeName() => SaveTag;

        public override void Assign(LenelConnectionSettings lenelConnectionSettings)
        {
            ServerName = lenelConnectionSettings.ServerName;
            UseCurrentUsersCredentials = lenelConnectionSettings.UseCurrentUsersCredentials;
            Username = lenelConnectionSettings.Username;
            Password = lenelConnectionSettings.Password;
        }

        public override string WriteXmlNode()
        {
            using (StringWriter stringWriter = new StringWriter())
            {
                // No XML declaration is written, so the fragment can be embedded inside a larger
                // document.
                XmlWriterSettings settings = new XmlWriterSettings {Indent = true, OmitXmlDeclaration = true};
                using (XmlWriter writer = XmlWriter.Create(stringWriter, settings))
                {
                    if (writer == null)
                    {
                        return string.Empty;
                    }

                    writer.WriteStartElement(SaveTag);
                    writer.WriteElementString("servername", ServerName);
                    // bool.ToString yields "True" or "False", which Convert.ToBoolean in
                    // ReadXmlNode parses back.
                    writer.WriteElementString("usecurrentuserscredentials", UseCurrentUsersCredentials.ToString());
                    writer.WriteElementString("username", Username);
                    // The password is stored encrypted for this machine, never in clear text.
                    writer.WriteElementString("password", string.IsNullOrEmpty(Password) ? Password
                        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Password), null, DataProtectionScope.LocalMachine)));
                    // Closing flushes the writer so the StringWriter holds the complete element
                    // before it is read.
                    writer.WriteEndElement();
                    writer.Close();

                    return stringWriter.ToString();
                }
            }
        }

        public override void ReadXmlNode(XmlNode xmlNode)
        {
            if (xmlNode == null)
            {
                return;
            }

            // Read the Lenel settings
            ServerName = xmlNode.SelectSingleNode("servername").InnerText;
            // Every child element must be present: SelectSingleNode returns null for a missing
            // one, and reading InnerText then throws.
            UseCurrentUsersCredentials = Convert.ToBoolean(xmlNode.SelectSingleNode("usecurrentuserscredentials").InnerText);
            Username = xmlNode.SelectSingleNode("username").InnerText;
            Password = ReadPassword(xmlNode.SelectSingleNode("password").InnerText);
        }

        /// <summary>
        /// Decrypts a password WriteXmlNode stored; one saved in clear text before is read as it is.
        /// </summary>
        private static string ReadPassword(string storedPassword)
        {
            try
            {
                // For example, a stored value "abc!" is not Base64, so FromBase64String throws
                // FormatException and the text is returned unchanged.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(storedPassword), null, DataProtectionScope.LocalMachine));
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                return storedPassword;
            }
        }
    }
}
