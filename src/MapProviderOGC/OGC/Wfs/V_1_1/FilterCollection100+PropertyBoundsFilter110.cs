/*
 * Writes a bounding-box filter in the WFS 1.1.0 form: a BBOX element in the OGC namespace, holding
 * an optional PropertyName and a GML Envelope whose corners come from Args entries two to five.
 * The feature type info goes to the base constructor and is also kept here for the geometry name
 * and SRS.
 */
using System.Collections.Generic;
using System.Xml;

namespace Dorveren.GIS.OGC.Wfs
{
    /// <summary>
    /// Implements `BBOX` as part of a collection of filters
    /// </summary>
    internal partial class FilterCollection100
    {
        /// <summary>
        /// Implements a Bounds Filter for WFS v1.1.0
        /// </summary>
        internal class PropertyBoundsFilter110 : PropertyBoundsFilter100
        {
            private readonly WfsFeatureTypeInfo _wfsFeatureTypeInfo;

            internal PropertyBoundsFilter110(WfsFeatureTypeInfo featureTypeInfo, IList<double> points)
                : base(featureTypeInfo, points)
            {
                _wfsFeatureTypeInfo = featureTypeInfo;
            }

            protected override void ToXml(System.Xml.XmlWriter writer)
            {
                writer.WriteStartElement("BBOX", OgcFilterBase.OGC);
                // The element is written only when Args[0] is non-empty, but its text is the
                // feature type's geometry name, not Args[0].
                if (!string.IsNullOrEmpty(Args[0]))
                {
                    writer.WriteElementString("PropertyName", OgcFilterBase.OGC, _wfsFeatureTypeInfo.GeometryName);
                }
                writer.WriteStartElement("Envelope", GML);
                writer.WriteAttributeString("srsName", _wfsFeatureTypeInfo.Srid);
                // Each corner is a space-separated pair: Args[2]="1" and Args[3]="2" give "1 2".
                writer.WriteElementString("lowerCorner", GML, string.Format("{0} {1}", Args[2], Args[3]));
                writer.WriteElementString("upperCorner", GML, string.Format("{0} {1}", Args[4], Args[5]));
                writer.WriteEndElement();        // end Envelope
                writer.WriteEndElement();        // end BBOX
            }
        }
    }
}
