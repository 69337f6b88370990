/*
 * Describes a Brivo group by name, member count and nested BrivoStructId, and maps it to and from
 * an XmlRpcStruct, writing and reading the id as a nested struct through BrivoStructId's own
 * methods.
 */
using CookComputing.XmlRpc;

namespace Dalladex.BrivoConnector
{
    public class StructGroup
    {
        public StructGroup()
        {
            Name = string.Empty;
            // BrivoId starts as an empty id, so both conversion methods can call into it without a
            // null check.
            BrivoId = new BrivoStructId();
            MemberCount = 0;
        }

        public string Name { get; set; }
        public BrivoStructId BrivoId { get; set; }
        public int MemberCount { get; set; }

        public XmlRpcStruct BuildXmlRpcStructure()
        {
            var theStruct = new XmlRpcStruct();
            theStruct[Constants.XmlParamName] = Name;
            theStruct[Constants.XmlParamBrivoId] = BrivoId.BuildXmlRpcStructure();
            theStruct[Constants.XmlParamMemberCount] = MemberCount;
            return theStruct;
        }

        public bool ReadFromXmlRpcStructure(XmlRpcStruct theStruct)
        {
            // Null input returns false with nothing changed; the member count is unboxed as int,
            // so the struct must carry an integer under that key or the cast throws.
            if (theStruct == null)
                return false;

            Name = (string) theStruct[Constants.XmlParamName];
            BrivoId.ReadFromXmlRpcStructure((XmlRpcStruct) theStruct[Constants.XmlParamBrivoId]);
            MemberCount = (int) theStruct[Constants.XmlParamMemberCount];
            return true;
        }
    }
}
