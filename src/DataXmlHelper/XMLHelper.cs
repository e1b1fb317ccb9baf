/*
 * Wraps one XDocument, either built empty from a root name for an outgoing reply or parsed from
 * the UTF-8 text that runs from an offset to the end of a byte buffer. XmlToArray turns the
 * document back into unformatted UTF-8 bytes. The static helpers concatenate byte arrays into one
 * buffer, and they read attributes or numbers so that a missing value falls back to a default
 * instead of null.
 */
using System;
using System.Text;
using System.Xml.Linq;

namespace DataXmlHelper
{
    /// <summary>
    /// One XML document: parsed from the UTF-8 body of a packet, or started with a root element to
    /// build a reply.
    /// </summary>
    public class XMLHelper
    {
        protected XDocument m_Document;

        public XMLHelper(string strRootName)
        {
            m_Document = new XDocument(new XElement(strRootName));
        }

        public XMLHelper(byte[] aBuffer, int nOffset)
            : this(aBuffer, nOffset, false)
        {
        }

        public XMLHelper(byte[] aBuffer, int nOffset, bool bPreserveWhitespace)
        {
            // Decodes from nOffset to the end of the buffer, so any leading binary part is
            // skipped. For example, a 100-byte buffer with nOffset 38 decodes 62 bytes.
            string strXml = Encoding.UTF8.GetString(aBuffer, nOffset, aBuffer.Length - nOffset);
            // XDocument.Parse throws XmlException on malformed text. Whitespace-only text nodes
            // are dropped unless bPreserveWhitespace is set.
            m_Document = XDocument.Parse(strXml, bPreserveWhitespace ? LoadOptions.PreserveWhitespace : LoadOptions.None);
        }

        public XDocument Document
        {
            get { return m_Document; }
        }

        public XElement GetRootElement()
        {
            return m_Document.Root;
        }

        public void SetAttribute(string strName, object value)
        {
            // SetAttributeValue adds or replaces the attribute on the root, and a null value
            // removes it.
            m_Document.Root.SetAttributeValue(strName, value);
        }

        public byte[] XmlToArray()
        {
            return Encoding.UTF8.GetBytes(ToString());
        }

        public override string ToString()
        {
            // DisableFormatting writes the XML without indentation or line breaks.
            return m_Document.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Uses two passes: the first sums the lengths so the result is allocated once, and the
        /// second copies each part at its running offset. For example, parts of 38 and 20 bytes
        /// give 58 bytes, with the second part starting at 38.
        /// </summary>
        public static byte[] SumArray(byte[][] arrArray)
        {
            int nLength = 0;
            foreach (byte[] aPart in arrArray)
                nLength += aPart.Length;

            byte[] aSum = new byte[nLength];
            int nPos = 0;
            foreach (byte[] aPart in arrArray)
            {
                Buffer.BlockCopy(aPart, 0, aSum, nPos, aPart.Length);
                nPos += aPart.Length;
            }
            return aSum;
        }

        public static uint ToUInt32(string strValue)
        {
            // Null or empty text reads as 0. Other text goes through Convert, which throws on
            // non-numeric or out-of-range text such as "-1".
            return string.IsNullOrEmpty(strValue) ? 0 : Convert.ToUInt32(strValue);
        }

        public static byte ToByte(string strValue)
        {
            // Same as ToUInt32, but the accepted range is 0 to 255.
            return string.IsNullOrEmpty(strValue) ? (byte)0 : Convert.ToByte(strValue);
        }

        /// <summary>
        /// The attribute's value; else the default given, an enum default as its number; else "".
        /// A null element gives the default.
        /// </summary>
        public static string GetAttribute(XElement element, string strName, object defaultValue = null)
        {
            XAttribute attr = (element != null) ? element.Attribute(strName) : null;
            if (attr != null)
                return attr.Value;
            // An enum default yields its number, so a default whose value is 3 gives "3" rather
            // than its name.
            if (defaultValue is Enum)
                return Convert.ToInt32(defaultValue).ToString();
            return (defaultValue != null) ? defaultValue.ToString() : "";
        }
    }
}
