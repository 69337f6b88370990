/*
 * Static helpers for naming ACS types, writing name/value pairs as XML elements, looking up a
 * column value in record XML, and filling a WPF ComboBox.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Xml;

namespace Dalladex.AccessConnector.Base
{
    [ComVisible(false)]
    public static class Utilities
    {
        /// <summary>
        /// Returns a fixed display name for each listed ACS type. Any other value gives an empty
        /// string.
        /// </summary>
        public static string GetAcsName(AcsTypes acsType)
        {
            switch (acsType)
            {
                case AcsTypes.Brivo:
                    return "Brivo";
                case AcsTypes.Lenel:
                    return "Lenel";
                case AcsTypes.ShiCCure:
                    return "ShiCCure";
                case AcsTypes.Amag:
                    return "Amag";
                case AcsTypes.GE:
                    return "GE";
                case AcsTypes.JohnsonControls:
                    return "JohnsonControls";
                case AcsTypes.S2:
                    return "S2";
                case AcsTypes.DSX:
                    return "Dsx";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Writes one element per DataPair in list order, using the pair's Name as the tag and its
        /// Value as escaped text, with indentation and no declaration.
        /// </summary>
        public static string ConvertToXml(List<DataPair> nodes)
        {
            using (StringWriter stringWriter = new StringWriter())
            {
                var xmlSettings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };

                using (var xmlWriter = XmlWriter.Create(stringWriter, xmlSettings))
                {
                    if (xmlWriter == null)
                        return String.Empty;

                    foreach (var node in nodes)
                        xmlWriter.WriteElementString(node.Name, node.Value);

                    // Close flushes the writer, so the StringWriter holds all the elements before
                    // ToString is called.
                    xmlWriter.Close();
                    return stringWriter.ToString();
                }
            }
        }

        /// <summary>
        /// Single-pair form of the list overload. It produces one element such as
        /// &lt;name&gt;value&lt;/name&gt;.
        /// </summary>
        public static string ConvertToXml(DataPair node)
        {
            using (StringWriter stringWriter = new StringWriter())
            {
                var xmlSettings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };

                using (var xmlWriter = XmlWriter.Create(stringWriter, xmlSettings))
                {
                    if (xmlWriter == null)
                        return String.Empty;

                    xmlWriter.WriteElementString(node.Name, node.Value);

                    xmlWriter.Close();
                    return stringWriter.ToString();
                }
            }
        }

        /// <summary>
        /// Extension method. The XPath starts at the document root, so the record XML must have
        /// recordvalues as its root element. For example, columnName "Badge" matches
        /// &lt;recordvalues&gt;&lt;databasecolumn
        /// columnname="Badge"&gt;123&lt;/databasecolumn&gt;&lt;/recordvalues&gt; and returns "123".
        /// </summary>
        public static string GetRecordColumnValue(this XmlNode xmlDocument, string columnName)
        {
            string columnValue = string.Empty;

            // A null node, an empty column name, or no matching element all give an empty string.
            if (xmlDocument == null || String.IsNullOrEmpty(columnName))
                return string.Empty;

            var xmlNode = xmlDocument.SelectSingleNode(
                "/" + Constants.XmlNodeRecordValues + "/" + Constants.XmlNodeDbColumn +
                "[@" + Constants.XmlAttributeColumnName + "='" + columnName + "']"
                );
            
            if (xmlNode != null)
                columnValue = xmlNode.InnerText;

            return columnValue;
        }

    	/// <summary>
    	/// Rebuilds the items and selects selectedValue by its text.
    	/// </summary>
    	public static void FillComboBox(ComboBox comboBox, IEnumerable<string> values, string selectedValue)
		{
			comboBox.Items.Clear();

			// A blank first item gives the user a way to pick no value.
			ComboBoxItem comboBoxItem = new ComboBoxItem { Content = "" };
			comboBox.Items.Add(comboBoxItem);

			foreach (var item in values.Select(value => new ComboBoxItem { Content = value }))
			{
				comboBox.Items.Add(item);
			}

			// If there are no values but a selection was saved, that value is added as its own
			// item so the box can still show it.
			if (values.Count() < 1 && !String.IsNullOrEmpty(selectedValue))
			{
				comboBoxItem = new ComboBoxItem { Content = selectedValue };
				comboBox.Items.Add(comboBoxItem);
			}

			// Text is set after the items exist, so it can match one of them.
			comboBox.Text = selectedValue;
		}

    }
}
