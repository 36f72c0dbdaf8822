/*
 * Initializes WFS and WMS clients against the running local server at each protocol version. The
 * tests then check the capability values that GetValue returns and the parsed layer tree. Canned
 * FeatureCollection responses go through GetFeatureInfo to show how each version's GML bounds are
 * read. GetMap URLs are built from layers, an image size and a box, including the 1.3.0 axis
 * order.
 */
using System.Drawing;
using System.Linq;
using System.Xml;
using Dorveren.GIS.OGC.Wfs;
using Dorveren.GIS.OGC.Wms;
using Xunit;

namespace MapProviderOgc.Tests
{
    /// <summary>
    /// The WFS and WMS clients initialized against the local MapServer, read through each version's XPaths.
    /// </summary>
    public class XPathTests
    {
        /// <summary>
        /// Two boxes, parcels then hydrants, each as minx,miny,maxx,maxy with six decimals;
        /// GetValue joins the values of both feature types with commas.
        /// </summary>
        private const string Extents = "-100.000000,40.000000,-99.950000,40.050000,-99.990000,40.010000,-99.960000,40.040000";

        private static WmsClient Wms(string version)
        {
            var wms = new WmsClient(Local.Url, 10000, null);
            wms.Initialize(version);
            return wms;
        }

        private static WfsClient.WfsFeatureInfo FeatureInfo(WfsClient wfs, string response)
        {
            var doc = new XmlDocument();
            // LoadXml throws on malformed text before GetFeatureInfo is reached.
            doc.LoadXml(response);
            return wfs.GetFeatureInfo(doc);
        }

        [Fact]
        public void Wfs100()
        {
            WfsClient wfs = Local.WfsClient("1.0.0");
            Assert.Equal("1.0.0", wfs.WfsVersion);
            Assert.Equal("parcels,hydrants", wfs.GetValue("FeatureTypeName"));
            Assert.Equal("EPSG:4326,EPSG:4326", wfs.GetValue("SRS"));
            Assert.Equal(Extents, wfs.GetValue("BBOX"));
            // The 1.0.0 server lists "Intersect" and no Beyond, while 1.1.0 lists "Intersects" and
            // Beyond.
            Assert.Equal("Equals,Disjoint,Touches,Within,Overlaps,Crosses,Intersect,Contains,DWithin,BBOX", wfs.GetValue("SpatialOps"));
            Assert.Equal("LessThan,GreaterThan,LessThanEqualTo,GreaterThanEqualTo,EqualTo,NotEqualTo,Like,Between", wfs.GetValue("ComparisonOps"));
            Assert.Equal(Local.Url, wfs.GetValue("GetFeature/Post"));

            var features = FeatureInfo(wfs, "<wfs:FeatureCollection xmlns:wfs=\"http://www.opengis.net/wfs\" xmlns:gml=\"http://www.opengis.net/gml\" xmlns:ms=\"urn:ms\">"
                         + "<gml:boundedBy><gml:Box><gml:coordinates>1,2 3,4</gml:coordinates></gml:Box></gml:boundedBy>"
                         + "<gml:featureMember><ms:parcels fid=\"parcels.1\"><ms:name>Oak Lot</ms:name></ms:parcels></gml:featureMember></wfs:FeatureCollection>");
            // The 1.0.0 gml:Box coordinates "1,2 3,4" become Bounds [1, 2, 3, 4].
            Assert.Equal(new double[] { 1, 2, 3, 4 }, features.Bounds);
            // The feature's fid attribute is reported as a key beside its prefixed child elements.
            Assert.Equal(new[] { "fid=parcels.1", "ms:name=Oak Lot" }, features.Features.Single().Select(f => f.Key + "=" + f.Value));
        }

        [Fact]
        public void Wfs110()
        {
            WfsClient wfs = Local.WfsClient("1.1.0");
            Assert.Equal("1.1.0", wfs.WfsVersion);
            Assert.Equal("MapProviderOgc local server", wfs.GetValue("Service/Title"));
            Assert.Equal("EPSG:4326,EPSG:4326", wfs.GetValue("SRS"));
            Assert.Equal(Extents, wfs.GetValue("BBOX"));
            Assert.Equal("Equals,Disjoint,Touches,Within,Overlaps,Crosses,Intersects,Contains,DWithin,Beyond,BBOX", wfs.GetValue("SpatialOps"));
            Assert.Equal(Local.Url, wfs.GetValue("GetFeature/Post"));
            Assert.Equal(Local.Url, wfs.GetValue("POSTXML"));
            // The 1.1.0 Envelope gives the same bounds from space-separated lowerCorner "1 2" and
            // upperCorner "3 4".
            Assert.Equal(new double[] { 1, 2, 3, 4 }, FeatureInfo(wfs, "<wfs:FeatureCollection xmlns:wfs=\"http://www.opengis.net/wfs\" xmlns:gml=\"http://www.opengis.net/gml\">"
                + "<gml:boundedBy><gml:Envelope><gml:lowerCorner>1 2</gml:lowerCorner><gml:upperCorner>3 4</gml:upperCorner></gml:Envelope></gml:boundedBy></wfs:FeatureCollection>").Bounds);
        }

        [Fact]
        public void Wms111()
        {
            WmsClient wms = Wms("1.1.1");
            Assert.Equal("mapproviderogc", wms.Layer.Name);
            Assert.Equal(new[] { "parcels", "hydrants" }, wms.Layer.ChildLayers.Select(l => l.Name));
            var parcels = wms.Layer.ChildLayers[0];
            Assert.Equal("Parcels", parcels.Title);
            Assert.Equal(new[] { -100, 40, -99.95, 40.05 }, parcels.BoundingBox);
            Assert.Contains("request=GetLegendGraphic&layer=parcels", parcels.Style.LegendUrl.OnlineResource.OnlineResource);
            // hydrants has no style in the capabilities, so Style is null, not empty.
            Assert.Null(wms.Layer.ChildLayers[1].Style);
            Assert.True(wms.SupportsRequestCapability("GetLegendGraphic"));
            // LAYERS lists the layers in reverse child order (hydrants before parcels), STYLES is
            // left empty, and the box values are printed as given.
            Assert.Equal(Local.Url + "SERVICE=WMS&REQUEST=GetMap&VERSION=1.1.1&WIDTH=10&HEIGHT=20&FORMAT=image/png&TRANSPARENT=TRUE&SRS=EPSG:4326&BBOX=1,2,3,4.5&LAYERS=hydrants,parcels&STYLES=",
                         wms.GetMapInfoUrl(wms.Layer.ChildLayers, new Size(10, 20), new[] { 1, 2, 3, 4.5 }).ToString());
        }

        [Fact]
        public void Wms130SwapsTheAxesOfGeographicCrs()
        {
            WmsClient wms = Wms("1.3.0");
            Assert.Equal("1.3.0", wms.WmsVersion);
            // BoundingBox stays in lon/lat order in 1.3.0, the same as in 1.1.1.
            Assert.Equal(new[] { -100, 40, -99.95, 40.05 }, wms.Layer.ChildLayers[0].BoundingBox);
            // Only the 1.1.1 capabilities advertise GetLegendGraphic.
            Assert.False(wms.SupportsRequestCapability("GetLegendGraphic"));
            var parcels = wms.Layer.ChildLayers.Take(1);
            // For EPSG:4326, 1.3.0 uses CRS and swaps each x/y pair: 1,2,3,4.5 becomes 2,1,4.5,3.
            // Passing EPSG:3857 leaves the box in its given order.
            Assert.EndsWith("&CRS=EPSG:4326&BBOX=2,1,4.5,3&LAYERS=parcels&STYLES=", wms.GetMapInfoUrl(parcels, new Size(10, 20), new[] { 1, 2, 3, 4.5 }).ToString());
            Assert.EndsWith("&CRS=EPSG:3857&BBOX=1,2,3,4.5&LAYERS=parcels&STYLES=", wms.GetMapInfoUrl(parcels, new Size(10, 20), new[] { 1, 2, 3, 4.5 }, "EPSG:3857").ToString());
        }
    }
}
