/*
 * Runs each MapProvider_OGC job through the public MapProvider_Base calls. These are GetMapImage,
 * GetTileImage, GetMapLegend, GetFeatures through Local.Names, GetConfigHelp and Set. The tests
 * also read the OGCCache.xml that Init writes under TileCacheDirectory. Every provider comes from
 * Local.Provider, with optional config attributes and a directory, and is disposed by a using
 * block. Tests that change the shared Settings.Default or the thread culture put them back in
 * finally, so later tests run with the defaults.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Welririx.GIS;
using Welririx.GIS.MapProvider;
using Xunit;

namespace MapProviderOgc.Tests
{
    /// <summary>
    /// Each job of MapProvider_OGC, called as the host calls it, against the local MapServer.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The extent the server reports in the cache, -100,40 to -99.95,40.05, lies inside this
        /// one.
        /// </summary>
        private static readonly MapExtent All = new MapExtent(-100.01, 39.99, -99.94, 40.06);

        /// <summary>
        /// Init writes the cache file into the provider's TileCacheDirectory, so the file is loaded
        /// from there.
        /// </summary>
        private static XElement Cache(MapProvider_OGC provider)
        {
            return XElement.Load(Path.Combine(provider.TileCacheDirectory, "OGCCache.xml"));
        }

        [Fact]
        public void InitReadsCapabilitiesAndWritesTheCache()
        {
            using (var provider = Local.Provider())
            {
                XElement cache = Cache(provider);
                Assert.Equal("EPSG:4326", (string)cache.Attribute("srs"));
                // The cache keeps its lists as comma-separated attribute text: the spatial
                // operators and the feature type names.
                Assert.Equal("Equals,Disjoint,Touches,Within,Overlaps,Crosses,Intersect,Contains,DWithin,BBOX", (string)cache.Attribute("bufferspatialoperator"));
                Assert.Equal("parcels,hydrants", (string)cache.Attribute("featuretypes"));
                Assert.Equal("<FULLEXTENT minx=\"-100\" miny=\"40\" maxx=\"-99.95\" maxy=\"40.05\" />", cache.Element("FULLEXTENT").ToString());
                Assert.True(provider.IsStateless);
            }
        }

        [Fact]
        public void InitWithinCacheTimeReadsTheCacheAndTheJobsWork()
        {
            string dir = Local.NewDirectory();
            // The first provider writes the cache and is disposed. The featuretypes value is then
            // replaced with a marker, so a cache read can be told apart from a fresh capabilities
            // read. The write time is taken after that edit.
            Local.Provider("wmsversion=\"1.1.1\" wfslatlon=\"0\" cachetime=\"60\"", dir).Dispose();
            string cacheFile = Path.Combine(dir, "OGCCache.xml");
            File.WriteAllText(cacheFile, File.ReadAllText(cacheFile).Replace("featuretypes=\"parcels,hydrants\"", "featuretypes=\"from-cache\""));
            DateTime written = File.GetLastWriteTimeUtc(cacheFile);

            using (var provider = Local.Provider("wmsversion=\"1.1.1\" wfslatlon=\"0\" cachetime=\"60\"", dir))
            {
                Assert.Equal("from-cache", (string)Cache(provider).Attribute("featuretypes"));
                // An unchanged write time shows that Init within cachetime did not rewrite the
                // file.
                Assert.Equal(written, File.GetLastWriteTimeUtc(cacheFile));

                provider.GetMapImage(new[] { "Parcels" }, All, 64, 64, Path.Combine(dir, "map.png"));
                // With createTileDirectory false and a bare path "t", the tile is written as t.png
                // straight into the cache directory.
                provider.GetTileImage("parcels", All, "t", false, 64);
                provider.GetMapLegend(new[] { "Parcels" }, Path.Combine(dir, "legend.png"));
                Assert.True(File.Exists(Path.Combine(dir, "map.png")) && File.Exists(Path.Combine(dir, "t.png")) && File.Exists(Path.Combine(dir, "legend.png")));
                Assert.Equal(new[] { "H-2" }, Local.Names(provider, Queries.Point));
                Assert.Equal(2, provider.GetConfigHelp().Datasets.Count);
            }
        }

        [Fact]
        public void GenerateMapImageDrawsTheDatasetsInTheExtent()
        {
            using (var provider = Local.Provider())
            {
                string file = Path.Combine(provider.TileCacheDirectory, "map.png");
                provider.GetMapImage(new[] { "hydrants", "Parcels" }, All, 300, 200, file);
                using (var map = new Bitmap(file))
                {
                    Assert.Equal(new Size(300, 200), map.Size);
                    Assert.Equal(Color.FromArgb(255, 230, 200, 120), map.GetPixel(236, 157));   // inside Elm Lot
                    Assert.Equal(Color.FromArgb(255, 200, 30, 30), map.GetPixel(214, 143));     // its hydrant, drawn above it
                    // Alpha 0 shows that the map background is left transparent.
                    Assert.Equal(0, map.GetPixel(214, 57).A);                                 // no parcel there
                }
            }
        }

        [Fact]
        public void GenerateTileImageWritesTheTileUnderTheCacheAndRefusesUnknownLayers()
        {
            using (var provider = Local.Provider())
            {
                // The path "7/1/2" with createTileDirectory true gives 7/1/2.png under the cache
                // directory. The folders are made first, and the tile is tileSize pixels square.
                provider.GetTileImage("Parcels", All, Path.Combine("7", "1", "2"), true, 128);
                using (var tile = new Bitmap(Path.Combine(provider.TileCacheDirectory, "7", "1", "2.png")))
                    Assert.Equal(new Size(128, 128), tile.Size);

                // The check runs against known layer names; "roads" is not one of them.
                var error = Assert.Throws<ApplicationException>(() => provider.GetTileImage("roads", All, "r", true, 128));
                Assert.Equal("Invalid layer name: roads", error.Message);
            }
        }

        [Fact]
        public void GenerateMapLegendUsesLegendUrlsThenGetLegendGraphicThenTheTitles()
        {
            // One provider uses the default WMS 1.1.1, the other asks for 1.1.0.
            using (var wms111 = Local.Provider())
            using (var wms110 = Local.Provider("wmsversion=\"1.1.0\" wfslatlon=\"0\""))
            {
                string file = Path.Combine(wms111.TileCacheDirectory, "legend.png");
                wms111.GetMapLegend(new[] { "Parcels", "hydrants" }, file);
                using (var legend = new Bitmap(file))
                {
                    Assert.Equal(new Size(200, 44), legend.Size);                          // the one LegendURL image and its title
                    Assert.Equal(Color.FromArgb(255, 230, 200, 120), legend.GetPixel(20, 20));
                }

                wms111.GetMapLegend(new[] { "hydrants" }, file);                          // no LegendURL: GetLegendGraphic
                using (var legend = new Bitmap(file))
                    Assert.NotEqual(200, legend.Width);

                wms110.GetMapLegend(new[] { "hydrants" }, file);                          // neither: the title alone
                using (var legend = new Bitmap(file))
                    Assert.Equal(new Size(200, 52), legend.Size);
            }
        }

        [Theory]
        [InlineData("1.0.0")]
        [InlineData("1.1.0")]
        public void GetFeaturesAnswersEachQueryType(string wfsVersion)
        {
            // wfslatlon is set to 1 only together with WFS 1.1.0.
            using (var provider = Local.Provider(string.Format("wfsversion=\"{0}\" wfslatlon=\"{1}\"", wfsVersion, wfsVersion == "1.1.0" ? 1 : 0)))
            {
                MapQuery result;
                Assert.Equal(new[] { "Oak Lot", "Oak Park" }, Local.Names(provider, Queries.Extents, out result));
                var geometry = (System.Collections.Generic.List<MapPoint>)result.ResultFeatures[0].Fields.Single(f => f.Name == "msGeometry").FieldValue;
                // The geometry field holds a List<MapPoint>. The polygon comes back as a closed
                // ring, five points with the first repeated.
                Assert.Equal(new[] { -100, 40, -99.98, 40, -99.98, 40.02, -100, 40.02, -100, 40 }, geometry.SelectMany(p => new[] { p.X, p.Y }));
                Assert.DoesNotContain(result.ResultFeatures[0].Fields, f => f.Name == "boundedBy");

                Assert.Equal(new[] { "H-2" }, Local.Names(provider, Queries.Point));
                Assert.Equal(new[] { "H-1" }, Local.Names(provider, Queries.Polygon));
                Assert.Equal(new[] { "Oak Lot", "Oak Park" }, Local.Names(provider, Queries.Filtered));
                Assert.Equal(new[] { "H-1", "H-2" }, Local.Names(provider, Queries.Buffer, out result));
                // A buffer query also returns exactly one overlay, and it is a polygon.
                Assert.Equal(MapFeatureType.Polygon, result.Overlays.Single().FeatureType);
                Assert.DoesNotContain(result.ResultFeatures[0].Fields, f => f.Name == "boundedBy");
            }
        }

        [Fact]
        public void GetFeaturesAppliesEachFilter()
        {
            using (var provider = Local.Provider())
            {
                // The second argument supplies dataset attributes: a DataFilterField and its
                // value, which restrict the hydrants to status active.
                Assert.Equal(new[] { "H-1", "H-3" }, Local.Names(provider, Queries.Hydrants("", "DataFilterField=\"status\" DataFilterValue=\"active\"")));
                Assert.Equal(new[] { "H-2", "H-3" }, Local.Names(provider, Queries.Hydrants("<WhereClause>compkey BETWEEN 202 AND 210</WhereClause>")));
                // The > is escaped as &gt; because the clause sits inside the query's XML.
                Assert.Equal(new[] { "H-3" }, Local.Names(provider, Queries.Hydrants("<WhereClause>compkey &gt; 201 AND NOT (name = 'H-2')</WhereClause>")));
                Assert.Equal(new[] { "H-1", "H-3" }, Local.Names(provider, Queries.Hydrants("<WhereClause>name IN ('H-1', 'H-3', 'H-9')</WhereClause>")));
                // Lower-case and binds tighter than or, so this reads as name = 'H-1' or (compkey
                // BETWEEN 202 AND 210 and NOT status = 'active').
                Assert.Equal(new[] { "H-1", "H-2" }, Local.Names(provider, Queries.Hydrants("<WhereClause>name = 'H-1' or compkey BETWEEN 202 AND 210 and NOT (status = 'active')</WhereClause>")));
                Assert.Equal(new[] { "H-3" }, Local.Names(provider, Queries.Hydrants("<WhereClause>status = 'active' AND name IN ('H-2', 'H-3')</WhereClause>")));
                // One field is typed Feature and carries a feature id. The other has no FieldType,
                // so XmlEnum.Parse reads it as Unknown.
                Assert.Equal(new[] { "H-2", "H-3" }, Local.Names(provider, Queries.Hydrants("<FeatureFilters><Field Name=\"FID\" FieldType=\"Feature\">hydrants.3</Field><Field Name=\"status\">inactive</Field></FeatureFilters>")));

                var error = Assert.Throws<ApplicationException>(() => Local.Names(provider, Queries.Hydrants("<WhereClause>name = = 'H-1'</WhereClause>")));
                // The tokenizer's error reaches the caller of GetFeatures with its message
                // unchanged.
                Assert.Equal("Cannot find a pattern for = 'H-1'", error.Message);
            }
        }

        [Fact]
        public void GetFeaturesUsesGetWhenPostIsSwitchedOff()
        {
            var settings = MapProviderOgc.Properties.Settings.Default;
            // Settings.Default is shared by every test, so the value is put back in finally.
            settings["GetFeaturePreferPost"] = false;
            try
            {
                using (var provider = Local.Provider())
                    Assert.Equal(new[] { "Oak Lot", "Oak Park" }, Local.Names(provider, Queries.Filtered));
            }
            finally
            {
                settings["GetFeaturePreferPost"] = true;
            }
        }

        [Fact]
        public void GetConfigHelpDescribesEachFeatureType()
        {
            using (var provider = Local.Provider())
            {
                MapConfigHelp help = provider.GetConfigHelp();
                var parcels = help.Datasets.Single(d => d.Name == "Parcels");
                // "Parcels" is the mapped dataset id, with its WFS and WMS names beside it.
                // Unmapped hydrants keep their WFS name "ms:hydrants" as Name.
                Assert.Equal(new[] { "ms:parcels", "parcels", "fid", "compkey" }, new[] { parcels.WfsFeatureTypeName, parcels.WmsLayerName, parcels.FeatureID, parcels.DataLink });
                // The geometry field is listed first in AllFields.
                Assert.Equal(new[] { "msGeometry", "fid", "compkey", "name", "zone", "area" }, parcels.AllFields);
                var hydrants = help.Datasets.Single(d => d.Name == "ms:hydrants");
                Assert.Equal(new[] { "msGeometry", "fid", "compkey", "name", "status" }, hydrants.AllFields);
                // OtherInfo is XML text holding two capabilities URLs built like BeginQuery's, so
                // each "&" appears as &amp;.
                Assert.Equal("<WMS_Capabilities_URL>" + Local.Url + "SERVICE=WMS&amp;REQUEST=GetCapabilities&amp;VERSION=1.1.1&amp;</WMS_Capabilities_URL>"
                             + "<WFS_Capabilities_URL>" + Local.Url + "SERVICE=WFS&amp;REQUEST=GetCapabilities&amp;VERSION=1.0.0&amp;</WFS_Capabilities_URL>", help.OtherInfo);
                Assert.Equal(new[] { -100.01, 39.99, -99.94, 40.06 }, new[] { help.FullExtent.Min.X, help.FullExtent.Min.Y, help.FullExtent.Max.X, help.FullExtent.Max.Y });
            }
        }

        [Fact]
        public void InitGetFeaturesAndGetConfigHelpReadTheServersNumbersUnderACommaDecimalCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma. The server's numbers must still read correctly,
            // as the cache, hydrant and extent checks below show.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var provider = Local.Provider())
                {
                    Assert.Equal("<FULLEXTENT minx=\"-100\" miny=\"40\" maxx=\"-99.95\" maxy=\"40.05\" />", Cache(provider).Element("FULLEXTENT").ToString());
                    MapQuery result;
                    Local.Names(provider, Queries.Point, out result);
                    MapPoint hydrant = ((System.Collections.Generic.List<MapPoint>)result.ResultFeatures[0].Fields.Single(f => f.Name == "msGeometry").FieldValue)[0];
                    Assert.Equal(new[] { -99.96, 40.01 }, new[] { hydrant.X, hydrant.Y });
                    MapExtent extent = provider.GetConfigHelp().FullExtent;
                    Assert.Equal(new[] { -100.01, 39.99, -99.94, 40.06 }, new[] { extent.Min.X, extent.Min.Y, extent.Max.X, extent.Max.Y });
                }
            }
            finally
            {
                // The previous culture is put back even if an assertion fails.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void RefreshServiceCapabilitiesRewritesTheCache()
        {
            using (var provider = Local.Provider())
            {
                File.Delete(Path.Combine(provider.TileCacheDirectory, "OGCCache.xml"));
                // Set reaches the provider through OnSet. With the cache file deleted, a rewritten
                // file shows that the refresh ran.
                provider.Set("RefreshServiceCapabilities", true);
                Assert.Equal("parcels,hydrants", (string)Cache(provider).Attribute("featuretypes"));
            }
        }
    }
}
