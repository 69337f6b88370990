/*
 * Element and attribute names shared by the code that writes and reads the connector XML, so that
 * both sides use the same spelling.
 */
using System.Runtime.InteropServices;

namespace Dalladex.AccessConnector.Base
{
    [ComVisible(false)]
    public static class Constants
    {

    	public const string XmlNodeAccessManager = "accessmanager";
    	public const string XmlNodeSettings = "settings";
    	public const string XmlNodeCardSourceProperties = "cardsourceproperties";
    	public const string XmlNodeCardSourceName = "cardsourcename";
    	public const string XmlNodeDbColumn = "databasecolumn";
    	public const string XmlNodeDbFields = "databasefields";
    	public const string XmlNodeCommandResult = "commandresult";
    	public const string XmlNodeCommand = "command";
    	public const string XmlNodeResultCode = "resultcode";
    	public const string XmlNodeErrorMessage = "errormessage";
    	public const string XmlNodeResultText = "resulttext";
    	/// <summary>
    	/// Name of the element that holds database column updates.
    	/// </summary>
    	public const string XmlNodeDbColumnUpdate = "dbcolumnupdate";
    	public const string XmlNodeRecordValues = "recordvalues";

    	/// <summary>
    	/// Attribute that GetRecordColumnValue matches in its XPath to choose one databasecolumn
    	/// element under recordvalues.
    	/// </summary>
    	public const string XmlAttributeColumnName = "columnname";
    }
}
