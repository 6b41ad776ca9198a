using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace user
{
    /// <summary>
    /// Base for XML data objects. toXml serializes the runtime type with XmlSerializer. fromXml
    /// parses into a new instance of that type and relies on the derived CopyFields to move the
    /// values onto this one, because XmlSerializer.Deserialize always returns a new object.
    /// </summary>
    public abstract class XMLBaseObject
    {
        /// <summary>
        /// Set only by toRawXml and fromXml. RawXml is get-only and marked XmlIgnore, so it never
        /// appears in serialized output.
        /// </summary>
        private string _rawxml;

        public abstract void CopyFields(object o1);

        public virtual string toXml()
        {
            string s = null;
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops the serializer from adding xsi
            // and xsd namespace declarations to the root element.
            ns.Add("", "");
            XmlSerializer serial = new XmlSerializer(GetType());
            using (MemoryStream m = new MemoryStream())
            {
                using (XmlTextWriter w = new XmlTextWriter(m, Encoding.UTF8))
                {
                    serial.Serialize(w, this, ns);
                    w.Flush();
                    // The stream is rewound after flushing so the reader starts at the XML
                    // declaration. StreamReader drops the UTF-8 byte order mark written by the
                    // writer, so it does not appear in the returned string.
                    m.Seek(0, SeekOrigin.Begin);
                    using (StreamReader r = new StreamReader(m))
                    {
                        s = r.ReadToEnd();
                        r.Close();
                    }
                }
            }
            return s;
        }

        public void toRawXml()
        {
            _rawxml = toXml();
        }

        protected object fromXml_Internal(string s)
        {
            // The empty default namespace matches the unqualified output of toXml, so a string
            // from toXml on the same type parses back.
            XmlSerializer serial = new XmlSerializer(GetType(), "");

            using (MemoryStream m = new MemoryStream())
            {
                using (StreamWriter w = new StreamWriter(m, Encoding.UTF8))
                {
                    w.Write(s);
                    w.Flush();
                    m.Seek(0, SeekOrigin.Begin);

                    XmlTextReader reader = new XmlTextReader(m);
                    // Keeps only significant whitespace and normalizes line endings. The resolver
                    // and DTD settings that follow block DTDs and external entities.
                    reader.WhitespaceHandling = WhitespaceHandling.Significant;
                    reader.Normalization = true;
                    reader.XmlResolver = null;
                    reader.DtdProcessing = DtdProcessing.Prohibit;

                    return serial.Deserialize(reader);
                }
            }
        }

        [XmlIgnore]
        public string RawXml
        {
            get { return _rawxml; }
        }

        /// <summary>
        /// Inherited classes should implement CopyFields method that copies every
        /// derived field; fromXml deserializes and then calls CopyFields
        /// </summary>
        public virtual void fromXml(string s)
        {
            // RawXml is stored before parsing, so it holds the input even when parsing fails.
            _rawxml = s;
            try
            {
                object returned_object = fromXml_Internal(s);
                if (returned_object != null)
                {
                    CopyFields(returned_object);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
        }
    }
}
