/*
 * Groups the connection settings and the field mappings under one "settings" element, and each
 * half's XML is handled by its own class. Writing inserts the two child fragments raw between the
 * start and end tags. Reading finds each child by the name that child reports through
 * GetXmlNodeName.
 */
using System.Xml.Schema;
using Dalladex.AccessConnector.Base;
using System.IO;
using System.Xml;

namespace Dalladex.AmagConnector
{
    class AmagSettings: BaseClass<AmagSettings>
    {

        public const string SaveTag = "settings";

        public AmagConnectionSettings ConnectionSettings
        {
            get;
            set;
        }

        public AmagFieldMappings FieldMappings
        {
            get;
            set;
        }

        /// <summary>
        /// Both parts are created here, so Assign and the XML methods can rely on them being
        /// non-null.
        /// </summary>
        public AmagSettings()
        {
            ConnectionSettings = new AmagConnectionSettings();
            FieldMappings = new AmagFieldMappings();
        }

        public override string GetXmlNodeName()
        {
            return SaveTag;
        }

        public override void Assign(AmagSettings amagSettings)
        {
            // Copies into the existing child objects instead of sharing the source's, so later
            // changes to the source don't show up here.
            ConnectionSettings.Assign(amagSettings.ConnectionSettings);
            FieldMappings.Assign(amagSettings.FieldMappings);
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

                    // WriteRaw inserts the text unescaped. The result stays well-formed because
                    // each child writes one complete element with no XML declaration.
                    writer.WriteRaw(ConnectionSettings.WriteXmlNode());
                    writer.WriteRaw(FieldMappings.WriteXmlNode());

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

            XmlNode subNode = node.SelectSingleNode(ConnectionSettings.GetXmlNodeName());
            // If a child element is absent, subNode is null and the child's ReadXmlNode returns
            // without changing that part.
            ConnectionSettings.ReadXmlNode(subNode);

            subNode = node.SelectSingleNode(FieldMappings.GetXmlNodeName());
            FieldMappings.ReadXmlNode(subNode);
        }
    }
}
