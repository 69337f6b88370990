/*
 * Holds a Brivo identifier as a pair of type and value strings and converts it to and from an
 * XmlRpcStruct keyed by Constants.XmlParamType and Constants.XmlParamValue, so
 * BuildXmlRpcStructure and ReadFromXmlRpcStructure round-trip the same two members.
 */
using CookComputing.XmlRpc;

namespace Dalladex.BrivoConnector
{
    public class BrivoStructId
    {
        public BrivoStructId()
        {
            IdType = string.Empty;
            IdValue = string.Empty;
        }

        public BrivoStructId(string type, string value)
        {
            IdType = type;
            IdValue = value;
        }

        [XmlRpcMember(Constants.XmlParamType)]
        public string IdType { get; set; }

        [XmlRpcMember(Constants.XmlParamValue)]
        public string IdValue { get; set; }

        public XmlRpcStruct BuildXmlRpcStructure()
        {
            var theStruct = new XmlRpcStruct();
            theStruct[Constants.XmlParamType] = IdType;
            theStruct[Constants.XmlParamValue] = IdValue;
            return theStruct;
        }

        public bool ReadFromXmlRpcStructure(XmlRpcStruct theStruct)
        {
            // A null struct changes nothing and returns false; otherwise both properties are
            // overwritten, and a value that is not a string makes its cast throw.
            if (theStruct == null)
                return false;

            IdType = (string) theStruct[Constants.XmlParamType];
            IdValue = (string) theStruct[Constants.XmlParamValue];
            return true;
        }
    }
}
