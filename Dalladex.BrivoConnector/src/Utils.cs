using System.IO;
using System.Text;
using System.Xml;
using CookComputing.XmlRpc;
using Dalladex.AccessConnector.Base;

namespace Dalladex.BrivoConnector
{
    internal static class Utils
    {
        /// <summary>
        /// Serializes value as an XML-RPC value document in the given encoding, logs it under name
        /// and returns it in a new stream, at its start. The caller serializes its request into the
        /// same stream from the start, so the request, which holds the value and more, replaces it.
        /// </summary>
        public static Stream SerializeToStream(string name, object value, Encoding encoding, MappingAction mappingAction)
        {
            using (var stringWriter = new StringWriterWithEncoding(encoding))
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter))
                {
                    new XmlRpcSerializer().Serialize(xmlWriter, value, mappingAction);
                }

                string text = stringWriter.ToString();
                DriverManager.Instance.GetLogger.RecordMessage(name + ": " + text, LogBase.MessageType.Debug);

                var stream = new MemoryStream();
                byte[] bytes = encoding.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                stream.Position = 0;
                return stream;
            }
        }
    }
}
