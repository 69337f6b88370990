// Stand-in for XML-RPC.NET (CookComputing.XmlRpc), which no registry serves: the types the Brivo
// connector and the Brivo stand-in server call. It writes and reads real XML-RPC: strings, ints,
// dates, arrays, structs, and objects whose members carry XmlRpcMember names.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;

namespace CookComputing.XmlRpc
{
    /// <summary>An XML-RPC struct: member names to values.</summary>
    public class XmlRpcStruct : Hashtable
    {
    }

    /// <summary>Names the struct member a field or property is written as.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class XmlRpcMemberAttribute : Attribute
    {
        public XmlRpcMemberAttribute(string member)
        {
            Member = member;
        }

        public string Member { get; }
    }

    /// <summary>What happens to a struct member whose value is null: Error throws, Ignore leaves it out.</summary>
    public enum MappingAction
    {
        Error,
        Ignore
    }

    public class XmlRpcRequest
    {
        public string method;
        public object[] args;
    }

    public class XmlRpcResponse
    {
        public object retVal;
    }

    public class XmlRpcFaultException : Exception
    {
        public XmlRpcFaultException(int faultCode, string faultString)
            : base(faultString)
        {
            FaultCode = faultCode;
            FaultString = faultString;
        }

        public int FaultCode { get; private set; }

        public string FaultString { get; private set; }
    }

    public class XmlRpcSerializer
    {
        private const string DateFormat = "yyyyMMdd'T'HH':'mm':'ss";

        public XmlRpcSerializer()
        {
            Indentation = 2;
        }

        public int Indentation { get; set; }

        public void SerializeRequest(Stream stream, XmlRpcRequest request)
        {
            using (XmlWriter writer = CreateWriter(stream))
            {
                writer.WriteStartElement("methodCall");
                writer.WriteElementString("methodName", request.method);
                WriteParams(writer, request.args ?? new object[0]);
                writer.WriteEndElement();
            }
        }

        public XmlRpcRequest DeserializeRequest(TextReader reader)
        {
            XmlDocument doc = Load(reader);
            XmlNode name = doc.SelectSingleNode("/methodCall/methodName");
            if (name == null)
                throw new XmlException("not an XML-RPC method call");
            return new XmlRpcRequest
            {
                method = name.InnerText.Trim(),
                args = doc.SelectNodes("/methodCall/params/param/value").Cast<XmlElement>().Select(ReadValue).ToArray()
            };
        }

        public void SerializeResponse(Stream stream, XmlRpcResponse response)
        {
            using (XmlWriter writer = CreateWriter(stream))
            {
                writer.WriteStartElement("methodResponse");
                WriteParams(writer, new[] { response.retVal });
                writer.WriteEndElement();
            }
        }

        public void SerializeFaultResponse(Stream stream, XmlRpcFaultException fault)
        {
            using (XmlWriter writer = CreateWriter(stream))
            {
                writer.WriteStartElement("methodResponse");
                writer.WriteStartElement("fault");
                Serialize(writer, new XmlRpcStruct { { "faultCode", fault.FaultCode }, { "faultString", fault.FaultString } },
                    MappingAction.Error);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Reads a method response. A fault throws XmlRpcFaultException; a value that is not of
        /// returnType throws InvalidCastException; a null returnType takes the value as it comes.
        /// </summary>
        public XmlRpcResponse DeserializeResponse(TextReader reader, Type returnType)
        {
            XmlDocument doc = Load(reader);
            var fault = (XmlElement)doc.SelectSingleNode("/methodResponse/fault/value");
            if (fault != null)
            {
                var faultStruct = ReadValue(fault) as XmlRpcStruct;
                if (faultStruct == null || !(faultStruct["faultCode"] is int) || !(faultStruct["faultString"] is string))
                    throw new XmlException("malformed XML-RPC fault");
                throw new XmlRpcFaultException((int)faultStruct["faultCode"], (string)faultStruct["faultString"]);
            }

            var value = (XmlElement)doc.SelectSingleNode("/methodResponse/params/param/value");
            if (value == null)
                throw new XmlException("not an XML-RPC method response");
            object retVal = ReadValue(value);
            if (returnType != null && retVal != null && !returnType.IsInstanceOfType(retVal))
                throw new InvalidCastException("response holds " + retVal.GetType().Name + ", not " + returnType.Name);
            return new XmlRpcResponse { retVal = retVal };
        }

        /// <summary>Writes one value element.</summary>
        public void Serialize(XmlWriter writer, object value, MappingAction mappingAction)
        {
            writer.WriteStartElement("value");
            if (value == null || value is string)
                writer.WriteElementString("string", (string)value ?? "");
            else if (value is int)
                writer.WriteElementString("i4", ((int)value).ToString(CultureInfo.InvariantCulture));
            else if (value is DateTime)
                writer.WriteElementString("dateTime.iso8601", ((DateTime)value).ToString(DateFormat, CultureInfo.InvariantCulture));
            else if (value is IDictionary)
                WriteStruct(writer, ((IDictionary)value).Cast<DictionaryEntry>()
                    .Select(e => new DictionaryEntry(e.Key.ToString(), e.Value)), mappingAction);
            else if (value is IEnumerable)
            {
                writer.WriteStartElement("array");
                writer.WriteStartElement("data");
                foreach (object item in (IEnumerable)value)
                    Serialize(writer, item, mappingAction);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            else
                WriteStruct(writer, Members(value), mappingAction);
            writer.WriteEndElement();
        }

        private void WriteStruct(XmlWriter writer, System.Collections.Generic.IEnumerable<DictionaryEntry> members, MappingAction mappingAction)
        {
            writer.WriteStartElement("struct");
            foreach (DictionaryEntry member in members)
            {
                if (member.Value == null)
                {
                    if (mappingAction == MappingAction.Ignore)
                        continue;
                    throw new ArgumentException("struct member " + member.Key + " is null");
                }
                writer.WriteStartElement("member");
                writer.WriteElementString("name", (string)member.Key);
                Serialize(writer, member.Value, mappingAction);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>An object's public properties and fields, named by XmlRpcMember where it is given.</summary>
        private static System.Collections.Generic.IEnumerable<DictionaryEntry> Members(object value)
        {
            foreach (MemberInfo member in value.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                var property = member as PropertyInfo;
                var field = member as FieldInfo;
                if ((property == null || property.GetIndexParameters().Length > 0) && field == null)
                    continue;
                var attribute = (XmlRpcMemberAttribute)Attribute.GetCustomAttribute(member, typeof(XmlRpcMemberAttribute));
                yield return new DictionaryEntry(attribute != null ? attribute.Member : member.Name,
                    property != null ? property.GetValue(value, null) : field.GetValue(value));
            }
        }

        private void WriteParams(XmlWriter writer, object[] args)
        {
            writer.WriteStartElement("params");
            foreach (object arg in args)
            {
                writer.WriteStartElement("param");
                Serialize(writer, arg, MappingAction.Error);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        private static object ReadValue(XmlElement valueElement)
        {
            XmlElement typed = valueElement.ChildNodes.OfType<XmlElement>().FirstOrDefault();
            if (typed == null)
                return valueElement.InnerText;

            string text = typed.InnerText;
            switch (typed.Name)
            {
                case "string":
                    return text;
                case "i4":
                    return int.Parse(text.Trim(), CultureInfo.InvariantCulture);
                case "dateTime.iso8601":
                    return DateTime.ParseExact(text.Trim(), DateFormat, CultureInfo.InvariantCulture);
                case "array":
                    return typed.SelectNodes("data/value").Cast<XmlElement>().Select(ReadValue).ToArray();
                case "struct":
                    var result = new XmlRpcStruct();
                    foreach (XmlElement member in typed.SelectNodes("member"))
                        result[member.SelectSingleNode("name").InnerText] = ReadValue((XmlElement)member.SelectSingleNode("value"));
                    return result;
                // Only string, i4, dateTime.iso8601, array and struct are read here, plus an
                // untyped value as a string; int, boolean, double and base64 throw XmlException in
                // this stub, while XML-RPC.NET reads them.
                default:
                    throw new XmlException("unknown XML-RPC type " + typed.Name);
            }
        }

        private static XmlDocument Load(TextReader reader)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(reader);
            return doc;
        }

        private XmlWriter CreateWriter(Stream stream)
        {
            return XmlWriter.Create(stream, new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = Indentation > 0,
                IndentChars = new string(' ', Math.Max(Indentation, 0)),
                CloseOutput = false
            });
        }
    }
}
