/*
 * Describes how one record maps onto an access-control card, in two roles that DriverManager keeps
 * apart. In its settings, the card number, reference, name, date and PIN properties hold record
 * column names. In the object handed to the driver, they hold the values read from those columns.
 * Card type and access code are fixed choices, copied unchanged from the settings to the transfer
 * object. WriteXmlNode and ReadXmlNode turn the object into and out of a "fieldmappings" fragment
 * using the same element names, and the card type is parsed back through DriverManager.
 */
using Dalladex.AccessConnector.Base;
using System.IO;
using System.Xml;

namespace Dalladex.AmagConnector
{
    class AmagFieldMappings : BaseClass<AmagFieldMappings>
    {
        public const string SaveTag = "fieldmappings";

        #region properties

        public AmagCardTypes AmagCardType { get; set; }

        public string AmagAccessCode { get; set; }
        
        public string CardNumber { get; set; }

        public string EmployeeReference { get; set; }

        public string FirstName { get; set; }
       
        public string MiddleName { get; set; }
       
        public string LastName { get; set; }

        public string ActivateDate { get; set; }

        public string ExpireDate { get; set; }

        public string Pin { get; set; }

        #endregion

        public override string GetXmlNodeName()
        {
            return SaveTag;
        }

        public override void Assign(AmagFieldMappings mappings)
        {
            // Copies all ten properties; DriverManager blanks its transfer object by assigning a
            // freshly constructed instance.
            AmagCardType = mappings.AmagCardType;
            AmagAccessCode = mappings.AmagAccessCode;
            CardNumber = mappings.CardNumber;
            EmployeeReference = mappings.EmployeeReference;
            FirstName = mappings.FirstName;
            MiddleName = mappings.MiddleName;
            LastName = mappings.LastName;
            ActivateDate = mappings.ActivateDate;
            ExpireDate = mappings.ExpireDate;
            Pin = mappings.Pin;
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

                    // The card type is written as its enum name and read back through
                    // DriverManager.Instance.ParseAmagCardTypeFromString, so the driver must
                    // accept that text.
                    writer.WriteElementString("amaggrouptype", AmagCardType.ToString());
                    writer.WriteElementString("amagaccesscode", AmagAccessCode);
                    writer.WriteElementString("cardnumber", CardNumber);
                    writer.WriteElementString("employeereference", EmployeeReference);
                    writer.WriteElementString("firstname", FirstName);
                    writer.WriteElementString("middlename", MiddleName);
                    writer.WriteElementString("lastname", LastName);
                    writer.WriteElementString("activatedate", ActivateDate);
                    // The element names here and in ReadXmlNode are matched literally, so renaming
                    // one on only one side leaves the reader unable to find that element.
                    writer.WriteElementString("expriredate", ExpireDate);
                    writer.WriteElementString("pin", Pin);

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

            // Reading goes through the DriverManager singleton, so if it isn't built yet this call
            // creates it and loads its config file. Every child element must be present, because a
            // missing one makes SelectSingleNode return null and InnerText then throws.
            AmagCardType = DriverManager.Instance.ParseAmagCardTypeFromString(node.SelectSingleNode("amaggrouptype").InnerText);
            AmagAccessCode = node.SelectSingleNode("amagaccesscode").InnerText;
            CardNumber = node.SelectSingleNode("cardnumber").InnerText;
            EmployeeReference = node.SelectSingleNode("employeereference").InnerText;
            FirstName =node.SelectSingleNode("firstname").InnerText;
            MiddleName = node.SelectSingleNode("middlename").InnerText;
            LastName = node.SelectSingleNode("lastname").InnerText;
            ActivateDate = node.SelectSingleNode("activatedate").InnerText;
            ExpireDate = node.SelectSingleNode("expriredate").InnerText;
            Pin = node.SelectSingleNode("pin").InnerText;
        }
    }
}
