/*
 * Combines connection settings and field mappings into one object that is copied, written and read
 * as a single settings element, delegating each step to the two children. The constructor creates
 * both children so that Assign and ReadXmlNode can fill them in place without null checks. The
 * output nests each child's own XML inside the settings element.
 */
using System;
using System.IO;
using System.Xml;

namespace Dalladex.S2Connector
{
    // Represents the S2 Interface Unit(IU) Settings
    class S2Settings: Dalladex.AccessConnector.Base.BaseClass<S2Settings>
    {
        public const string SaveTag = "settings";

        public S2ConnectionSettings ConnectionSettings { get; set; }
        public S2FieldMappings FieldMappings { get; set; }
        
        public S2Settings()
        {
            ConnectionSettings = new S2ConnectionSettings();
            FieldMappings = new S2FieldMappings();
        }

        public override string GetXmlNodeName()
        {
            return S2Settings.SaveTag;
        }

        /// <summary>
        /// Copies into the existing child instances instead of taking the source's references, so
        /// later changes to the source do not alter this object.
        /// </summary>
        public override void Assign(S2Settings s2Settings)
        {
            //Connection settings
            this.ConnectionSettings.Assign(s2Settings.ConnectionSettings);
            //Field mappings
            this.FieldMappings.Assign(s2Settings.FieldMappings);
        }

        /// <summary>
        /// Child XML strings are inserted with WriteRaw, unescaped and verbatim; this works because
        /// each child omits its XML declaration.
        /// </summary>
        public override string WriteXmlNode()
        {
            using (var stringwriter = new StringWriter())
            {
                var xmlWriterSettings = new XmlWriterSettings
                {
                    Indent = true,
                    OmitXmlDeclaration = true
                };
                using (var xmlSettingsWriter = XmlWriter.Create(stringwriter, xmlWriterSettings))
                {
                    // Check for null Xml Serializer.
                    if (xmlSettingsWriter == null) return String.Empty;

                    // Write the main tag.
                    xmlSettingsWriter.WriteStartElement(SaveTag);

                    // Write the connection settings
                    xmlSettingsWriter.WriteRaw(ConnectionSettings.WriteXmlNode());

                    // Write the field mappings
                    xmlSettingsWriter.WriteRaw(FieldMappings.WriteXmlNode());

                    // Write the end tag.
                    xmlSettingsWriter.WriteEndElement();
                    xmlSettingsWriter.Close();
                    return stringwriter.ToString();
                }
            }
        }

        public override void ReadXmlNode(XmlNode node)
        {
            if (node == null)
                return;

            // Get the connection settings
            var connectionSettingsNode = node.SelectSingleNode(ConnectionSettings.GetXmlNodeName());
            // The lookup name comes from the child's own GetXmlNodeName, so it matches what the
            // child writes; an absent element yields null and the child keeps its current values.
            ConnectionSettings.ReadXmlNode(connectionSettingsNode);

            var fieldMappingsNode = node.SelectSingleNode(FieldMappings.GetXmlNodeName());
            // If fieldMappings exists but lacks one of its ten child elements, this call throws,
            // and the connection settings read just before stay loaded.
            FieldMappings.ReadXmlNode(fieldMappingsNode);
        }
    }
}
