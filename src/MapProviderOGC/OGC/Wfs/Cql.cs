/*
 * Writes OGC filter expressions as XML through an XmlWriter, with one class per filter element,
 * each overriding ToXml from OgcFilterBase. The leaf classes keep their text in Args and write a
 * literal, a property name or a feature id. The comparison classes hold IFilter operands and call
 * Encode on each, so a tree of filters writes a matching tree of elements. The spatial classes
 * take the geometry name and SRID from a WfsFeatureTypeInfo plus a flat list of coordinates and
 * write GML geometry; the one class ending in 110 changes only the polygon's GML layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace Dorveren.GIS.OGC.Wfs
{
    /// <summary>
    /// Args[0] holds the literal exactly as passed, surrounding quotes included.
    /// </summary>
    internal class LiteralFilter100 : OgcFilterBase
    {
        internal LiteralFilter100(string value)
            : base(new[] { value })
        {
        }

        protected override void ToXml(XmlWriter xw)
        {
            var value = Args[0];
            // Strips one pair of surrounding single quotes, so a CQL string token 'abc' is written
            // as abc while a number such as 12 passes through unchanged; quotes inside the text
            // are kept.
            if (value.StartsWith("'") && value.EndsWith("'"))
            {
                value = value.Substring(1, value.Length - 2);
            }
            xw.WriteElementString("Literal", OGC, value);
        }
    }

    /// <summary>
    /// The value goes into the fid attribute of an empty FeatureId element, not into element text.
    /// </summary>
    internal class PropertyFeatureFilter100 : OgcFilterBase
    {
        internal PropertyFeatureFilter100(string value)
            : base(new[] { value })
        {
        }

        protected override void ToXml(XmlWriter xw)
        {
            xw.WriteStartElement("FeatureId", OGC);
            xw.WriteAttributeString("fid", Args[0]);
            xw.WriteEndElement();
        }
    }

    internal class PropertyFilter100 : OgcFilterBase
    {
        internal PropertyFilter100(string value)
            : base(new[] { value })
        {
        }

        protected override void ToXml(XmlWriter xw)
        {
            xw.WriteElementString("PropertyName", OGC, Args[0]);
        }
    }

    /// <summary>
    /// Base for the binary comparisons: Args[0] holds the element name fixed by the subclass, and
    /// the two operands are written as its children.
    /// </summary>
    internal class PropertyIsOpFilter100 : OgcFilterBase
    {
        protected readonly IFilter LeftOp;
        protected readonly IFilter RightOp;

        internal PropertyIsOpFilter100(string op, IFilter leftOp, IFilter rightOp)
            : base(new[] { op })
        {
            LeftOp = leftOp;
            RightOp = rightOp;
        }

        protected override void ToXml(XmlWriter xw)
        {
            xw.WriteStartElement(Args[0], OGC);
            // The left operand must be written before the right one; swapping these calls would
            // reverse an ordered test such as PropertyIsLessThan.
            LeftOp.Encode(xw);
            RightOp.Encode(xw);
            xw.WriteEndElement();
        }
    }

    /// <summary>
    /// Each of these subclasses only fixes the element name and needs at least two filters in args,
    /// the left operand at index 0 and the right at index 1; extra entries are ignored.
    /// </summary>
    internal class PropertyIsEqualToFilter100 : PropertyIsOpFilter100
    {
        internal PropertyIsEqualToFilter100(IList<IFilter> args)
            : base("PropertyIsEqualTo", args[0], args[1])
        {
        }
    }

    internal class PropertyIsNotEqualToFilter100 : PropertyIsOpFilter100
    {
        internal PropertyIsNotEqualToFilter100(IList<IFilter> args)
            : base("PropertyIsNotEqualTo", args[0], args[1])
        {
        }
    }

    internal class PropertyIsLessThanFilter100 : PropertyIsOpFilter100
    {
        internal PropertyIsLessThanFilter100(IList<IFilter> args)
            : base("PropertyIsLessThan", args[0], args[1])
        {
        }
    }

    internal class PropertyIsGreaterThanFilter100 : PropertyIsOpFilter100
    {
        internal PropertyIsGreaterThanFilter100(IList<IFilter> args)
            : base("PropertyIsGreaterThan", args[0], args[1])
        {
        }
    }

    internal class PropertyIsLessThanOrEqualToFilter100 : PropertyIsOpFilter100
    {
        internal PropertyIsLessThanOrEqualToFilter100(IList<IFilter> args)
            : base("PropertyIsLessThanOrEqualTo", args[0], args[1])
        {
        }
    }

    internal class PropertyIsGreaterThanOrEqualToFilter100 : PropertyIsOpFilter100
    {
        internal PropertyIsGreaterThanOrEqualToFilter100(IList<IFilter> args)
            : base("PropertyIsGreaterThanOrEqualTo", args[0], args[1])
        {
        }
    }

    /// <summary>
    /// Needs three filters: args[0] is the tested property, and args[1] and args[2] are the lower
    /// and upper bounds, stored by the base as LeftOp and RightOp.
    /// </summary>
    internal class PropertyIsBetweenFilter100 : PropertyIsOpFilter100
    {
        private readonly IFilter _propertyName;

        internal PropertyIsBetweenFilter100(IList<IFilter> args)
            : base("PropertyIsBetween", args[1], args[2])
        {
            _propertyName = args[0];
        }

        protected override void ToXml(XmlWriter xw)
        {
            // Output nests as property, then lower boundary, then upper boundary inside the
            // operator element.
            xw.WriteStartElement(Args[0], OGC);
            _propertyName.Encode(xw);
            xw.WriteStartElement("LowerBoundary");
            LeftOp.Encode(xw);
            xw.WriteEndElement();
            xw.WriteStartElement("UpperBoundary");
            RightOp.Encode(xw);
            xw.WriteEndElement();
            xw.WriteEndElement();
        }
    }

    internal class PropertyIsLikeFilter100 : PropertyIsOpFilter100
    {
        internal PropertyIsLikeFilter100(IList<IFilter> args)
            : base("PropertyIsLike", args[0], args[1])
        {
        }

        protected override void ToXml(XmlWriter xw)
        {
            xw.WriteStartElement(Args[0], OGC);
            // Tells the server how to read the pattern: % matches any run of characters, # one
            // character, and ! escapes the next one, so the right operand's literal must be
            // written with these characters.
            xw.WriteAttributeString("wildCard", "%");
            xw.WriteAttributeString("singleChar", "#");
            xw.WriteAttributeString("escapeChar", "!");
            xw.WriteAttributeString("escape", "!");
            LeftOp.Encode(xw);
            RightOp.Encode(xw);
            xw.WriteEndElement();
        }
    }

    internal class FeatureIdFilter100 : OgcFilterBase
    {
        internal FeatureIdFilter100(string id)
            : base(new[] { id })
        {
        }

        protected override void ToXml(XmlWriter xw)
        {
            xw.WriteStartElement("FeatureId", OGC);
            xw.WriteAttributeString("fid", Args[0]);
            xw.WriteEndElement();
        }
    }

    /// <summary>
    /// Keeps the property name as plain text rather than as an IFilter and writes it directly
    /// inside the null test.
    /// </summary>
    internal class PropertyIsNullFilter100 : OgcFilterBase
    {
        internal PropertyIsNullFilter100(string propertyName)
            : base(new[] { propertyName })
        {
        }

        protected override void ToXml(XmlWriter xw)
        {
            xw.WriteStartElement("PropertyIsNull");
            xw.WriteElementString("PropertyName", OGC, Args[0]);
            xw.WriteEndElement();
        }
    }

    internal class PropertyPointFilter100 : OgcFilterBase
    {
        /// <summary>
        /// Args holds geometry name, SRID and the first two entries of points, each formatted with
        /// XmlConvert so the decimal separator does not depend on the current culture; further
        /// entries are ignored.
        /// </summary>
        internal PropertyPointFilter100(WfsFeatureTypeInfo featureTypeInfo, IList<double> points)
            : base(new[] {featureTypeInfo.GeometryName, featureTypeInfo.Srid, XmlConvert.ToString(points[0]), XmlConvert.ToString(points[1])})
        {
        }

        protected override void ToXml(XmlWriter writer)
        {
            writer.WriteStartElement("Equals");
            // A null or empty geometry name leaves out PropertyName, so only the point is written.
            if (!string.IsNullOrEmpty(Args[0]))
            {
                writer.WriteElementString("PropertyName", OGC, Args[0]);
            }
            writer.WriteStartElement("Point", GML);
            writer.WriteAttributeString("srsName", Args[1]);
            // Points 4.5 and 52.1 give the coordinates text 4.5,52.1.
            writer.WriteElementString("coordinates", GML, string.Format("{0},{1}", Args[2], Args[3]));
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
    }

    internal class PropertyBoundsFilter100 : OgcFilterBase
    {
        internal PropertyBoundsFilter100(WfsFeatureTypeInfo featureTypeInfo, IList<double> points)
            : base(new[] { featureTypeInfo.GeometryName, featureTypeInfo.Srid, XmlConvert.ToString(points[0]), XmlConvert.ToString(points[1]), XmlConvert.ToString(points[2]), XmlConvert.ToString(points[3]) })
        {
        }

        protected override void ToXml(XmlWriter writer)
        {
            writer.WriteStartElement("BBOX", OGC);
            if (!string.IsNullOrEmpty(Args[0]))
            {
                writer.WriteElementString("PropertyName", OGC, Args[0]);
            }
            writer.WriteStartElement("Box", GML);
            writer.WriteAttributeString("srsName", Args[1]);
            // The four values become two comma-joined pairs separated by one space: points 1, 2,
            // 3, 4 give 1,2 3,4.
            writer.WriteElementString("coordinates", GML, string.Format("{0},{1} {2},{3}", Args[2], Args[3], Args[4], Args[5]));
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
    }

    internal class PropertyPolygonFilter100 : OgcFilterBase
    {
        /// <summary>
        /// Kept as raw doubles rather than in Args because the count varies; each ToXml formats
        /// them when writing.
        /// </summary>
        protected readonly IList<double> Points;
        internal PropertyPolygonFilter100(WfsFeatureTypeInfo featureTypeInfo, IList<double> points)
            : base(new[] {featureTypeInfo.GeometryName, featureTypeInfo.Srid})
        {
            Points = points;
        }

        protected override void ToXml(XmlWriter writer)
        {
            writer.WriteStartElement("Intersects", OGC);
            if (!string.IsNullOrEmpty(Args[0]))
            {
                writer.WriteElementString("PropertyName", OGC, Args[0]);
            }
            writer.WriteStartElement("Polygon", GML);
            writer.WriteAttributeString("srsName", Args[1]);
            writer.WriteStartElement("outerBoundaryIs", GML);
            writer.WriteStartElement("LinearRing", GML);
            writer.WriteElementString("coordinates", GML, Coordinates().ToString());
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Joins the flat list pairwise into comma tuples separated by single spaces, using
        /// invariant culture: points 1, 2, 3, 4 give 1,2 3,4. The count must be even, since an odd
        /// one puts Points[i + 1] out of range on the last pass; nothing here repeats the first
        /// pair, so closing the ring is left to the list passed in.
        /// </summary>
        private StringBuilder Coordinates()
        {
            var sb = new StringBuilder();
            for (var i = 0; i < Points.Count; i = i + 2)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0},{1}", Points[i], Points[i + 1]);
                if ((i + 2) < Points.Count)
                {
                    sb.Append(" ");
                }
            }
            return sb;
        }
    }

    /// <summary>
    /// Same Intersects test as the base, written in GML 3 form: exterior instead of outerBoundaryIs
    /// and posList instead of coordinates.
    /// </summary>
    internal class PropertyPolygonFilter110 : PropertyPolygonFilter100
    {
        internal PropertyPolygonFilter110(WfsFeatureTypeInfo featureTypeInfo, IList<double> points)
            : base(featureTypeInfo, points)
        {
        }

        protected override void ToXml(XmlWriter writer)
        {
            writer.WriteStartElement("Intersects", OGC);
            if (!string.IsNullOrEmpty(Args[0]))
            {
                writer.WriteElementString("PropertyName", OGC, Args[0]);
            }
            writer.WriteStartElement("Polygon", GML);
            writer.WriteAttributeString("srsName", Args[1]);
            writer.WriteStartElement("exterior", GML);
            writer.WriteStartElement("LinearRing", GML);
            writer.WriteElementString("posList", GML, PosList().ToString());
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Every value is separated by spaces with no tuple commas, and each pair carries its own
        /// leading space, so points 1, 2, 3, 4 give " 1 2 3 4". The even-count rule of Coordinates
        /// applies here too.
        /// </summary>
        private StringBuilder PosList()
        {
            var sb = new StringBuilder();
            for (var i = 0; i < Points.Count; i = i + 2)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, " {0} {1}", Points[i], Points[i + 1]);
            }
            return sb;
        }
    }
}
