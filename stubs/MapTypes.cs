// Stand-in for the Welririx GIS host's map types: results, extents, queries and their features, config help.
// A MapQuery travels as plain XML (ToXML/FromXML), with its result features and their fields.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Welririx.GIS.MapProvider
{
    public enum MapQueryType { Extents, Point, DataMemberPolygon, Filtered, Buffer }

    public enum MapFeatureType { Unknown, Point, Line, Polygon }

    public enum MapFieldType { Unknown, Feature }

    internal static class XmlEnum
    {
        /// <summary>
        /// The enum member an attribute names; Unknown when it is missing.
        /// </summary>
        internal static T Parse<T>(XElement e, string name)
        {
            return (T)Enum.Parse(typeof(T), (string)e.Attribute(name) ?? "Unknown");
        }
    }

    public class MapResult
    {
        public List<string> Messages = new List<string>();

        public static MapResult operator +(MapResult a, MapResult b)
        {
            var result = new MapResult();
            result.Messages.AddRange(a.Messages.Concat(b.Messages));
            return result;
        }
    }

    public class MapPoint
    {
        public double X;
        public double Y;

        public MapPoint()
        {
        }

        public MapPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        internal XElement ToXElement()
        {
            return new XElement("Point", new XAttribute("x", X), new XAttribute("y", Y));
        }

        internal static MapPoint FromXElement(XElement e)
        {
            return new MapPoint((double)e.Attribute("x"), (double)e.Attribute("y"));
        }
    }

    public class MapExtent
    {
        public MapPoint Min = new MapPoint();
        public MapPoint Max = new MapPoint();

        public MapExtent()
        {
        }

        public MapExtent(double minX, double minY, double maxX, double maxY)
        {
            Min = new MapPoint(minX, minY);
            Max = new MapPoint(maxX, maxY);
        }

        public MapExtent(string minX, string minY, string maxX, string maxY)
            : this(double.Parse(minX, CultureInfo.InvariantCulture), double.Parse(minY, CultureInfo.InvariantCulture),
                   double.Parse(maxX, CultureInfo.InvariantCulture), double.Parse(maxY, CultureInfo.InvariantCulture))
        {
        }

        /// <summary>
        /// Grows the extent so that it holds each of the points.
        /// </summary>
        public void IncludePoints(IList<MapPoint> points)
        {
            foreach (var p in points)
            {
                Min.X = Math.Min(Min.X, p.X);
                Min.Y = Math.Min(Min.Y, p.Y);
                Max.X = Math.Max(Max.X, p.X);
                Max.Y = Math.Max(Max.Y, p.Y);
            }
        }

        public string ToXML(string name)
        {
            return ToXElement(name).ToString();
        }

        public void FromXML(string xml)
        {
            FromXElement(XElement.Parse(xml));
        }

        internal XElement ToXElement(string name)
        {
            return new XElement(name, new XAttribute("minx", Min.X), new XAttribute("miny", Min.Y),
                                new XAttribute("maxx", Max.X), new XAttribute("maxy", Max.Y));
        }

        internal void FromXElement(XElement e)
        {
            Min = new MapPoint((double)e.Attribute("minx"), (double)e.Attribute("miny"));
            Max = new MapPoint((double)e.Attribute("maxx"), (double)e.Attribute("maxy"));
        }
    }

    public class MapDataset
    {
        public string Name;
        public string GeometryField;
        public string DataFilterField = "";
        public string DataFilterValue;

        internal XElement ToXElement(string name)
        {
            return new XElement(name, new XAttribute("Name", Name ?? ""), new XAttribute("GeometryField", GeometryField ?? ""),
                                new XAttribute("DataFilterField", DataFilterField), new XAttribute("DataFilterValue", DataFilterValue ?? ""));
        }

        internal static MapDataset FromXElement(XElement e)
        {
            return new MapDataset
            {
                Name = (string)e.Attribute("Name"),
                GeometryField = (string)e.Attribute("GeometryField"),
                DataFilterField = (string)e.Attribute("DataFilterField") ?? "",
                DataFilterValue = (string)e.Attribute("DataFilterValue")
            };
        }
    }

    public class MapField
    {
        public string Name;
        public object FieldValue;
        public MapFieldType FieldType;

        internal XElement ToXElement()
        {
            var points = FieldValue as IEnumerable<MapPoint>;
            return new XElement("Field", new XAttribute("Name", Name), new XAttribute("FieldType", FieldType),
                                points != null ? (object)points.Select(p => p.ToXElement()) : FieldValue);
        }

        internal static MapField FromXElement(XElement e)
        {
            var points = e.Elements("Point").Select(MapPoint.FromXElement).ToList();
            return new MapField
            {
                Name = (string)e.Attribute("Name"),
                FieldType = XmlEnum.Parse<MapFieldType>(e, "FieldType"),
                FieldValue = points.Any() ? (object)points : e.Value
            };
        }
    }

    public class MapFeature
    {
        public MapFeatureType FeatureType;
        public string Layer;
        public List<MapField> Fields = new List<MapField>();
    }

    public class MapOverlay
    {
        public MapFeatureType FeatureType;
        public List<MapPoint> Points = new List<MapPoint>();
    }

    public class MapQuery
    {
        public MapQueryType QueryType;
        public MapExtent Extent = new MapExtent();
        public MapDataset FeatureDataset = new MapDataset();
        public MapDataset BufferSource = new MapDataset();
        public double BufferDistance;
        public int MaxFeatureCount = 1000;
        public string WhereClause = "";
        public List<string> GetFields = new List<string>();
        public List<string> ExcludeFields = new List<string>();
        public List<MapField> FeatureFilters = new List<MapField>();
        public List<MapOverlay> Overlays = new List<MapOverlay>();
        public List<MapFeature> ResultFeatures = new List<MapFeature>();

        public void FromXML(string xml)
        {
            XElement e = XElement.Parse(xml);
            QueryType = (MapQueryType)Enum.Parse(typeof(MapQueryType), (string)e.Attribute("QueryType"));
            BufferDistance = (double?)e.Attribute("BufferDistance") ?? 0;
            MaxFeatureCount = (int?)e.Attribute("MaxFeatureCount") ?? MaxFeatureCount;
            WhereClause = (string)e.Element("WhereClause") ?? "";
            if (e.Element("Extent") != null)
                Extent.FromXElement(e.Element("Extent"));
            if (e.Element("FeatureDataset") != null)
                FeatureDataset = MapDataset.FromXElement(e.Element("FeatureDataset"));
            if (e.Element("BufferSource") != null)
                BufferSource = MapDataset.FromXElement(e.Element("BufferSource"));
            GetFields = e.Elements("GetFields").Elements("Field").Select(f => f.Value).ToList();
            ExcludeFields = e.Elements("ExcludeFields").Elements("Field").Select(f => f.Value).ToList();
            FeatureFilters = e.Elements("FeatureFilters").Elements("Field").Select(MapField.FromXElement).ToList();
            Overlays = e.Elements("Overlays").Elements("Overlay").Select(o => new MapOverlay
            {
                FeatureType = XmlEnum.Parse<MapFeatureType>(o, "FeatureType"),
                Points = o.Elements("Point").Select(MapPoint.FromXElement).ToList()
            }).ToList();
            ResultFeatures = e.Elements("ResultFeatures").Elements("Feature").Select(f => new MapFeature
            {
                FeatureType = XmlEnum.Parse<MapFeatureType>(f, "FeatureType"),
                Layer = (string)f.Attribute("Layer"),
                Fields = f.Elements("Field").Select(MapField.FromXElement).ToList()
            }).ToList();
        }

        public string ToXML()
        {
            return new XElement("MapQuery",
                new XAttribute("QueryType", QueryType),
                new XAttribute("BufferDistance", BufferDistance),
                new XAttribute("MaxFeatureCount", MaxFeatureCount),
                new XElement("WhereClause", WhereClause),
                Extent.ToXElement("Extent"),
                FeatureDataset.ToXElement("FeatureDataset"),
                BufferSource.ToXElement("BufferSource"),
                new XElement("GetFields", GetFields.Select(f => new XElement("Field", f))),
                new XElement("ExcludeFields", ExcludeFields.Select(f => new XElement("Field", f))),
                new XElement("FeatureFilters", FeatureFilters.Select(f => f.ToXElement())),
                new XElement("Overlays", Overlays.Select(o => new XElement("Overlay", new XAttribute("FeatureType", o.FeatureType),
                                                                              o.Points.Select(p => p.ToXElement())))),
                new XElement("ResultFeatures", ResultFeatures.Select(f => new XElement("Feature",
                    new XAttribute("FeatureType", f.FeatureType), new XAttribute("Layer", f.Layer ?? ""),
                    f.Fields.Select(field => field.ToXElement()))))).ToString();
        }
    }

    public class MapConfigHelp
    {
        public MapResult Result;
        public List<MapConfigHelpDataset> Datasets = new List<MapConfigHelpDataset>();
        public string OtherInfo;
        public MapExtent FullExtent;

        public class MapConfigHelpDataset
        {
            public string Name;
            public string WfsFeatureTypeName;
            public string WmsLayerName;
            public string FeatureID;
            public string Geometry;
            public string DataLink;
            public MapFeatureType FeatureType;
            public List<string> AllFields;
        }
    }
}
