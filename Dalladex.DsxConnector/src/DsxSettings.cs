/*
 * Holds the connector settings, namely the field mappings and the import folder path, and converts
 * them to and from a settings XML element. WriteXmlNode nests the mappings' own XML inside the
 * settings element, ahead of an importfilefolder element. ReadXmlNode looks up the same child
 * names, so the mappings element name must match what DsxFieldMappings writes.
 */
using System;
using System.IO;
using System.Xml;
using Dalladex.AccessConnector.Base;

namespace Dalladex.DsxConnector
{

    class DsxSettings : BaseClass<DsxSettings>
    {
        public const string SaveTag = "settings";
        public DsxFieldMappings FieldMappings { get; set; }
        public String ImportFileFolder { get; set; }

        public DsxSettings()
        {
            // The mappings object is created up front so that Assign and ReadXmlNode can fill it
            // in place.
            this.FieldMappings = new DsxFieldMappings();
        }

        public override string GetXmlNodeName()
        {
            return SaveTag;
        }

        public override void Assign(DsxSettings dsxSettings)
        {
            // The existing FieldMappings object is kept and filled through its own Assign rather
            // than replaced.
            this.FieldMappings.Assign(dsxSettings.FieldMappings);
            this.ImportFileFolder = dsxSettings.ImportFileFolder;            
        }
               
        public override string WriteXmlNode()
        {
            string xml;
            using (var stringWriter = new StringWriter())
            {
                var writerSettings = new XmlWriterSettings //Change the output look settings
                {
                    Indent = true,
                    OmitXmlDeclaration = true
                };
                using (var xmlWriter = XmlWriter.Create(stringWriter, writerSettings))
                {
                    if (xmlWriter == null)
                    {
                        return string.Empty;
                    }                    
                    xmlWriter.WriteStartElement(SaveTag);
                    // WriteRaw inserts the mappings' XML text without escaping, so that text must
                    // already be well-formed.
                    xmlWriter.WriteRaw(this.FieldMappings.WriteXmlNode());
                    xmlWriter.WriteElementString("importfilefolder", this.ImportFileFolder);
                    xmlWriter.WriteEndElement();
                    xmlWriter.Close();

                    xml = stringWriter.ToString();
                }
            }
            return xml;
        }

        public override void ReadXmlNode(XmlNode xmlNode)
        {
            if (xmlNode == null)
            {
                return;
            }
            var tempNode = xmlNode.SelectSingleNode(this.FieldMappings.GetXmlNodeName());
            this.FieldMappings.ReadXmlNode(tempNode);            
            // If the node has no importfilefolder child, SelectSingleNode returns null and this
            // line throws.
            this.ImportFileFolder = xmlNode.SelectSingleNode("importfilefolder").InnerText;
        }
    }
}
