/*
 * Holds the driver settings: the server connection settings and the field mappings. It saves them
 * as one settings XML element and reads them back by handing each part to that part's own read and
 * write methods.
 */
namespace Dalladex.LenelConnector
{
    using System.IO;
    using System.Xml;

    using Dalladex.AccessConnector.Base;

    #region Class Definitions

    internal class LenelSettings : BaseClass<LenelSettings>
    {
        #region Static Variables and Fields
        public const string SaveTag = "settings";
        #endregion

        #region Public Properties
        /// <summary>
        /// The connection settings to the Lenel database.
        /// </summary>
        public LenelConnectionSettings ConnectionSettings { get; set; }

        /// <summary>
        /// The fieldmappings between the application database and the Lenel database.
        /// </summary>
        public LenelFieldMappings FieldMappings { get; set; }
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public LenelSettings()
        {
            // Both parts are created here so that Assign and ReadXmlNode can call into them
            // without null checks.
            ConnectionSettings = new LenelConnectionSettings();
            FieldMappings = new LenelFieldMappings();
        }

        public override string GetXmlNodeName()
        {
            return SaveTag;
        }

        /// <summary>
        /// Copies each part with its own Assign, so the existing part objects are kept and filled,
        /// not replaced.
        /// </summary>
        public override void Assign(LenelSettings lenelSettings)
        {
            ConnectionSettings.Assign(lenelSettings.ConnectionSettings);
            FieldMappings.Assign(lenelSettings.FieldMappings);
        }

        public override string WriteXmlNode()
        {
            string rVal;
            using (var sw = new StringWriter())
            {
                var xmlWriterSettings = new XmlWriterSettings
                {
                    Indent = true,
                    OmitXmlDeclaration = true
                };

                using (var xw = XmlWriter.Create(sw, xmlWriterSettings))
                {
                    if (xw == null)
                        return string.Empty;

                    xw.WriteStartElement(SaveTag);
                    // WriteRaw inserts each part's XML text as it is, with no escaping, so each
                    // part must return well-formed XML.
                    xw.WriteRaw(ConnectionSettings.WriteXmlNode());
                    xw.WriteRaw(FieldMappings.WriteXmlNode());
                    xw.WriteEndElement();
                    xw.Close();
                    rVal = sw.ToString();
                }
            }

            return rVal;
        }

        /// <summary>
        /// Finds each part by the element name that part reports. If a part is missing, null is
        /// passed, which LenelFieldMappings.ReadXmlNode ignores.
        /// </summary>
        public override void ReadXmlNode(XmlNode xmlNode)
        {
            if (xmlNode == null)
                return;

            var xmlSubNode = xmlNode.SelectSingleNode(ConnectionSettings.GetXmlNodeName());
            ConnectionSettings.ReadXmlNode(xmlSubNode);

            xmlSubNode = xmlNode.SelectSingleNode(FieldMappings.GetXmlNodeName());
            FieldMappings.ReadXmlNode(xmlSubNode);
        }
    }
    #endregion
}
