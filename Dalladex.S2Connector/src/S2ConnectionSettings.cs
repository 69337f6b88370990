/*
 * Holds the host, port and credentials of an S2 endpoint, builds its HTTP API address, and
 * round-trips these four values through a connectionsettings XML element. WriteXmlNode emits child
 * elements that ReadXmlNode later looks up by the same names, so the two must change together.
 * S2Settings nests this element in its own XML and hands the matching node back for reading.
 */
using System;
using System.Xml;
using Dalladex.AccessConnector.Base;

namespace Dalladex.S2Connector
{
    class S2ConnectionSettings : BaseClass<S2ConnectionSettings>
    {
        private const string SaveTag = "connectionsettings";

        public string IpAddress { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public Int64 Port { get; set; }

        public override string GetXmlNodeName()
        {
            return SaveTag;
        }

        public string GenerateWebAddress()
        {
            return "http://" + IpAddress + ":" + Port + "/goforms/nbapi";
        }

        /// <summary>
        /// Copies values rather than sharing this instance; a null argument throws when it is
        /// dereferenced.
        /// </summary>
        public override void Assign(S2ConnectionSettings s2Connectionsettings)
        {
            this.IpAddress = s2Connectionsettings.IpAddress;
            this.Username = s2Connectionsettings.Username;
            this.Password = s2Connectionsettings.Password;
            this.Port = s2Connectionsettings.Port;            
        }

        public override string WriteXmlNode()
        {
            using (var mstream = new System.IO.StringWriter())
            {
                var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
                using (var xmlSettingsWriter = System.Xml.XmlWriter.Create(mstream, settings))
                {
                    // Check for null Xml Serializer.
                    if (xmlSettingsWriter == null) return String.Empty;

                    // Write the main tag.
                    xmlSettingsWriter.WriteStartElement(SaveTag);

                    // Write the connection settings.
                    xmlSettingsWriter.WriteElementString("ipaddress", IpAddress);
                    xmlSettingsWriter.WriteElementString("username", Username);
                    xmlSettingsWriter.WriteElementString("password", Password);
                    xmlSettingsWriter.WriteElementString("port", Port.ToString());
                    
                    // Write the end tag.
                    xmlSettingsWriter.WriteEndElement();
                    xmlSettingsWriter.Close();
                    return mstream.ToString();
                }
            }
        }

        public override void ReadXmlNode(XmlNode xmlNode)
        {
            // S2Settings passes the result of SelectSingleNode, which is null when the element is
            // absent, so a missing section leaves every value unchanged.
            if (xmlNode == null)
                return;
            try
            {
                IpAddress = xmlNode.SelectSingleNode("ipaddress").InnerText;
                Username = xmlNode.SelectSingleNode("username").InnerText;
                Password = xmlNode.SelectSingleNode("password").InnerText;
                // Int64.Parse throws on empty or non-numeric text, which lands in the catch below
                // like a missing element does.
                Port = Int64.Parse(xmlNode.SelectSingleNode("port").InnerText);
            }
            catch (Exception)
            {
                IpAddress = "0.0.0.0";
            }
        }
    }
}
