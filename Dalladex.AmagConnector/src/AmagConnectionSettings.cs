/*
 * Holds the server name and credentials used to connect, and turns them into and out of a
 * "connectionsettings" XML fragment. WriteXmlNode writes one child element per property, and
 * ReadXmlNode reads the same element names back, so the two tag lists must change together.
 * AmagSettings nests this fragment inside its own.
 */
using Dalladex.AccessConnector.Base;
using System;
using System.IO;
using System.Xml;

namespace Dalladex.AmagConnector
{
    class AmagConnectionSettings : BaseClass<AmagConnectionSettings>
    {
        private const String SaveTag = "connectionsettings";

        public string ServerName
        {
            get;
            set;
        }

        public Boolean UseCurrentUserCredentials
        {
            get;
            set;
        }

        public string UserName
        {
            get;
            set;
        }

        public string Password
        {
            get;
            set;
        }

        /// <summary>
        /// New settings default to the current user's credentials, so UserName and Password start
        /// null until they are assigned or read.
        /// </summary>
        public AmagConnectionSettings()
        {
            UseCurrentUserCredentials = true;
        }

        public override string GetXmlNodeName()
        {
            return SaveTag;
        }

        /// <summary>
        /// Copies each of the four properties from the given settings, so the argument must be
        /// non-null.
        /// </summary>
        public override void Assign(AmagConnectionSettings amagConnectionSettings)
        {
            ServerName = amagConnectionSettings.ServerName;
            UseCurrentUserCredentials = amagConnectionSettings.UseCurrentUserCredentials;
            UserName = amagConnectionSettings.UserName;
            Password = amagConnectionSettings.Password;
        }

        public override string WriteXmlNode()
        {
            string xml;
            using (var stringWriter = new StringWriter())
            {
                var settings = new XmlWriterSettings
                {
                    Indent = true,
                    OmitXmlDeclaration = true
                };

                using (var writer = XmlWriter.Create(stringWriter, settings))
                {
                    if (writer == null)
                    {
                        return string.Empty;
                    }

                    writer.WriteStartElement(SaveTag);

                    // A null property is written as an empty element, so after a round trip it
                    // reads back as an empty string rather than null.
                    writer.WriteElementString("servername", ServerName);
                    // bool.ToString writes "True" or "False", which Convert.ToBoolean in
                    // ReadXmlNode parses back to the same value.
                    writer.WriteElementString("usecurrentuserscredentials", UseCurrentUserCredentials.ToString());
                    writer.WriteElementString("username", UserName);
                    writer.WriteElementString("password", Password);

                    writer.WriteEndElement();

                    writer.Close();

                    xml = stringWriter.ToString();
                }
            }
            return xml;
        }

        public override void ReadXmlNode(XmlNode node)
        {
            if (node == null)
            {
                return;
            }

            // Each of the four child elements must exist: a missing one makes SelectSingleNode
            // return null, and reading InnerText then throws.
            ServerName = node.SelectSingleNode("servername").InnerText;
            UseCurrentUserCredentials = Convert.ToBoolean(node.SelectSingleNode("usecurrentuserscredentials").InnerText);
            UserName = node.SelectSingleNode("username").InnerText;
            Password = node.SelectSingleNode("password").InnerText;
        }
    }
}
