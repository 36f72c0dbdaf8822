/*
 * Serves map images, tiles, legends and feature queries from OGC WMS and WFS services through the
 * MapProvider_Base interface. Init reads the server config, then either reloads a fresh XML cache
 * of WFS capability data (SRS, spatial operators, feature type names, full extent) or fetches that
 * data from the services and writes the cache. Both paths build the WMS and WFS clients in
 * SetupServices, and every later call reaches them through _cache. Image, tile and legend requests
 * resolve dataset names to WMS layers and save what the service returns. GetFeatures builds an OGC
 * filter from the query's attribute and spatial parts, sends it by GET or POST, and turns the WFS
 * response into MapFeatures; buffer queries first buffer each overlay and run one polygon query
 * per buffer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using IGeometry = NetTopologySuite.Geometries.Geometry;
using Welririx.GIS.MapProvider;
using NetTopologySuite.Geometries;
using Dorveren.GIS.OGC;
using Dorveren.GIS.OGC.Wfs;
using WfsFilterFactory = Dorveren.GIS.OGC.Wfs.WfsFilterFactoryFactory.WfsFilterFactory;
using Dorveren.GIS.OGC.Wms;
using MapProviderOgc;
using WmsServerLayer = Dorveren.GIS.OGC.Wms.WmsClient.WmsServerLayer;
using WmsMapInfo = Dorveren.GIS.OGC.Wms.WmsClient.WmsMapInfo;
using WfsFeatureInfo = Dorveren.GIS.OGC.Wfs.WfsClient.WfsFeatureInfo;

namespace Welririx.GIS
{
    /// <summary>
    /// Per-request methods read the shared _cache and _serverConfig set up by Init, so Init must
    /// complete before any image, legend or feature call.
    /// </summary>
    public class MapProvider_OGC : MapProvider_Base
    {
        #region OGCCache

        /// <summary>
        /// Keeps capability data that survives restarts in an XML file, alongside the live WMS and
        /// WFS clients and the credentials. The clients and credentials are not written to the
        /// file; SetupServices rebuilds the clients on every Init.
        /// </summary>
        class OGCCache
        {
            /// <summary>
            /// Lock object for Save. C# interns string literals, so every OGCCache instance in the
            /// process shares this one lock and concurrent saves write the file one at a time.
            /// </summary>
            private const string SaveLock = "Save Lock";

            /// <summary>
            /// Spatial reference code sent with every GetMap and GetFeature request. It comes from
            /// the config, or else from the first SRS the WFS advertises.
            /// </summary>
            internal string Srs = "";
            /// <summary>
            /// Names of the spatial operators the WFS supports; GetGeometryClause checks this list
            /// for bbox and intersects. Stored in the file as one comma-joined attribute.
            /// </summary>
            public String[] BufferSpatialOperators;
            public List<String> FeatureTypes = new List<string>();
            public MapExtent FullExtent = new MapExtent();
            /// <summary>
            /// Load sets this before parsing and clears it on any failure, so Init can tell whether
            /// it still has to query the services.
            /// </summary>
            public bool IsLoaded = false;

            private readonly string _cacheFile;

            internal System.Net.ICredentials Credentials { get; set; }
            public OGCCache(string cacheFile)
            {
                _cacheFile = cacheFile;
            }

            internal WmsClient WmsHelper { get; set; }
            internal WfsClient WfsHelper { get; set; }

            /// <summary>
            /// True only when the cache file exists and was written less than cacheTime minutes
            /// ago. For example, with cacheTime 60 a file written 59.5 minutes ago is valid and one
            /// written 60 minutes ago is not; a cacheTime of zero or less always gives false.
            /// </summary>
            public bool IsValid(Int32 cacheTime)
            {
                Boolean ret = false;

                if (File.Exists(_cacheFile))
                {
                    FileInfo cache = new FileInfo(_cacheFile);
                    // LastWriteTime is local time, so it is compared with DateTime.Now rather than
                    // UTC.
                    if ((DateTime.Now - cache.LastWriteTime).TotalMinutes < cacheTime)
                        ret = true;
                }
               
                return ret;
            }

            /// <summary>
            /// Builds the whole XML document in memory first and only then writes it under the
            /// lock, so the lock covers just the file write. Any exception is traced and swallowed,
            /// and the provider keeps running on its in-memory data.
            /// </summary>
            public void Save(string fileName)
            {
                try
                {
                    StringBuilder sb = new StringBuilder();
                    StringWriter sw = new StringWriter(sb);
                    XmlTextWriter xtw = new XmlTextWriter(sw);

                    xtw.WriteStartElement("OGC_CACHE");
                    xtw.WriteAttributeString("srs", this.Srs);
                    // Operators are joined with commas here and split on commas in Load, so
                    // operator names must not contain commas.
                    xtw.WriteAttributeString("bufferspatialoperator", string.Join(",", this.BufferSpatialOperators));

                    // Same comma join as the operators, done by hand; Load splits it back into
                    // FeatureTypes.
                    string featureTypes = "";
                    foreach (string featureType in this.FeatureTypes)
                    {
                        if (featureTypes != "")
                            featureTypes += ",";
                        featureTypes += featureType;
                    }
                    xtw.WriteAttributeString("featuretypes", featureTypes);

                    // The extent goes in as a raw child element named FULLEXTENT, which Load looks
                    // up by that name.
                    xtw.WriteRaw(this.FullExtent.ToXML("FULLEXTENT"));
                    
                    xtw.WriteEndElement();

                    lock (SaveLock)
                    {
                        // Now save it to disk
                        using (TextWriter tw = new StreamWriter(fileName))
                        {
                            tw.WriteLine(sb.ToString());
                            tw.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only traced, so the caller cannot tell that the file was not
                    // written.
                    System.Diagnostics.Trace.TraceError(ex.Message);
                }
            }

            /// <summary>
            /// Reads the file written by Save back into the fields. IsLoaded is set first and reset
            /// in the catch, so any IO or parse error leaves it false and makes Init fetch
            /// capabilities from the services. Fields assigned before a failure keep their new
            /// values.
            /// </summary>
            public void Load()
            {
                this.IsLoaded = true;
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(_cacheFile);

                    // Cached Attributes
                    this.Srs = XmlUtils.ExtractAttributeValueAsString(xmlDoc.DocumentElement, "OGCCache.Load", null, "srs", false);
                    // Split on commas to mirror the join in Save.
                    this.BufferSpatialOperators = XmlUtils.ExtractAttributeValueAsString(xmlDoc.DocumentElement, "OGCCache.Load", null, "bufferspatialoperator", false).Split(new Char[] { ',' });
                    string featureTypes = XmlUtils.ExtractAttributeValueAsString(xmlDoc.DocumentElement, "OGCCache.Load", null, "featuretypes", false);
                    this.FeatureTypes = new List<string>(featureTypes.Split(new Char[] { ',' }));
                    // FULLEXTENT is optional; when the node is missing the extent keeps its
                    // default value.
                    XmlNode fullExtentNode = XmlUtils.GetNode(xmlDoc.DocumentElement, "OGCCache.Load", "FULLEXTENT", false);
                    if (fullExtentNode != null)
                        this.FullExtent.FromXML(fullExtentNode.OuterXml);
                }
                catch (Exception ex)
                {
                    this.IsLoaded = false;
                    System.Diagnostics.Trace.TraceError(ex.Message);
                }
            }
        }
        #endregion

        /// <summary>
        /// Both fields are replaced on each Init and read by every other method without locking.
        /// </summary>
        private OGCCache _cache;
        private ServerConfig_OGC _serverConfig;

        public override bool IsStateless
        {
            // The provider reports that it holds no per-request state between calls.
            get { return true; }
        }

        #region Dispose
        /// <summary>
        /// No resources are released here; the clients held in _cache are left as they are.
        /// </summary>
        public override void Dispose() {}
        #endregion

        #region Relative path to cache file
        /// <summary>
        /// The cache file sits in the tile cache directory, so providers that share that directory
        /// also share one cache file.
        /// </summary>
        string OGCCacheFile
        {
            get
            {
                return Path.Combine(TileCacheDirectory, "OGCCache.xml");
            }
        }
        #endregion

        #region Init
        /// <summary>
        /// Loads the config, then tries the disk cache if the file is younger than CacheTime. If
        /// the file is stale or fails to load, capabilities are fetched from the services and
        /// saved. Either branch ends with new WMS and WFS clients, because those exist only in
        /// memory.
        /// </summary>
        public override MapResult Init(string serverConfigFile)
        {
            MapResult mapResult = new MapResult();
            //Make sure this code can only be run one at a time. If multiple clusters
            //are starting up at the same time, we dont want to load and cache the
            //same file multiple times.
            lock ("MapProvider_OGC.Init")
            {
                // The surrounding lock is on an interned string literal, so it is shared by all
                // instances in the process and Init calls run one at a time.
                _serverConfig = new ServerConfig_OGC(serverConfigFile);

                //Cache data from the OGC client (based on a webcall)
                _cache = new OGCCache(this.OGCCacheFile);
                // Credentials are copied onto the cache because SetupServices passes them to both
                // clients.
                _cache.Credentials = _serverConfig.Credentials;

                //Check to see if the cachefile is fresh enough. If not, then
                //invalidate the data.
                if (_cache.IsValid(_serverConfig.CacheTime))
                {
                    _cache.Load();
                }

                //Load either from cache or by hitting the OGC source
                //Its still possible for this to fail even if we have a cache
                if (!_cache.IsLoaded)
                {
                    // Cache miss or failed load: this path builds the clients itself and merges
                    // its warnings into mapResult with +=.
                    mapResult += LoadAndCacheCapabilities();
                }
                else
                {
                    // Cache hit: only the persisted fields came from disk, so the clients still
                    // have to be built here.
                    SetupServices();
                }
            }

            return mapResult;
        }
        #endregion

        #region GenerateMapImage

        /// <summary>
        /// Called to generate the map image.
        /// </summary>
        /// <param name="datasets">The datasets to be displayed.</param>
        /// <param name="imageExtent">The extent of the image.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <param name="filePath">The file path.</param>
        /// <returns>Returns any warning information.</returns>
        protected override MapResult GenerateMapImage(String[] datasets, MapExtent imageExtent, Int32 width, Int32 height, String filePath)
        {
            // Maps each dataset to its WMS name through the config, finds matching layers anywhere
            // in the layer tree, and saves one GetMap response covering all of them to filePath.
            // Datasets with no matching layer are left out of the request without a warning.
            MapResult mapResult = new MapResult();

            //Figure out all the layer names to put into the query
            WmsClient wms = _cache.WmsHelper;
            var foundLayers = MatchDatasetNameToLayerName(GetAllLayers(wms.Layer), datasets.Select(d => _serverConfig.GetWmsName(d)));

            //Create an OGC GetMapInfoUrl from the inf file name and extents
            var mapInfoUrl = wms.GetMapInfoUrl(foundLayers, new Size(width, height), new double[] { imageExtent.Min.X, imageExtent.Min.Y, imageExtent.Max.X, imageExtent.Max.Y }, _cache.Srs).ToString();
            // The URL built above passes the bounding box as minX, minY, maxX, maxY in the cached
            // SRS.
            WmsMapInfo mapInfo = wms.GetMapInfo(mapInfoUrl);
            mapInfo.Save(filePath);

            return mapResult;
        }

        #endregion

        #region Helper methods
        /// <summary>
        /// Lazily yields, in dataset order, the first layer that matches each dataset after its
        /// namespace prefix is stripped. It tries an exact Name first, then a Name ending in "/"
        /// plus the dataset, then an exact Title. For example, "ns:Roads" becomes "Roads" and
        /// matches a layer named "base/Roads" when no layer is named "Roads". A dataset listed
        /// twice yields the same layer twice.
        /// </summary>
        private static IEnumerable<WmsServerLayer> MatchDatasetNameToLayerName(IEnumerable<WmsServerLayer> layers, IEnumerable<string> datasets)
        {
            foreach (string dataset in datasets)
            {
                var d = StripOffNamespacePrefix(dataset);
                // layers is the GetAllLayers iterator, so each FirstOrDefault walks the layer tree
                // again from the root.
                var layer = layers.FirstOrDefault(l => l.Name.Equals(d)) ??  // First try to match exactly
                            layers.FirstOrDefault(l => l.Name.EndsWith("/" + d)) ??  // Try scenario where we just used the layer name without path
                            layers.FirstOrDefault(l => l.Title.Equals(d));  //Ina case ArcObjects map server where name is empty but Title equals name!

                if (layer != null) yield return layer;
            }
        }

        /// <summary>
        /// Depth-first, pre-order walk: the layer itself, then each child subtree in order. Because
        /// it is an iterator, the tree is walked again every time the result is enumerated.
        /// </summary>
        private static IEnumerable<WmsServerLayer> GetAllLayers(WmsServerLayer layer)
        {
            yield return layer;
            foreach (var childLayer in layer.ChildLayers.SelectMany(GetAllLayers))
                yield return childLayer;
        }
        #endregion

        #region GenerateTileImage

        /// <summary>
        /// Called to generate each tile. Each tile request is for one layer.
        /// </summary>
        /// <param name="dataset">The dataset to be displayed.</param>
        /// <param name="imageExtent">The extent of the tile.</param>
        /// <param name="tileImagePath">The filename of the tile.</param>
        /// <param name="createTileDirectory">If true, you must create the local directory for the file.</param>
        /// <param name="tileSize">A limited number of tile sizes are supported by a provider.</param>
        /// <returns>Returns any warning information.</returns>
        protected override MapResult GenerateTileImage(String dataset, MapExtent imageExtent, String tileImagePath, Boolean createTileDirectory, Int32 tileSize)
        {
            // Unlike GenerateMapImage, the dataset is compared directly with layer Name or Title,
            // without config mapping or prefix stripping. Every matching layer is requested in one
            // square tile of tileSize pixels, and no match throws.
            MapResult mapResult = new MapResult();

            if (createTileDirectory)
                CreateFileDirectory(tileImagePath);

            WmsClient wms = _cache.WmsHelper;
            var foundLayers = from l in GetAllLayers(wms.Layer) where l.Name == dataset || l.Title == dataset select l;
            // Materialises the query once so that the emptiness check and the URL builder do not
            // each walk the tree again.
            var wmsServerLayers = foundLayers as WmsServerLayer[] ?? foundLayers.ToArray();
            if (wmsServerLayers.FirstOrDefault() == null)
            {
                throw new ApplicationException(String.Format("Invalid layer name: {0}", dataset));
            }

            //Create an OGC GetMapInfoUrl from the inf file name and extents
            StringBuilder url = wms.GetMapInfoUrl(wmsServerLayers, new Size(tileSize, tileSize), new double[] { imageExtent.Min.X, imageExtent.Min.Y, imageExtent.Max.X, imageExtent.Max.Y }, _cache.Srs);
            WmsMapInfo mapInfo = wms.GetMapInfo(url.ToString());
            // The tile is saved under TileCacheDirectory as tileImagePath plus "." plus
            // TileExtension; for example, "tile_1" with "png" gives "tile_1.png" in that
            // directory.
            mapInfo.Save(Path.Combine(TileCacheDirectory, String.Format("{0}.{1}", tileImagePath, TileExtension)));

            return mapResult;
        }
        #endregion

        #region GenerateMapLegend
        /// <summary>
        /// Lets the WMS client render the legend for the config's WMS names and writes it as PNG;
        /// the using block disposes the image after the save.
        /// </summary>
        protected override MapResult GenerateMapLegend(String[] datasets, String legendPath)
        {
            MapResult mapResult = new MapResult();

            WmsClient wms = _cache.WmsHelper;
            Image image = wms.GenerateMapLegend(datasets.Select(d => _serverConfig.GetWmsName(d)));
            using (image) image.Save(legendPath, System.Drawing.Imaging.ImageFormat.Png);
            return mapResult;
        }
        #endregion

        #region GetFeatures

        /// <summary>
        /// Returns all the features within the query.Extent parameter.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <returns>Returns any warning information.</returns>
        public override MapResult GetFeatures(ref string query)
        {
            // The query arrives as XML, is parsed, gets its ResultFeatures filled, and is
            // serialized back into the same ref string. Callers read the features from query,
            // while the MapResult carries only warnings. Buffer queries take the multi-query path;
            // every other type goes straight to ProcessGetFeatures, where unsupported types throw.
            MapResult mapResult = new MapResult();

            MapQuery mapQuery = new MapQuery();
            mapQuery.FromXML(query);

            // The axis-order flag comes from the WFS client, which SetupServices set from the
            // config's WFSLatLon.
            bool reverseLatLon = _cache.WfsHelper.WfsLatLon;

            if(mapQuery.QueryType == MapQueryType.Buffer)
                mapResult += ProcessBufferGetFeatures(mapQuery, reverseLatLon);
            else
                mapResult += ProcessGetFeatures(mapQuery, reverseLatLon);

            query = mapQuery.ToXML();

            return mapResult;
        }
        #endregion

        #region GetConfigHelp
        public override MapConfigHelp GetConfigHelp()
        {
            // Builds a starting configuration from live service metadata: one dataset entry per
            // WFS feature type, the two capabilities URLs, and a full extent that is the union of
            // every four-value layer bounding box in the WMS tree.
            MapConfigHelp mapConfigHelp = new MapConfigHelp();
            MapResult mapResult = new MapResult();

            // Supporting OGC
            WmsClient wms = _cache.WmsHelper;
            WfsClient wfs = _cache.WfsHelper;

            // An application setting decides whether DescribeFeatureType is sent by POST.
            IDictionary<string, IDictionary<string, string>> featureTypeInfo = wfs.GetFeatureTypeInfo(MapProviderOgc.Properties.Settings.Default.DescribeFeatureTypePreferPost);

            // Best guess as to which are the required feature column aliases
            String[] linkFields = "compkey,prclkey,addrkey,propkey".Split(',');
            // Field names are matched case-insensitively against these lists, and the first
            // matching field in dictionary order becomes FeatureID or DataLink. With no match,
            // FirstOrDefault returns a default KeyValuePair, so its Key is null.
            String[] fidFields = "fid,featureid".Split(',');

            foreach (String datasetName in featureTypeInfo.Keys)
            {
                // Feature type names are mapped back to dataset names and then forward again, so
                // each entry shows the dataset name together with the WFS and WMS names the config
                // resolves for it.
                String name = _serverConfig.FromWfsName(datasetName);
                IDictionary<string, string> fieldInfo = featureTypeInfo[datasetName];

                MapConfigHelp.MapConfigHelpDataset mapConfigHelpDataset = new MapConfigHelp.MapConfigHelpDataset()
                    {
                        Name = name,
                        WfsFeatureTypeName = _serverConfig.GetWfsName(name),
                        WmsLayerName = _serverConfig.GetWmsName(name),
                        FeatureID = fieldInfo.FirstOrDefault(k => fidFields.Contains(k.Key, StringComparer.InvariantCultureIgnoreCase)).Key,     // Attempt to guess as to which is the feature id field
                        Geometry = "",
                        DataLink = fieldInfo.FirstOrDefault(k => linkFields.Contains(k.Key, StringComparer.InvariantCultureIgnoreCase)).Key,       // Attempt to guess as to which is one of the link fields
                        FeatureType = MapFeatureType.Unknown,
                        AllFields = fieldInfo.Keys.ToList()
                    };

                // Reassigned on every pass and again after the loop, so only the final assignment
                // of mapResult remains.
                mapConfigHelp.Result = new MapResult();
                mapConfigHelp.Datasets.Add(mapConfigHelpDataset);
            }
            
            // Driving information - list leftover OGC properties for the provider
            var sb = new StringBuilder();
            // OtherInfo becomes an XML fragment of two sibling elements with no root element.
            using (var sw = new StringWriter(sb))
            using (var xtw = new System.Xml.XmlTextWriter(sw))
            {
                xtw.WriteElementString("WMS_Capabilities_URL", wms.GetCapabilitiesUrl().ToString());
                xtw.WriteElementString("WFS_Capabilities_URL", wfs.GetCapabilitiesUrl().ToString());
            }
            mapConfigHelp.OtherInfo = sb.ToString();

            {
                // Full Extent
                var boxes = (from n in GetAllLayers(wms.Layer) select n.BoundingBox into box
                    where 4 == box.Count()
                    select box).ToArray();

                // The extent starts inverted, with Min at MaxValue and Max at MinValue, so the
                // first box sets every side. For example, boxes [0,0,10,10] and [5,-2,20,8] give
                // Min (0,-2) and Max (20,10). With no boxes, FullExtent keeps whatever
                // MapConfigHelp gave it.
                if (0 < boxes.Length)
                {
                    mapConfigHelp.FullExtent = new MapExtent(
                        Double.MaxValue,
                        Double.MaxValue,
                        Double.MinValue,
                        Double.MinValue);

                    foreach (var n in boxes)
                    {
                        mapConfigHelp.FullExtent.Min.X = Math.Min(mapConfigHelp.FullExtent.Min.X, n[0]);
                        mapConfigHelp.FullExtent.Min.Y = Math.Min(mapConfigHelp.FullExtent.Min.Y, n[1]);
                        mapConfigHelp.FullExtent.Max.X = Math.Max(mapConfigHelp.FullExtent.Max.X, n[2]);
                        mapConfigHelp.FullExtent.Max.Y = Math.Max(mapConfigHelp.FullExtent.Max.Y, n[3]);
                    }
                }
            }

            mapConfigHelp.Result = mapResult;
            return mapConfigHelp;
        }
        #endregion

        #region RefreshCache
        /// <summary>
        /// Fetches the capabilities again, rebuilds both clients and rewrites the cache file
        /// whatever the cache's age; the returned MapResult is discarded.
        /// </summary>
        void RefreshCache()
        {
            LoadAndCacheCapabilities();
        }
        #endregion

        #region ProcessGetFeatures

        /// <summary>
        /// This query searches by table name and can search any table in the dataset.
        /// For example, to display location inspections, you would search with DataMember = public_works_services.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="reverseLatLon">indicates that the LatLons need to be reversed</param>
        /// <returns>Returns any warning information.</returns>
        private MapResult ProcessGetFeatures(MapQuery query, Boolean reverseLatLon)
        {
            // Joins the attribute filter and the geometry filter with "and", chooses GET or POST
            // from what the WFS capabilities list and the preference setting, and appends the
            // parsed features to query.ResultFeatures.
            MapResult result = new MapResult();

            // Can be switched off if you have trouble with POST requests.
            bool preferPost = MapProviderOgc.Properties.Settings.Default.GetFeaturePreferPost;
            // A method counts as supported when the WFS capabilities give a non-empty value for
            // GetFeature/Get or GetFeature/Post.
            bool supportsGet = !string.IsNullOrEmpty(_cache.WfsHelper.GetValue("GetFeature/Get"));
            bool supportsPost = !string.IsNullOrEmpty(_cache.WfsHelper.GetValue("GetFeature/Post"));

            // When both methods are supported, the setting decides: true gives POST and false
            // gives GET. When only one is supported, it is used whatever the setting. When neither
            // is, both flags are false and the last branch throws. At most one flag is ever true.
            bool useGet = supportsGet && (!supportsPost || !preferPost);
            bool usePost = supportsPost && (!supportsGet || preferPost);
            
            IFilter whereClause = GetWhereClause(query);
            IFilter geometryClause = GetGeometryClause(query, query.QueryType, reverseLatLon);

            // The where clause is built before the geometry clause; GetGeometryClause can rewrite
            // the overlay points in query when it falls back to a bbox.
            IFilter filter = _cache.WfsHelper.WfsFilter.FilterCollection(new []{whereClause,geometryClause}, "and");

            string feature = _serverConfig.GetWfsName(query.FeatureDataset.Name);

            if (useGet)
            {
                var url = _cache.WfsHelper.GetFeatureInfoUrl(query.MaxFeatureCount, filter);
                // GET puts the filter and the maximum count into the URL the client builds, then
                // adds the prefixed type name and the cached SRS as query parameters.
                url.AppendFormat("TYPENAME={0}&SRSNAME={1}", _cache.WfsHelper.forcePrefix(feature), _cache.Srs);

                var featureInfo = _cache.WfsHelper.GetFeatureInfo(url.ToString());

                query.ResultFeatures.AddRange(ExtractFeatures(query, featureInfo, reverseLatLon));
            }
            else if(usePost)
            {
                XmlDocument doc = new XmlDocument();
                // For POST, the feature type carries the prefixed name and the cached SRS, and its
                // second argument is left empty.
                WfsFeatureTypeInfo featureType = new WfsFeatureTypeInfo(_cache.WfsHelper.forcePrefix(feature), "", _cache.Srs);

                var body = _cache.WfsHelper.GetFeatureInfoRequest(featureType, null, filter, query.MaxFeatureCount);

                var url = _cache.WfsHelper.GetFeaturePostUrl().ToString();
                Trace.WriteLine("POST: " + url, "OGC");
                Trace.WriteLine("BODY: " + body, "OGC");
                var resultString = _cache.WfsHelper.SendWebRequest(url, Encoding.UTF8.GetBytes(body.ToString()));
                // Service exception reports are detected in the raw response text and raised
                // before the XML is parsed.
                if (_cache.WfsHelper.IsException(resultString))
                    _cache.WfsHelper.ThrowException(resultString);
                doc.LoadXml(resultString);
                if (_cache.WfsHelper.IsException(resultString)) {
                    _cache.WfsHelper.ThrowException(resultString);
                }

                var featureInfo = _cache.WfsHelper.GetFeatureInfo(doc);

                query.ResultFeatures.AddRange(ExtractFeatures(query, featureInfo, reverseLatLon));
            }
            else
            {
                throw new ApplicationException("GetFeature not supported");
            }

            return result;
        }
        #endregion

        #region ExtractFeatures
        /// <summary>
        /// Removes everything up to and including the first colon. With no colon, IndexOf returns
        /// -1 and Substring(0) returns the string unchanged, so "gml:the_geom" becomes "the_geom"
        /// and "Roads" stays "Roads"; null and empty input pass through.
        /// </summary>
        private static string StripOffNamespacePrefix(string p)
        {
            if (!string.IsNullOrEmpty(p))
                p = p.Substring(p.IndexOf(':')+1);

            return p;
        }

        /// <summary>
        /// Lazily turns each WFS result row into a MapFeature on the query's dataset layer. Fields
        /// in ExcludeFields are dropped, names lose their namespace prefix, and the geometry
        /// field's text is parsed and replaced by its coordinate list. A geometry field with an
        /// empty value is skipped, so that feature ends up with no geometry field.
        /// </summary>
        private IEnumerable<MapFeature> ExtractFeatures(MapQuery query, WfsFeatureInfo info, Boolean reverseLatLon)
        {
            foreach (IDictionary<string, string> result in info.Features)
            {
                var feature = new MapFeature
                {
                    FeatureType = MapFeatureType.Unknown,
                    Layer = query.FeatureDataset.Name
                };
                // Exclusion compares the key before the prefix is stripped, so an excluded name
                // must match the key exactly as the service returns it.
                IEnumerable<KeyValuePair<string, string>> properties = result.Where( g => !query.ExcludeFields.Contains( g.Key ) );
                foreach (KeyValuePair<string,string> property in properties)
                {
                    string propertyName = StripOffNamespacePrefix(property.Key);
                    MapField field = new MapField
                        {
                          Name = propertyName,
                          FieldValue = property.Value
                        };

                    // The geometry field is found case-insensitively, after the prefix is
                    // stripped.
                    if (  propertyName.Equals(query.FeatureDataset.GeometryField, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (string.IsNullOrEmpty(property.Value))
                            continue;

                        // The WFS client parses the field text into a NetTopologySuite geometry,
                        // which is then flattened into MapPoints.
                        var geometry = _cache.WfsHelper.GetGeometry(property.Value);
                        field.FieldValue = ExtractGeometry(geometry, reverseLatLon);
                    }

                    feature.Fields.Add(field);
                }

                yield return feature;
            }
        }
        #endregion

        #region ProcessBufferGetFeatures

        /// <summary>
        /// This query type first performs multiple queries based on buffering overlay geometries.
        /// Then does a DataMember only query based on the results of the first query.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="reverseLatLon">indicates that the LatLons need to be reversed</param>
        /// <returns>Returns any warning information.</returns>
        private MapResult ProcessBufferGetFeatures(MapQuery query, Boolean reverseLatLon)
        {
            // Each overlay with at least one point becomes a geometry buffered by BufferDistance.
            // query.Overlays is replaced by the buffer outlines as polygons, and each outline runs
            // its own DataMemberPolygon sub-query whose features are appended to query. A feature
            // inside two buffers appears once per buffer.
            MapResult result = new MapResult();

            //First, create buffers around all the overlays
            var geoms = query.Overlays.Where(o => o.Points.Any()).Select(o => GetGeometryFromPoints(o.Points)).Select(g => g.Buffer(query.BufferDistance));
            // ToList buffers every geometry once, here; the loop below iterates over the replaced
            // list. ExtractGeometry is called with false, so the points keep the geometry's own X,
            // Y order.
            query.Overlays = geoms.Select( p=> new MapOverlay {  Points = ExtractGeometry(p, false), FeatureType = MapFeatureType.Polygon }).ToList();

            //For each overlay, perform a query within the overlay
            foreach (var overlay in query.Overlays)
            {
                MapQuery subQuery = new MapQuery()
                {
                    QueryType = MapQueryType.DataMemberPolygon,
                    FeatureDataset = query.FeatureDataset,
                    GetFields = query.GetFields,
                    ExcludeFields = query.ExcludeFields,
                    MaxFeatureCount = query.MaxFeatureCount
                };
                subQuery.Overlays.Add(overlay);

                // The sub-query's MapResult is ignored and its features are taken from
                // subQuery.ResultFeatures. Its type is DataMemberPolygon, so GetWhereClause reads
                // FeatureDataset's fixed filter, and the outer WhereClause and FeatureFilters are
                // not copied.
                ProcessGetFeatures(subQuery, reverseLatLon);

                query.ResultFeatures.AddRange(subQuery.ResultFeatures);
            }

            return result;
        }
        #endregion

        #region GetWhereClause
        /// <summary>
        /// Builds the attribute part of the filter: the dataset's fixed DataFilterField equals
        /// DataFilterValue test, the parsed free-text WhereClause, and one "or" group of all
        /// FeatureFilters, all joined with "and". For Buffer queries the fixed test comes from
        /// BufferSource instead of FeatureDataset. When there is nothing to add, an empty "and"
        /// collection is returned.
        /// </summary>
        private IFilter GetWhereClause(MapQuery query)
        {
            MapDataset dataset = query.QueryType == MapQueryType.Buffer ? query.BufferSource : query.FeatureDataset;
            List<IFilter> wherePropertyClauses = new List<IFilter>();
            List<IFilter> propertyClauses = new List<IFilter>();

            WfsFilterFactory factory = _cache.WfsHelper.WfsFilter;
            if (dataset.DataFilterField != "")
            {
                // A fixed per-dataset restriction taken from the dataset's configuration.
                wherePropertyClauses.Add(factory.PropertyIsEqualToFilter(dataset.DataFilterField, dataset.DataFilterValue));
            }

            if (!string.IsNullOrEmpty(query.WhereClause))
            {
                wherePropertyClauses.Add(factory.Parse(query.WhereClause));
            }

            if (query.FeatureFilters.Count > 0)
            {
                foreach (MapField filterField in query.FeatureFilters)
                {
                    // Feature-type fields named fid or featureid, in any case, become feature-id
                    // filters; under one dialect value they are compared as ordinary properties
                    // instead. The dialect comparison is case-sensitive.
                    if (!"autodesk".Equals(_serverConfig.Dialect) &&
                        filterField.FieldType == MapFieldType.Feature &&
                        (filterField.Name.ToLower() == "fid" || filterField.Name.ToLower() == "featureid") )
                    {
                        propertyClauses.Add(factory.FeatureFilter(filterField.FieldValue.ToString()));
                    }
                    else
                    {
                        propertyClauses.Add(factory.PropertyIsEqualToFilter(filterField.Name, filterField.FieldValue.ToString()));
                    }
                }
            }

            // Feature filters are combined with "or", so a match on any one of them selects the
            // feature; for example, fid filters 12 and 15 return both features.
            if (1 <= propertyClauses.Count)
            {
                wherePropertyClauses.Add(factory.FilterCollection(propertyClauses, "or"));
            }

            return factory.FilterCollection(wherePropertyClauses, "and");
        }
        #endregion

        #region GetGeometryClause
        /// <summary>
        /// Turns the query's spatial part into a filter on the dataset's geometry field, using Y, X
        /// order when reverseLatLon is set. Extents gives a bbox, Point uses Extent.Min as the
        /// point, DataMemberPolygon uses all overlay points, and Filtered gives an empty "and"
        /// collection. Any other type, including Buffer, throws.
        /// </summary>
        private IFilter GetGeometryClause(MapQuery query, MapQueryType queryType, bool reverseLatLon)
        {
            IFilter filter;

            // The geometry field name is passed as both of the first two arguments, together with
            // the cached SRS.
            WfsFeatureTypeInfo featureType = new WfsFeatureTypeInfo(query.FeatureDataset.GeometryField, query.FeatureDataset.GeometryField, _cache.Srs);
      
            switch (queryType)
            {
                case MapQueryType.Extents:
                {
                    double[] bounds = reverseLatLon
                        ? new double[] { query.Extent.Min.Y, query.Extent.Min.X, query.Extent.Max.Y, query.Extent.Max.X }
                        : new double[] { query.Extent.Min.X, query.Extent.Min.Y, query.Extent.Max.X, query.Extent.Max.Y };
                    filter = _cache.WfsHelper.WfsFilter.PropertyBoundsFilter(featureType, bounds);
                    break;
                }
                case MapQueryType.Point:
                {
                    // Point queries use Extent.Min as the point; Extent.Max is not read.
                    double[] point = reverseLatLon
                        ? new[] { query.Extent.Min.Y, query.Extent.Min.X }
                        : new[] { query.Extent.Min.X, query.Extent.Min.Y };
                    filter = _cache.WfsHelper.WfsFilter.PropertyPointFilter(featureType, point);
                    break;
                }
                case MapQueryType.DataMemberPolygon:
                {
                    // The points of every overlay are flattened into one x, y coordinate list for
                    // the filter.
                    var points = query.Overlays.SelectMany(overlay => overlay.Points);
                    var coords = reverseLatLon
                        ? points.SelectMany(p => new[] { p.Y, p.X }) 
                        : points.SelectMany(p => new[] { p.X, p.Y });
                    
                    // use bbox if available and intersects is not
                    bool bboxInsteadOfPoly = _cache.BufferSpatialOperators.Contains(SpatialOps.Bbox)
                                                  && !_cache.BufferSpatialOperators.Contains(SpatialOps.Intersects);
                    // In the bbox fallback, every overlay is rewritten to the closed five-point
                    // rectangle of the bounds, so callers see the area that was actually queried.
                    // For example, coordinates (1,2), (4,6), (3,1) give bounds [1,1,4,6] and the
                    // ring (1,1), (1,6), (4,6), (4,1), (1,1). The bounds come from the possibly
                    // swapped coords, so with reverseLatLon the rewritten points are in Y, X
                    // order.
                    if (bboxInsteadOfPoly)
                    {
                        IList<double> bound = ToBounds(coords.ToArray());
                        filter = _cache.WfsHelper.WfsFilter.PropertyBoundsFilter(featureType, bound);
                        query.Overlays.ForEach(o =>
                                                   {
                                                       o.Points.Clear();
                                                       o.Points.Add(new MapPoint(bound[0], bound[1]));
                                                       o.Points.Add(new MapPoint(bound[0], bound[3]));
                                                       o.Points.Add(new MapPoint(bound[2], bound[3]));
                                                       o.Points.Add(new MapPoint(bound[2], bound[1]));
                                                       o.Points.Add(new MapPoint(bound[0], bound[1]));
                                                   });
                    }
                    else
                        filter = _cache.WfsHelper.WfsFilter.PropertyPolygonFilter(featureType, coords.ToArray());
                    break;
                }
                case MapQueryType.Filtered:
                    // Filtered queries rest on the attribute filter alone; the empty collection
                    // adds no spatial condition.
                    filter = new FilterCollection100(new IFilter[] {}, FilterCollection100.JunctorEnum.And);
                    break;
                default:
                    throw new ApplicationException(String.Format("{0} is not supported. Call ProcessGetBufferFeatures() method.", queryType));
            }

            return filter;
        }
        #endregion

        #region ToBounds
        /// <summary>
        /// Reads p as x, y pairs and returns [minX, minY, maxX, maxY]; for example, [3,5, 1,8]
        /// gives [1,5,3,8]. An empty list returns MaxValue minimums and MinValue maximums, and an
        /// odd-length list throws when p[i + 1] runs past the end.
        /// </summary>
        private static IList<double> ToBounds(IList<double> p)
        {
            double[] bounds = new double[4];
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;

            for (int i = 0; i < p.Count; i = i + 2)
            {
                double x = p[i];
                double y = p[i + 1];
                if (x < minX)
                    minX = x;
                if (x > maxX)
                    maxX = x;
                if (y < minY)
                    minY = y;
                if (y > maxY)
                    maxY = y;
            }

            bounds[0] = minX;
            bounds[1] = minY;
            bounds[2] = maxX;
            bounds[3] = maxY;
            return bounds;
        }
        #endregion

        #region ExtractGeometry
        /// <summary>
        /// Copies every coordinate of the geometry, in NetTopologySuite order, into MapPoints, as
        /// (Y, X) when reverseLatLon is set; Z values are dropped.
        /// </summary>
        private List<MapPoint> ExtractGeometry(IGeometry geometry, Boolean reverseLatLon)
        {
            if (reverseLatLon)
                return geometry.Coordinates.Select(c => new MapPoint(c.Y, c.X)).ToList();

            return geometry.Coordinates.Select(c => new MapPoint(c.X, c.Y)).ToList();
        }
        #endregion

        #region GetGeometryFromPoints
        /// <summary>
        /// The point count decides the shape: one point gives a Point, two a LineString, and three
        /// or more a Polygon whose ring is closed by appending the first point again, even if the
        /// input already ends on it. Null or empty input returns null.
        /// </summary>
        static IGeometry GetGeometryFromPoints(IList<MapPoint> points)
        {
            if (points == null || points.Count ==0)
                return null;

            MapFeatureType mapFeatureType;
            switch (points.Count)
            {
                case 1:
                    mapFeatureType = MapFeatureType.Point;
                    break;
                case 2:
                    mapFeatureType = MapFeatureType.Line;
                    break;
                default:
                    mapFeatureType = MapFeatureType.Polygon;
                    break;
            }

            IGeometry returnValue = null;
            // The geometry is built with a default GeometryFactory and takes no SRS from the
            // cache.
            GeometryFactory gf = new GeometryFactory();
            switch (mapFeatureType)
            {
                case MapFeatureType.Point:
                    MapPoint point1 = points[0];
                    returnValue = gf.CreatePoint(new Coordinate(point1.X, point1.Y));
                    break;
                case MapFeatureType.Line:
                    returnValue = gf.CreateLineString(points.Select(p => new Coordinate(p.X, p.Y)).ToArray());
                    break;
                case MapFeatureType.Polygon:
                    var list = points.Select(p => new Coordinate(p.X, p.Y)).ToList();
                    list.Add(list.First());
                    var lr = gf.CreateLinearRing(list.ToArray()); // Lets make sure it closes!
                    returnValue = gf.CreatePolygon(lr, null);
                    break;
            }

            return returnValue;
        }
#endregion

#region LoadAndCacheCapabilities

        /// <summary>
        /// Load and cache OGC capability file.
        /// </summary>
        /// <returns>Returns any warnings.</returns>
        private MapResult LoadAndCacheCapabilities()
        {
            // Builds the clients, fills the cache from WFS capability values and writes it to
            // disk. Srs is the config value, or, when that is null, the part of the WFS SRS value
            // before the first comma. BBOX must hold at least four comma-separated
            // invariant-culture numbers; a missing or malformed value throws out of this method
            // and out of Init.
            MapResult mapResult = new MapResult();

            // Setup Services
            SetupServices();

            _cache.Srs = _serverConfig.Srs ?? _cache.WfsHelper.GetValue("SRS").Split(",".ToCharArray(), 2)[0];
            
            // Extract Extent information
            string extents = _cache.WfsHelper.GetValue("BBOX");
            double[] fullExtent = extents.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            _cache.FullExtent = new MapExtent(fullExtent[0], fullExtent[1], fullExtent[2], fullExtent[3]);
            // Pairs even-index values as X with odd-index values as Y and passes the points to
            // IncludePoints; for example, [1,2,3,4] gives the points (1,2) and (3,4).
            var extentPoints = fullExtent.Where((a, b) => 0 == b%2).Zip(fullExtent.Where((a, b) => 1 == b%2), (a, b) => new MapPoint(a, b));
            _cache.FullExtent.IncludePoints(extentPoints.ToList());

            // Comma-separated capability values become the spatial operator list and the feature
            // type names that Save writes out.
            _cache.BufferSpatialOperators = _cache.WfsHelper.GetValue("SpatialOps").Split(',');
            _cache.FeatureTypes = new List<string>(_cache.WfsHelper.GetValue("FeatureTypeName").Split(','));

            // Cache OGC Service information
            _cache.Save(OGCCacheFile);
            return mapResult;
        }

        /// <summary>
        /// Create and initialize the WMS and WFS clients.
        /// </summary>
        private void SetupServices()
        {
            // Both clients get a 300000 timeout value, the cached credentials and the config
            // dialect; the WFS client also gets the axis-order flag that GetFeatures reads back.
            // Any clients from an earlier call are replaced.
            _cache.WmsHelper = new WmsClient(_serverConfig.WMS, 300000, _cache.Credentials) { Dialect = _serverConfig.Dialect };
            _cache.WmsHelper.Initialize(_serverConfig.WMSVersion);

            _cache.WfsHelper = new WfsClient(_serverConfig.WFS, 300000, _cache.Credentials) {Dialect = _serverConfig.Dialect, WfsLatLon = _serverConfig.WFSLatLon};
            _cache.WfsHelper.Initialize(_serverConfig.WFSVersion);
        }
#endregion

        #region OnSet
        /// <summary>
        /// Setting RefreshServiceCapabilities ignores the value and forces the capabilities to be
        /// fetched again and the cache rewritten; every other name goes to the base class.
        /// </summary>
        protected override void OnSet<T>(String name, T value)
        {
            switch (name)
            {
                case "RefreshServiceCapabilities":
                    //Not a normal set property, we run a custom method
                    RefreshCache();
                    break;
                default:
                    base.OnSet(name, value);
                    break;
            }
        }
        #endregion
    }
}
