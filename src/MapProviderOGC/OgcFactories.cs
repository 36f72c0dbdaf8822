/*
 * Builds the version-specific pieces used to query a WFS service: filter factories that produce
 * IFilter objects, and XPath tables that pull values out of capabilities and feature responses. A
 * caller passes a version string to WfsFilterFactoryFactory.GetFactory or WfsXPathFactory.GetXPath
 * and then uses only the returned object. The filter factories form a chain in which 1.1.0
 * overrides two spatial filters of 1.0.0, and 1.1.1 and 2.0.0 inherit 1.1.0 unchanged. The XPath
 * classes fill a keyed table in their constructors, and the 1.1.0 table starts from the 1.0.0
 * entries and replaces most of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Dorveren.GIS.OGC.Wfs
{
    using System.Diagnostics.CodeAnalysis;

    // ReSharper disable once InconsistentNaming
    public class WfsFeatureTypeInfo
    {
        /// <summary>
        /// The name, geometry property name and SRID of one feature type. They are set once in the
        /// constructor and handed unchanged to the point, bounds and polygon filter constructors.
        /// </summary>
        internal readonly string Name;
        internal readonly string GeometryName;
        internal readonly string Srid;

        public WfsFeatureTypeInfo(string name, string geometryName, string srid)
        {
            this.Name = name;
            this.GeometryName = geometryName;
            this.Srid = srid;
        }
    }

    /// <summary>
    /// Chooses a filter factory by WFS version. Each filter factory holds no state, so GetFactory
    /// returns a new instance on every call.
    /// </summary>
    public static class WfsFilterFactoryFactory
    {
        public static WfsFilterFactory GetFactory(string version)
        {
            // The comparison is exact and ordinal, so "1.1" or " 1.1.0" match no case and fall
            // through to the 1.1.0 default below.
            switch (version)
            {
                case "1.0.0":
                    return new WfsFilterFactory100();
                case "1.1.0":
                    return new WfsFilterFactory110();
                // The 1.1.1 and 2.0.0 factories add no overrides, so they build exactly the same
                // filters as 1.1.0.
                case "1.1.1":
                    return new WfsFilterFactory111();
                case "2.0.0":
                    return new WfsFilterFactory200();
            }
            // An unknown or null version does not throw here, unlike WfsXPathFactory.GetXPath, and
            // quietly gets 1.1.0 filters.
            return new WfsFilterFactory110();
        }

        /// <summary>
        /// Abstract factory for filter objects. Callers build filter trees through these methods so
        /// that the version-specific filter classes stay hidden behind IFilter.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
        public abstract class WfsFilterFactory
        {
            public abstract IFilter FeatureFilter(string fid);

            public abstract IFilter PropertyFilter(string propertyName);
            public abstract IFilter LiteralFilter(string arg);
            public abstract IFilter PropertyIsEqualToFilter(string propertyName, string arg);
            public abstract IFilter PropertyIsNotEqualToFilter(string propertyName, string arg);
            public abstract IFilter PropertyIsLessThanOrEqualToFilter(string propertyName, string arg);
            public abstract IFilter PropertyIsGreaterThanOrEqualToFilter(string propertyName, string arg);

            /// <summary>
            /// The overloads that take a list expect already built operand filters, such as a
            /// PropertyFilter and a LiteralFilter, in operand order.
            /// </summary>
            public abstract IFilter PropertyIsEqualToFilter(IList<IFilter> ops);
            public abstract IFilter PropertyIsNotEqualToFilter(IList<IFilter> ops);
            public abstract IFilter PropertyIsLessThanFilter(IList<IFilter> ops);
            public abstract IFilter PropertyIsLessThanOrEqualToFilter(IList<IFilter> ops);
            public abstract IFilter PropertyIsGreaterThanFilter(IList<IFilter> ops);
            public abstract IFilter PropertyIsGreaterThanOrEqualToFilter(IList<IFilter> ops);
            public abstract IFilter PropertyIsLikeFilter(string propertyName, string arg);
            public abstract IFilter PropertyIsBetweenFilter(string propertyName, string lower, string upper);

            /// <summary>
            /// The spatial filters take a flat list of doubles and the feature type whose geometry
            /// name and SRID the filter classes use.
            /// </summary>
            public abstract IFilter PropertyPointFilter(WfsFeatureTypeInfo featureInfo, IList<double> points);
            public abstract IFilter PropertyBoundsFilter(WfsFeatureTypeInfo featureTypeInfo, IList<double> points);
            public abstract IFilter PropertyPolygonFilter(WfsFeatureTypeInfo featureTypeInfo, IList<double> points);

            /// <summary>
            /// Combines child filters under one logical junctor given by name, such as "And".
            /// </summary>
            public abstract IFilter FilterCollection(IEnumerable<IFilter> filters, string junctor);

            /// <summary>
            /// Turns a textual clause into a filter tree built by this factory.
            /// </summary>
            public abstract IFilter Parse(string clause);
        }

        /// <summary>
        /// The base implementation: every method wraps its arguments in the matching 1.0.0 filter
        /// class.
        /// </summary>
        internal class WfsFilterFactory100 : WfsFilterFactory
        {
            public override IFilter FeatureFilter(string fid)
            {
                return new PropertyFeatureFilter100(fid);
            }

            /// <summary>
            /// Only ops[0] and ops[1] are used. With three operands the third is dropped, and with
            /// fewer than two the list indexer throws before any filter is built.
            /// </summary>
            public override IFilter PropertyIsEqualToFilter(IList<IFilter> ops)
            {
                return new PropertyIsEqualToFilter100(new[] { ops[0], ops[1] });
            }
            public override IFilter PropertyIsNotEqualToFilter(IList<IFilter> ops)
            {
                return new PropertyIsNotEqualToFilter100(new[] { ops[0], ops[1] });
            }
            public override IFilter PropertyIsLessThanFilter(IList<IFilter> ops)
            {
                return new PropertyIsLessThanFilter100(new[] { ops[0], ops[1] });
            }
            public override IFilter PropertyIsLessThanOrEqualToFilter(IList<IFilter> ops)
            {
                return new PropertyIsLessThanOrEqualToFilter100(new[] { ops[0], ops[1] });
            }
            public override IFilter PropertyIsGreaterThanFilter(IList<IFilter> ops)
            {
                return new PropertyIsGreaterThanFilter100(new[] { ops[0], ops[1] });
            }
            public override IFilter PropertyIsGreaterThanOrEqualToFilter(IList<IFilter> ops)
            {
                return new PropertyIsGreaterThanOrEqualToFilter100(new[] { ops[0], ops[1] });
            }

            public override IFilter PropertyFilter(string propertyName)
            {
                return new PropertyFilter100(propertyName);
            }
            public override IFilter LiteralFilter(string arg)
            {
                return new LiteralFilter100(arg);
            }

            /// <summary>
            /// The string overloads build the operands themselves: the property name becomes a
            /// PropertyFilter100 placed first, and the value becomes a LiteralFilter100 placed
            /// second. For example, ("NAME", "Main") gives an equality filter with children
            /// [PropertyFilter100("NAME"), LiteralFilter100("Main")].
            /// </summary>
            public override IFilter PropertyIsEqualToFilter(string propertyName, string arg)
            {
                return new PropertyIsEqualToFilter100(new IFilter[] { new PropertyFilter100(propertyName), new LiteralFilter100(arg) });
            }
            public override IFilter PropertyIsNotEqualToFilter(string propertyName, string arg)
            {
                return new PropertyIsNotEqualToFilter100(new IFilter[] { new PropertyFilter100(propertyName), new LiteralFilter100(arg) });
            }
            public override IFilter PropertyIsLessThanOrEqualToFilter(string propertyName, string arg)
            {
                return new PropertyIsLessThanOrEqualToFilter100(new IFilter[] { new PropertyFilter100(propertyName), new LiteralFilter100(arg) });
            }
            public override IFilter PropertyIsGreaterThanOrEqualToFilter(string propertyName, string arg)
            {
                return new PropertyIsGreaterThanOrEqualToFilter100(new IFilter[] { new PropertyFilter100(propertyName), new LiteralFilter100(arg) });
            }
            public override IFilter PropertyIsLikeFilter(string propertyName, string arg)
            {
                return new PropertyIsLikeFilter100(new IFilter[] { new PropertyFilter100(propertyName), new LiteralFilter100(arg) });
            }

            /// <summary>
            /// The children are in the order property, lower bound, upper bound. The filter class
            /// reads them by position, so this order matters.
            /// </summary>
            public override IFilter PropertyIsBetweenFilter(string propertyName, string lower, string upper)
            {
                return new PropertyIsBetweenFilter100(new IFilter[] { new PropertyFilter100(propertyName), new LiteralFilter100(lower), new LiteralFilter100(upper) });
            }
            public override IFilter PropertyPointFilter(WfsFeatureTypeInfo featureTypeInfo, IList<double> points)
            {
                return new PropertyPointFilter100(featureTypeInfo, points);
            }
            public override IFilter PropertyBoundsFilter(WfsFeatureTypeInfo featureTypeInfo, IList<double> points)
            {
                return new PropertyBoundsFilter100(featureTypeInfo, points);
            }
            public override IFilter PropertyPolygonFilter(WfsFeatureTypeInfo featureTypeInfo, IList<double> points)
            {
                return new PropertyPolygonFilter100(featureTypeInfo, points);
            }

            /// <summary>
            /// The junctor name is parsed case-insensitively, so "or", "OR" and "Or" are the same.
            /// A null, empty or unrecognised name does not fail and falls back to And.
            /// </summary>
            public override IFilter FilterCollection(IEnumerable<IFilter> filters, string junctor)
            {
                FilterCollection100.JunctorEnum enJunctor;
                if (!Enum.TryParse(junctor, true, out enJunctor))
                {
                    enJunctor = FilterCollection100.JunctorEnum.And;
                }
                return new FilterCollection100(filters, enJunctor);
            }
            /// <summary>
            /// The parser gets this factory and not a fixed version, so a clause parsed through a
            /// 1.1.0 factory builds its bounds and polygon filters with the 1.1.0 overrides.
            /// </summary>
            public override IFilter Parse(string clause)
            {
                FilterParser100 parser = new FilterParser100(clause);
                return parser.Parse(this);
            }
        }

        /// <summary>
        /// Changes only the bounding box and polygon encodings. All comparison, literal, collection
        /// and parse behaviour is inherited from 1.0.0.
        /// </summary>
        internal class WfsFilterFactory110 : WfsFilterFactory100
        {
            /// <summary>
            /// The 1.1.0 bounds filter class is declared nested inside FilterCollection100, so it
            /// is reached through that type.
            /// </summary>
            public override IFilter PropertyBoundsFilter(WfsFeatureTypeInfo featureTypeInfo, IList<double> points)
            {
                return new FilterCollection100.PropertyBoundsFilter110(featureTypeInfo, points);
            }
            public override IFilter PropertyPolygonFilter(WfsFeatureTypeInfo featureTypeInfo, IList<double> points)
            {
                return new PropertyPolygonFilter110(featureTypeInfo, points);
            }
        }

        /// <summary>
        /// No overrides: behaves exactly like the 1.1.0 factory.
        /// </summary>
        internal class WfsFilterFactory111 : WfsFilterFactory110
        {
        }

        internal class WfsFilterFactory200 : WfsFilterFactory111
        {
        }
    }

    /// <summary>
    /// Picks the table of XPath expressions that matches a WFS version. The table maps fixed keys,
    /// such as "GetFeature/Get" or "BBOX", to paths and optional post-processors, so callers look
    /// values up by key whatever the response schema.
    /// </summary>
    internal class WfsXPathFactory
    {
        public WfsXPathFactory()
        {
        }

        /// <summary>
        /// The dialect is passed through to the table. The 1.0.0 table uses it to accept a variant
        /// element name in the spatial capabilities.
        /// </summary>
        internal static OgcXPath GetXPath(string version, String dialect)
        {
            OgcXPath xpath;
            switch (version)
            {
                case "1.0.0":
                    xpath = new WfsXPath100(dialect);
                    break;
                case "1.1.0":
                    xpath = new WfsXPath110(dialect);
                    break;
                // Only "1.0.0" and "1.1.0" are accepted. Any other value, including 1.1.1 and
                // 2.0.0, throws ApplicationException, even though the filter factory accepts those
                // versions.
                default:
                    throw new ApplicationException(string.Format("Unsupported WFS version: {0}", version));
            }

            return xpath;
        }

        // Version 1.0.0
        private class WfsXPath100 : OgcXPath
        {
            /// <summary>
            /// Fills the 1.0.0 table. Plain entries hold just a path. Entries made with Register
            /// also carry a post-processor that receives the matched node and the namespace manager
            /// and returns the final string.
            /// </summary>
            [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "POST", Justification = "Known spelling")]
            [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "GET", Justification = "Known spelling")]
            internal WfsXPath100(string dialect) : base(dialect)
            {
                // These paths use the wfs prefix and have no leading slash, so they must resolve
                // relative to the capabilities element with a namespace manager that defines wfs,
                // ogc and gml.
                Xpaths["Service/Name"] = "wfs:Service/wfs:Name";
                Xpaths["Service/Title"] = "wfs:Service/wfs:Title";
                Xpaths["Service/Abstract"] = "wfs:Service/wfs:Abstract";

                // In 1.0.0, service endpoints are the onlineResource attribute of the DCPType HTTP
                // Get and Post elements.
                Xpaths["DescribeFeatureType/Post"] = "wfs:Capability/wfs:Request/wfs:DescribeFeatureType/wfs:DCPType/wfs:HTTP/wfs:Post/@onlineResource";
                Xpaths["DescribeFeatureType/Get"] = "wfs:Capability/wfs:Request/wfs:DescribeFeatureType/wfs:DCPType/wfs:HTTP/wfs:Get/@onlineResource";
                Xpaths["GetFeature/Post"] = "wfs:Capability/wfs:Request/wfs:GetFeature/wfs:DCPType/wfs:HTTP/wfs:Post/@onlineResource";
                Xpaths["GetFeature/Get"] = "wfs:Capability/wfs:Request/wfs:GetFeature/wfs:DCPType/wfs:HTTP/wfs:Get/@onlineResource";

                Xpaths["SRS"] = "wfs:FeatureTypeList/wfs:FeatureType/wfs:SRS";

                // The four attributes are read in the order minx, miny, maxx, maxy and joined with
                // commas. For example, minx="1" miny="2" maxx="3" maxy="4" gives "1,2,3,4". The
                // attribute selects run without the namespace manager because these attributes
                // have no prefix.
                Register("BBOX", "wfs:FeatureTypeList/wfs:FeatureType/wfs:LatLongBoundingBox", 
                    (n, nsmgr) =>
                {
                    var tags = "@minx,@miny,@maxx,@maxy".Split(',');
                    var values = tags.Select(tag => n.SelectSingleNode(tag).InnerText).ToArray();
                    return string.Join(",", values);
                });
                Xpaths["FeatureTypeName"] = "wfs:FeatureTypeList/wfs:FeatureType/wfs:Name";

                const string spatialOps = "SpatialOps";
                const string filterSpatialCaps = "ogc:Filter_Capabilities/ogc:Spatial_Capabilities";
                // Collects the local names of the children of the spatial operators element into a
                // comma list. For example, children BBOX and Intersect give "BBOX,Intersect".
                var spatialProcessor = new PostProcessorHandler(
                    (n, nsmgr) =>
                        {
                            var ops = new List<string>();
                            var spatialOperators = n.SelectSingleNode("ogc:Spatial_Operators", nsmgr);
                            // Only the "bentley" dialect also accepts the element name without the
                            // underscore, and only when the underscored name is absent.
                            if (spatialOperators == null && this.Dialect == "bentley")
                            {
                                spatialOperators = n.SelectSingleNode("ogc:SpatialOperators", nsmgr);
                            }
                            if (spatialOperators != null)
                            {
                                ops.AddRange(from XmlNode childNode in spatialOperators.ChildNodes select childNode.LocalName);
                            }
                            // When neither element is found, the result is an empty string rather
                            // than null.
                            return string.Join(",", ops.ToArray());
                        });
                Register(spatialOps, filterSpatialCaps, spatialProcessor);

                const string xpathComparisonOps = "ogc:Filter_Capabilities/ogc:Scalar_Capabilities/ogc:Comparison_Operators";
                // Builds a comma list of comparison operator names from the children of
                // Comparison_Operators.
                Register("ComparisonOps", xpathComparisonOps,
                         (n, nsmgr) =>
                             {
                                 List<string> ops = new List<string>();
                                 foreach (XmlNode node in n.ChildNodes)
                                 {
                                     var localName = node.LocalName;
                                     // A Simple_Comparisons child stands for six operators, which
                                     // are added under fixed names. Every other child, such as
                                     // Like or Between, is added under its own local name. For
                                     // example, Simple_Comparisons plus Like gives the six names
                                     // followed by "Like".
                                     if (localName == "Simple_Comparisons")
                                     {
                                         ops.Add("LessThan");
                                         ops.Add("GreaterThan");
                                         ops.Add("LessThanEqualTo");
                                         ops.Add("GreaterThanEqualTo");
                                         ops.Add("EqualTo");
                                         ops.Add("NotEqualTo");
                                     }
                                     else
                                     {
                                         ops.Add(localName);
                                     }
                                 }
                                 return string.Join(",", ops.ToArray());
                             });

                // The text of gml:coordinates separates corners with a space and values with a
                // comma, so replacing the spaces gives a flat list. For example, "1,2 3,4" becomes
                // "1,2,3,4".
                Register("ENVELOPE", "gml:boundedBy/gml:Box/gml:coordinates", (n, nsmgr) => n.InnerText.Replace(' ', ','));

                // Both the singular and the plural member element names are kept, so a caller can
                // look for either in a feature collection.
                Xpaths["FEATUREMEMBER"] = "gml:featureMember";
                Xpaths["FEATUREMEMBERS"] = "gml:featureMembers";
            }
        }

        // Version 1.1.0
        private class WfsXPath110 : WfsXPath100
        {
            [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
            [SuppressMessage("Microsoft.Usage", "CA2249:ConsiderUsingStringEndsWith", MessageId = "System.String.IndexOf", Justification = "Need to check any occurence")]
            [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "POST", Justification = "Known spelling")]
            [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "XML", Justification = "Known spelling")]
            [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "SOAP", Justification = "Known spelling")]
            [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", MessageId = "URN", Justification = "Wishing to store all defined capability strings here")]
            internal WfsXPath110(string dialect) : base(dialect)
            {
                // The base constructor runs first and fills the 1.0.0 table. Each assignment below
                // then replaces a key. FeatureTypeName, FEATUREMEMBER and FEATUREMEMBERS are not
                // reassigned, so they keep their 1.0.0 paths.
                Xpaths["Service/Name"] = "ows:ServiceIdentification/ows:Name";
                Xpaths["Service/Title"] = "ows:ServiceIdentification/ows:Title";
                Xpaths["Service/Abstract"] = "ows:ServiceIdentification/ows:Abstract";

                // In 1.1.0, endpoints live under ows:OperationsMetadata and are selected by the
                // operation's name attribute. The URL is in xlink:href, so the namespace manager
                // must also define the ows and xlink prefixes.
                Xpaths["DescribeFeatureType/Post"] = "ows:OperationsMetadata/ows:Operation[@name='DescribeFeatureType']/ows:DCP/ows:HTTP/ows:Post/@xlink:href";
                Xpaths["DescribeFeatureType/Get"] = "ows:OperationsMetadata/ows:Operation[@name='DescribeFeatureType']/ows:DCP/ows:HTTP/ows:Get/@xlink:href";
                Xpaths["GetFeature/Post"] = "ows:OperationsMetadata/ows:Operation[@name='GetFeature']/ows:DCP/ows:HTTP/ows:Post/@xlink:href";
                Xpaths["GetFeature/Get"] = "ows:OperationsMetadata/ows:Operation[@name='GetFeature']/ows:DCP/ows:HTTP/ows:Get/@xlink:href";

                const string spatialOps = "SpatialOps";
                const string filterSpatialOps = "ogc:Filter_Capabilities/ogc:Spatial_Capabilities/ogc:SpatialOperators/ogc:SpatialOperator/@name";
                // The path already selects each operator's name attribute, so the post-processor
                // only returns the attribute value.
                Register(spatialOps, filterSpatialOps, (n, _) => n.Value);

                const string postXml = "POSTXML";
                const string xPathPostXml = "ows:OperationsMetadata/ows:Operation[@name='DescribeFeatureType']/ows:DCP/ows:HTTP/ows:Post";
                // Returns the DescribeFeatureType POST URL unless its constraint says SOAP. A
                // constraint of "XML", any other value or no constraint at all gives the href, and
                // "SOAP" gives null, so a caller must handle a null result.
                var postXmlProcessor = new PostProcessorHandler(
                    (n, nsmgr) =>
                        {
                            var constraint = n.SelectSingleNode("ows:Constraint/ows:Value", nsmgr);
                            var href = n.SelectSingleNode("@xlink:href", nsmgr).Value;
                            if (constraint != null)
                            {
                                switch (constraint.InnerText)
                                {
                                    case "XML":
                                        return href;
                                    case "SOAP":
                                        return null;
                                }
                            }
                            return href;
                        });
                Register(postXml, xPathPostXml, postXmlProcessor);

                // WFSv1.1 BBOX capability query returns something that looks like this...
                // <ows:WGS84BoundingBox><ows:LowerCorner>145.00965 13.23487</ows:LowerCorner><ows:UpperCorner>145.42092 13.616193</ows:UpperCorner></ows:WGS84BoundingBox>
                // We want to transform into a CSV List of coordinates in format - {minx},{miny},{maxx},{maxy}
                const string srsName = "SRS";
                // DefaultSRS in 1.1.0 may be a URN or a plain code, and the post-processor
                // normalises it to the EPSG:code form.
                const string srsXPath = "wfs:FeatureTypeList/wfs:FeatureType/wfs:DefaultSRS";
                var srsProcessor = new PostProcessorHandler(
                    (n, _) =>
                    {
                        var val = n.InnerText;
                        // The substring starts at the last colon and keeps it. For example,
                        // "urn:ogc:def:crs:EPSG::4326" becomes "EPSG" + ":4326", which is
                        // "EPSG:4326", while "EPSG:4326" stays unchanged. A value without "EPSG:"
                        // is only trimmed.
                        return (-1 < val.IndexOf("EPSG:", StringComparison.InvariantCulture)) ? ("EPSG" + val.Substring(val.LastIndexOf(':')).Trim()) : val.Trim();
                    });
                Register(srsName, srsXPath, srsProcessor);

                // The two helpers split a space-separated corner: getFirst takes the text before
                // the first space, and getSecond takes the text after the last space. For example,
                // "145.00965 13.23487" gives "145.00965" and "13.23487". With three values,
                // getSecond returns the third.
                PostProcessorHandler getFirst = (n, nsmgr) =>
                    {
                        var f = n.InnerText;
                        return f.Substring(0, f.IndexOf(' ')).Trim();
                    };
                PostProcessorHandler getSecond = (n, _) =>
                    {
                        var f = n.InnerText;
                        return f.Substring(1 + f.LastIndexOf(' ')).Trim();
                    };
                // Reads the lower and upper corners and emits them in the same minx,miny,maxx,maxy
                // order as the 1.0.0 BBOX entry, so callers parse both versions the same way.
                Register("BBOX", "wfs:FeatureTypeList/wfs:FeatureType/ows:WGS84BoundingBox",
                                         (n, nsmgr) =>
                         {
                             var lc = n.SelectSingleNode("ows:LowerCorner", nsmgr);
                             var minX = getFirst(lc, nsmgr);
                             var minY = getSecond(lc, nsmgr);
                             var up = n.SelectSingleNode("ows:UpperCorner", nsmgr);
                             var maxX = getFirst(up, nsmgr);
                             var maxY = getSecond(up, nsmgr);
                             return string.Format("{0},{1},{2},{3}", minX, minY, maxX, maxY);
                         });


                // Applies the same corner splitting to a GML envelope, which uses lowerCorner and
                // upperCorner in the gml namespace. For example, "0 0" and "10 5" give "0,0,10,5".
                Register("ENVELOPE", "gml:boundedBy/gml:Envelope",
                         (n, nsmgr) =>
                             {
                                 var lc = n.SelectSingleNode("gml:lowerCorner", nsmgr);
                                 var minX = getFirst(lc, nsmgr);
                                 var minY = getSecond(lc, nsmgr);
                                 var up = n.SelectSingleNode("gml:upperCorner", nsmgr);
                                 var maxX = getFirst(up, nsmgr);
                                 var maxY = getSecond(up, nsmgr);
                                 return string.Format("{0},{1},{2},{3}", minX, minY, maxX, maxY);
                             });

                const string xpathComparisonOps = "ogc:Filter_Capabilities/ogc:Scalar_Capabilities/ogc:ComparisonOperators";
                // In 1.1.0, each ComparisonOperator child holds the operator name as text. The
                // post-processor joins the names as written, without the Simple_Comparisons
                // expansion used for 1.0.0.
                Register("ComparisonOps", xpathComparisonOps,
                         (n, nsmgr) =>
                             {
                                 var ops = new List<string>();
                                 foreach (XmlNode node in n.ChildNodes)
                                 {
                                     ops.Add(node.InnerText);
                                 }
                                 return string.Join(",", ops.ToArray());
                             });
            }
        }
    }
}
