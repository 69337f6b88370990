/*
 * Holds one record of values passed to the Lenel driver and saves it to XML and reads it back. The
 * same type also serves as the configured field mappings in LenelSettings. There, Driver uses
 * CardNumber and LenelRecordId as the database column names in CommandResult.DbColumnUpdates, and
 * LenelCardType and LenelAccessLevel as the names looked up on the server.
 */
namespace Dalladex.LenelConnector
{
    using System.IO;
    using System.Xml;

    using Dalladex.AccessConnector.Base;

    internal class LenelFieldMappings : BaseClass<LenelFieldMappings>
    {
        #region Static Variables and Fields

        public const string SaveTag = "fieldmappings";
        #endregion

        #region Public Properties
        public string LenelRecordId { get; set; }

        public string LenelAccessLevel { get; set; }

        public string LenelCardType { get; set; }

        public string CardNumber { get; set; }

        public string FirstName { get; set; }

        public string MiddleName { get; set; }

        public string LastName { get; set; }

        public string SocialSecurityNumber { get; set; }

        public string EnableDate { get; set; }

        public string ExpirationDate { get; set; }

        public string Pin { get; set; }
        #endregion

        public override string GetXmlNodeName()
        {
            return SaveTag;
        }

        /// <summary>
        /// Copies all eleven string properties from mappings, which must not be null.
        /// </summary>
        public override void Assign(LenelFieldMappings mappings)
        {
            LenelRecordId = mappings.LenelRecordId;
            LenelAccessLevel = mappings.LenelAccessLevel;
            LenelCardType = mappings.LenelCardType;
            CardNumber = mappings.CardNumber;
            FirstName = mappings.FirstName;
            MiddleName = mappings.MiddleName;
            LastName = mappings.LastName;
            SocialSecurityNumber = mappings.SocialSecurityNumber;
            EnableDate = mappings.EnableDate;
            ExpirationDate = mappings.ExpirationDate;
            Pin = mappings.Pin;
        }

        /// <summary>
        /// Writes one child element per property under a fieldmappings element, indented and
        /// without an XML declaration.
        /// </summary>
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
                    xw.WriteElementString("lenelrecordid", LenelRecordId);
                    xw.WriteElementString("lenelaccesslevel", LenelAccessLevel);
                    xw.WriteElementString("lenelcardtype", LenelCardType);
                    xw.WriteElementString("cardnumber", CardNumber);
                    xw.WriteElementString("firstname", FirstName);
                    xw.WriteElementString("middlename", MiddleName);
                    xw.WriteElementString("lastname", LastName);
                    xw.WriteElementString("socialsecuritynumber", SocialSecurityNumber);
                    xw.WriteElementString("enabledate", EnableDate);
                    xw.WriteElementString("expirationdate", ExpirationDate);
                    xw.WriteElementString("pin", Pin);
                    xw.WriteEndElement();
                    // Close flushes the writer into the StringWriter, so this must come before
                    // sw.ToString().
                    xw.Close();
                    rVal = sw.ToString();
                }
            }

            return rVal;
        }

        /// <summary>
        /// A null node leaves every property unchanged. Otherwise each of the eleven child elements
        /// must be present, because SelectSingleNode's result is used directly. An empty element
        /// reads back as "", not null.
        /// </summary>
        public override void ReadXmlNode(XmlNode xmlNode)
        {
            if (xmlNode == null)
                return;

            LenelRecordId = xmlNode.SelectSingleNode("lenelrecordid").InnerText;
            LenelAccessLevel = xmlNode.SelectSingleNode("lenelaccesslevel").InnerText;
            LenelCardType = xmlNode.SelectSingleNode("lenelcardtype").InnerText;
            CardNumber = xmlNode.SelectSingleNode("cardnumber").InnerText;
            FirstName = xmlNode.SelectSingleNode("firstname").InnerText;
            MiddleName = xmlNode.SelectSingleNode("middlename").InnerText;
            LastName = xmlNode.SelectSingleNode("lastname").InnerText;
            SocialSecurityNumber = xmlNode.SelectSingleNode("socialsecuritynumber").InnerText;
            EnableDate = xmlNode.SelectSingleNode("enabledate").InnerText;
            ExpirationDate = xmlNode.SelectSingleNode("expirationdate").InnerText;
            Pin = xmlNode.SelectSingleNode("pin").InnerText;
        }
    }
}
