/*
 * A StringWriter that reports the encoding passed to its constructor, so an XmlWriter writing into
 * it declares that encoding rather than UTF-16.
 */
using System.IO;
using System.Text;

namespace Dalladex.BrivoConnector
{
    public class StringWriterWithEncoding : StringWriter
    {
        private Encoding _encoding;

        public StringWriterWithEncoding(Encoding encoding)
        {
            _encoding = encoding;
        }

        public override Encoding Encoding
        {
            get
            {
                return _encoding;
            }
        }
    }
}
