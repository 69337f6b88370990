/*
 * Holds the settings that map a visitor record to a DSX entry: which source record fields supply
 * the unique ID, card, name, company, date and PIN values, plus the DSX location, unique-ID UDF
 * number, access level and visitor flag. Instances can be copied field by field with Assign. They
 * can also be saved as an indented XML fragment with no declaration, rooted at the "fieldmappings"
 * element. ReadXmlNode reads such a fragment back in. WriteXmlNode and ReadXmlNode use the same
 * child element names, so a written fragment reads back into an equal set of values.
 */
using System;
using System.IO;
using System.Xml;
using Dalladex.AccessConnector.Base;
namespace Dalladex.DsxConnector
{
    internal class DsxFieldMappings : BaseClass<DsxFieldMappings>
    {
        /// <summary>
        /// Used both as the root element written by WriteXmlNode and as the name returned by
        /// GetXmlNodeName, so changing it changes both at once.
        /// </summary>
        public const string SaveTag = "fieldmappings";

        /// <summary>
        /// In the settings window the record-field properties hold source field names picked from
        /// combo boxes; in a debug command they hold literal test values instead.
        /// </summary>
        public string UniqueId { get; set; }

        public string DsxUniqueIdUdf { get; set; }

        public string DsxLocation { get; set; }

        public string DsxAccessLevel { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Company { get; set; }

        /// <summary>
        /// Serialized as the text "True" or "False" and parsed back with Convert.ToBoolean.
        /// </summary>
        public bool IsVisitor { get; set; }

        public string CardCode { get; set; }

        public string CardNumber { get; set; }

        public string StartDate { get; set; }

        public string EndDate { get; set; }

        public string Pin { get; set; }

        public override string GetXmlNodeName()
        {
            return SaveTag;
        }


        /// <summary>
        /// Copies all thirteen properties one by one; a property added to the class must also be
        /// added here, in WriteXmlNode and in ReadXmlNode, or it will be silently dropped.
        /// </summary>
        public override void Assign(DsxFieldMappings mappings)
        {
            UniqueId = mappings.UniqueId;
            DsxUniqueIdUdf = mappings.DsxUniqueIdUdf;
            DsxLocation = mappings.DsxLocation;
            DsxAccessLevel = mappings.DsxAccessLevel;
            FirstName = mappings.FirstName;
            LastName = mappings.LastName;
            Company = mappings.Company;
            IsVisitor = mappings.IsVisitor;
            CardCode = mappings.CardCode;
            CardNumber = mappings.CardNumber;
            StartDate = mappings.StartDate;
            EndDate = mappings.EndDate;
            Pin = mappings.Pin;
        }


        /// <summary>
        /// Builds the fragment in a StringWriter and returns its text. The element order differs
        /// from the property order, which is harmless because ReadXmlNode looks children up by
        /// name.
        /// </summary>
        public override string WriteXmlNode()
        {
            string xmlText;

            using(var sb = new StringWriter())
            {
                var xmlWriterSettings = new XmlWriterSettings {Indent = true, OmitXmlDeclaration = true};
                using(var writer = XmlWriter.Create(sb, xmlWriterSettings))
                {
                    if(writer == null)
                        return string.Empty;

                    writer.WriteStartElement(SaveTag);

                    writer.WriteElementString("uniqueid", UniqueId);
                    writer.WriteElementString("dsxuniqueidudf", DsxUniqueIdUdf);
                    writer.WriteElementString("dsxlocation", DsxLocation);
                    writer.WriteElementString("dsxaccesslevel", DsxAccessLevel);
                    writer.WriteElementString("cardcode", CardCode);
                    writer.WriteElementString("cardnumber", CardNumber);
                    writer.WriteElementString("firstname", FirstName);
                    writer.WriteElementString("lastname", LastName);
                    writer.WriteElementString("company", Company);
                    writer.WriteElementString("isvisitor", IsVisitor.ToString());
                    writer.WriteElementString("startdate", StartDate);
                    writer.WriteElementString("enddate", EndDate);
                    writer.WriteElementString("pin", Pin);

                    writer.WriteEndElement();
                    // Closing the writer flushes its buffered output; reading the StringWriter
                    // before this could return a partial fragment.
                    writer.Close();

                    xmlText = sb.ToString();
                }
            }
            return xmlText;
        }


        /// <summary>
        /// Expects the node passed in to be a "fieldmappings" element. On null it returns without
        /// touching the current values.
        /// </summary>
        public override void ReadXmlNode(XmlNode xmlNode)
        {
            if(xmlNode == null)
                return;

            // Each child element written by WriteXmlNode is looked up by name and its result is
            // dereferenced directly.
            UniqueId = xmlNode.SelectSingleNode("uniqueid").InnerText;
            DsxUniqueIdUdf = xmlNode.SelectSingleNode("dsxuniqueidudf").InnerText;
            DsxLocation = xmlNode.SelectSingleNode("dsxlocation").InnerText;
            DsxAccessLevel = xmlNode.SelectSingleNode("dsxaccesslevel").InnerText;
            CardCode = xmlNode.SelectSingleNode("cardcode").InnerText;
            CardNumber = xmlNode.SelectSingleNode("cardnumber").InnerText;
            FirstName = xmlNode.SelectSingleNode("firstname").InnerText;
            LastName = xmlNode.SelectSingleNode("lastname").InnerText;
            Company = xmlNode.SelectSingleNode("company").InnerText;
            // Convert.ToBoolean ignores case, so "True", "true" and "TRUE" all give true.
            IsVisitor = Convert.ToBoolean(xmlNode.SelectSingleNode("isvisitor").InnerText);
            StartDate = xmlNode.SelectSingleNode("startdate").InnerText;
            EndDate = xmlNode.SelectSingleNode("enddate").InnerText;
            Pin = xmlNode.SelectSingleNode("pin").InnerText;
        }
    }
}
