/*
 * Stores ten string settings, one for each record field such as record ID, access level, card
 * format, card numbers, names and activation and expiration dates. Assign copies all ten between
 * instances, WriteXmlNode serializes them as child elements of a fieldMappings element, and
 * ReadXmlNode reads them back by the same element names. S2Settings embeds the written XML in its
 * own output and returns the matching node to ReadXmlNode when loading.
 */
using System;
using System.IO;
using System.Xml;

namespace Dalladex.S2Connector
{
    /// <summary>
    /// Contains the list of access database fields to map to the s2 system
    /// </summary>
    class S2FieldMappings: Dalladex.AccessConnector.Base.BaseClass<S2FieldMappings>
    {
        /// <summary>
        /// S2Settings locates this section through GetXmlNodeName, so changing the tag stops
        /// previously saved XML from being found.
        /// </summary>
        public const string SaveTag = "fieldMappings";

        //Record ID
        public string S2RecordId { get; set; }

        //Access Level
        public string S2AccessLevel { get; set; }

        //Card Format
        public string S2CardFormat { get; set; }
        
        //Wiegand Code / Encoded card number
        public string EncodedCardNumber { get; set; }

        //Card ID
        public string CardId { get; set; }

        //First name
        public string FirstName { get; set; }

        //middle name
        public string MiddleName { get; set; }

        //Last name
        public string LastName { get; set; }

        //Activation Date
        public string ActivationDate { get; set; }

        //Expiration Date
        public string ExpirationDate { get; set; }

        public override string GetXmlNodeName()
        {
            return SaveTag;
        }

        /// <summary>
        /// Copies string references only; a null argument throws at the first access.
        /// </summary>
        public override void Assign(S2FieldMappings mappings)
        {
            S2RecordId = mappings.S2RecordId;
            S2AccessLevel = mappings.S2AccessLevel;
            S2CardFormat = mappings.S2CardFormat;
            EncodedCardNumber = mappings.EncodedCardNumber;
            CardId = mappings.CardId;
            FirstName = mappings.FirstName;
            MiddleName = mappings.MiddleName;
            LastName = mappings.LastName;
            ActivationDate = mappings.ActivationDate;
            ExpirationDate = mappings.ExpirationDate;
        }

        /// <summary>
        /// A null property is written as an empty element, so after a write and read it comes back
        /// as an empty string rather than null.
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

                    // Write the settings.
                    xmlSettingsWriter.WriteElementString("s2recordid", S2RecordId);
                    xmlSettingsWriter.WriteElementString("s2accesslevel", S2AccessLevel);
                    xmlSettingsWriter.WriteElementString("s2cardformat", S2CardFormat);
                    xmlSettingsWriter.WriteElementString("encodedcardnumber", EncodedCardNumber);
                    xmlSettingsWriter.WriteElementString("cardid", CardId);
                    xmlSettingsWriter.WriteElementString("firstname", FirstName);
                    xmlSettingsWriter.WriteElementString("middlename", MiddleName);
                    xmlSettingsWriter.WriteElementString("lastname", LastName);
                    xmlSettingsWriter.WriteElementString("activationdate", ActivationDate);
                    xmlSettingsWriter.WriteElementString("expirationdate", ExpirationDate);

                    // Write the end tag.
                    xmlSettingsWriter.WriteEndElement();
                    // Close flushes the buffered writer into the StringWriter; reading the string
                    // before this could return incomplete XML.
                    xmlSettingsWriter.Close();
                    return stringwriter.ToString();
                }
            }
        }

        public override void ReadXmlNode(XmlNode xmlNode)
        {
            if (xmlNode == null)
                return;

            // Unlike S2ConnectionSettings there is no try/catch: a missing child element makes
            // SelectSingleNode return null, and reading InnerText throws a NullReferenceException
            // to the caller. Fields assigned before that point keep their new values. The names
            // are looked up relative to xmlNode and must match the tags written by WriteXmlNode.
            S2RecordId = xmlNode.SelectSingleNode("s2recordid").InnerText;
            S2AccessLevel = xmlNode.SelectSingleNode("s2accesslevel").InnerText;
            S2CardFormat = xmlNode.SelectSingleNode("s2cardformat").InnerText;
            EncodedCardNumber = xmlNode.SelectSingleNode("encodedcardnumber").InnerText;
            CardId = xmlNode.SelectSingleNode("cardid").InnerText;
            FirstName = xmlNode.SelectSingleNode("firstname").InnerText;
            MiddleName = xmlNode.SelectSingleNode("middlename").InnerText;
            LastName = xmlNode.SelectSingleNode("lastname").InnerText;
            ActivationDate = xmlNode.SelectSingleNode("activationdate").InnerText;
            ExpirationDate = xmlNode.SelectSingleNode("expirationdate").InnerText;
        }
    }
}
