/*
 * Base for types that copy themselves from another instance of TClassType and write or read
 * themselves as one named XML element.
 */
using System.Runtime.InteropServices;
using System.Xml;

namespace Dalladex.AccessConnector.Base
{
    [ComVisible(false)]
    public abstract class BaseClass<TClassType>
    {
        public abstract string GetXmlNodeName();
        public abstract void Assign(TClassType classObject);
        public abstract string WriteXmlNode();
        public abstract void ReadXmlNode(XmlNode node);
    }
}
