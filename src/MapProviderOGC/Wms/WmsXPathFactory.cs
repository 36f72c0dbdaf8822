/*
 * Chooses the XPath table for a WMS version. Each newer table is a subclass that starts from its
 * predecessor's entries and overwrites only what changed. 1.1.0 renames the request elements and
 * moves the Get URL to an xlink:href, 1.1.1 adds nothing, and 1.3.0 reads SRS from CRS and boxes
 * from EX_GeographicBoundingBox. Bounding-box keys are registered with a PostProcessorHandler that
 * turns the selected node into one comma-separated string.
 */
using System;
using System.Linq;
using System.Xml;

namespace Dorveren.GIS.OGC.Wms
{
	internal static class WmsXPathFactory
	{
		internal static OgcXPath GetXPath(string version, string dialect)
		{
			switch (version)
			{
				case "1.0.0":
					return new WmsXPath100(dialect);
				case "1.1.0":
					return new WmsXPath110(dialect);
				case "1.1.1":
					return new WmsXPath111(dialect);
				case "1.3.0":
					return new WmsXPath130(dialect);
			}
			// Any other version, including null, throws.
			throw new ApplicationException(string.Format("Unsupported WMS version: {0}", version));
		}

		private class WmsXPath100 : OgcXPath
		{
			internal WmsXPath100(string dialect) : base(dialect)
			{
				PostProcessorHandler bboxPostProcessor = (n, nsmgr) =>
				{
					// Prefers LatLonBoundingBox, then any BoundingBox carrying an SRS attribute;
					// returns null when neither exists.
					XmlNode bboxNode = n.SelectSingleNode("sm:LatLonBoundingBox", nsmgr);
					if (bboxNode == null)
					{
						bboxNode = n.SelectSingleNode("sm:BoundingBox[@SRS]", nsmgr);
					}
					if (bboxNode == null)
					{
						return null;
					}
					string[] tags = "minx,miny,maxx,maxy".Split(',');
					// Yields minx,miny,maxx,maxy, e.g. "-10,40,5,55"; a missing attribute throws.
					string[] values = tags.Select(tag => bboxNode.Attributes[tag].Value).ToArray();
					return string.Join(",", values);
				};
				Xpaths["Layer/Name"] = "sm:Name";
				Xpaths["Layer/Title"] = "sm:Title";
				Xpaths["Layer/SRS"] = "sm:SRS";
				Xpaths["Layer/Style"] = "sm:Style/sm:LegendURL/sm:OnlineResource/@xlink:href";
				// The XPath "." selects the layer node itself.
				Register("Layer/BBOX", ".", bboxPostProcessor);
				Xpaths["GetMap"] = "sm:Capability/sm:Request/sm:Map";
				Xpaths["GetLegendGraphic"] = "sm:Capability/sm:Request/sm:LegendGraphic";
				Xpaths["GetCapabilities"] = "sm:Capability/sm:Request/sm:Capabilities";
				Xpaths["GetFeatureInfo"] = "sm:Capability/sm:Request/sm:FeatureInfo";
				Xpaths["DCPType/Get"] = "sm:DCPType/sm:HTTP/sm:Get/@sm:onlineResource";
				Register("BBOX", "sm:Capability/sm:Layer", bboxPostProcessor);
			}
		}

		private class WmsXPath110 : WmsXPath100
		{
			internal WmsXPath110(string dialect) : base(dialect)
			{
				Xpaths["GetMap"] = "sm:Capability/sm:Request/sm:GetMap";
				Xpaths["GetLegendGraphic"] = "sm:Capability/sm:Request/sm:GetLegendGraphic";
				Xpaths["GetCapabilities"] = "sm:Capability/sm:Request/sm:GetCapabilities";
				Xpaths["GetFeatureInfo"] = "sm:Capability/sm:Request/sm:GetFeatureInfo";
				Xpaths["DCPType/Get"] = "sm:DCPType/sm:HTTP/sm:Get/sm:OnlineResource/@xlink:href";
			}
		}

		private class WmsXPath111 : WmsXPath110
		{
			internal WmsXPath111(string dialect) : base(dialect)
			{
			}
		}

		private class WmsXPath130 : WmsXPath111
		{
			internal WmsXPath130(string dialect) : base(dialect)
			{
				PostProcessorHandler bboxPostProcessor = (n, nsmgr) =>
				{
					// Reads four child elements in west, south, east, north order, matching the
					// minx,miny,maxx,maxy order of the 1.0.0 handler; a missing child throws.
					string[] tags = "sm:westBoundLongitude,sm:southBoundLatitude,sm:eastBoundLongitude,sm:northBoundLatitude".Split(',');
					var values = tags.Select(tag => n.SelectSingleNode(tag, nsmgr).InnerText);
					return string.Join(",", values);
				};
				Xpaths["Layer/SRS"] = "sm:CRS";
				Register("Layer/BBOX", "sm:EX_GeographicBoundingBox", bboxPostProcessor);
				Register("BBOX", "sm:Capability/sm:Layer/sm:EX_GeographicBoundingBox", bboxPostProcessor);
			}
		}
	}
}
