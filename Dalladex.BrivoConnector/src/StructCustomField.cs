/*
 * Converts one custom field, an id struct plus a string value, to and from an XML-RPC struct,
 * using the same id and value keys in both directions.
 */
using CookComputing.XmlRpc;

namespace Dalladex.BrivoConnector
{
    public class StructCustomField
    {
        public BrivoStructId Id;
        public StructCustomField()
        {
            Id = new BrivoStructId();
            Value = string.Empty;
        }

        public string Value { get; set; }

        public XmlRpcStruct BuildXmlRpcStructure()
        {
            var customFieldStruct = new XmlRpcStruct
                {
                    {Constants.XmlParamId, Id.BuildXmlRpcStructure()},
                    {Constants.XmlParamValue, Value}
                };
            return customFieldStruct;
        }
        /// <summary>
        /// Returns false only for a null struct. A value entry that is not a string makes the cast
        /// throw InvalidCastException.
        /// </summary>
        public bool ReadFromXmlRpcStructure(XmlRpcStruct theStruct)
        {
            if (theStruct == null)
                return false;

            Id.ReadFromXmlRpcStructure((XmlRpcStruct) theStruct[Constants.XmlParamId]);
            Value = (string) theStruct[Constants.XmlParamValue];

            return true;
        }
    }
}
