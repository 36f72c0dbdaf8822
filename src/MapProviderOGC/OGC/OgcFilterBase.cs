/*
 * Builds OGC filter XML: subclasses override ToXml to write the filter body, and GetIsEmpty to
 * report emptiness through IsEmpty. Encode(XmlWriter) writes only that body into the caller's
 * writer, while Encode() wraps it in an ogc Filter element and returns it as a string.
 */
using System.IO;
using System.Text;
using System.Xml;

namespace Dorveren.GIS.OGC
{
    internal class OgcFilterBase : IFilter
    {
        public const string OGC = "http://www.opengis.net/ogc";
        public const string GML = "http://www.opengis.net/gml";
        protected readonly string[] Args;

        protected OgcFilterBase(string[] args)
        {
            Args = args;
        }

        /// <summary>
        /// Writes nothing here, so a subclass that does not override it encodes an empty Filter
        /// element.
        /// </summary>
        protected virtual void ToXml(XmlWriter xw)
        {
        }

        void IFilter.Encode(XmlWriter xw)
        {
            ToXml(xw);
        }

        /// <summary>
        /// Subclasses override this so IsEmpty can report a filter with nothing to write.
        /// </summary>
        protected virtual bool GetIsEmpty()
        {
            return false;
        }

        public bool IsEmpty
        {
            get
            {
                return GetIsEmpty();
            }
        }
        /// <summary>
        /// The writers are disposed before sb is read, so the closing Filter tag has been written
        /// into the builder.
        /// </summary>
        string IFilter.Encode()
        {
            StringBuilder sb = new StringBuilder();
            using (StringWriter sw = new StringWriter(sb))
            {
                using (XmlTextWriter xw = new XmlTextWriter(sw))
                {
                    xw.WriteStartElement("Filter", OGC);
                    ToXml(xw);
                    xw.WriteEndElement();
                }
                sw.Flush();
            }
            return sb.ToString();
        }
    }
}
