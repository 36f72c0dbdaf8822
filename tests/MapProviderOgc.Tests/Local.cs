/*
 * Sets up tests against the project's local MapServer at a fixed loopback URL. Provider creates a
 * fresh temp directory, writes an OGC config into it, then calls Init on that file, so the file
 * exists before the provider reads it; the same directory holds the tile cache. Names sends query
 * XML through the provider and parses the rewritten XML. The assembly attribute runs every test
 * class one at a time against the single server.
 */
using System;
using System.IO;
using System.Linq;
using Dorveren.GIS.OGC.Wfs;
using Welririx.GIS;
using Welririx.GIS.MapProvider;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MapProviderOgc.Tests
{
    /// <summary>
    /// The project's local MapServer (server/mapserver.sh) and a host for MapProvider_OGC around it.
    /// </summary>
    internal static class Local
    {
        /// <summary>
        /// Ends with "?", and the WMS test expects request parameters appended straight after it.
        /// </summary>
        public const string Url = "http://127.0.0.1:8091/cgi-bin/mapserv?";

        public static string NewDirectory()
        {
            // A GUID in "N" form is 32 hex digits with no hyphens, so each call gets a separate
            // config file and tile cache.
            string dir = Path.Combine(Path.GetTempPath(), "mapproviderogc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string WriteConfig(string dir, string attributes)
        {
            string file = Path.Combine(dir, "ServerConfig_OGC.xml");
            // Url fills both the wms and wfs attributes; attributes is inserted raw into the
            // Service tag and must be valid attribute text.
            File.WriteAllText(file, string.Format(
                "<Service wms=\"{0}\" wfs=\"{0}\" {1}><mapping><dataset id=\"Parcels\" wms=\"parcels\" wfs=\"ms:parcels\"/></mapping></Service>",
                Url, attributes));
            return file;
        }

        public static MapProvider_OGC Provider(string attributes = "wmsversion=\"1.1.1\" wfslatlon=\"0\"", string dir = null)
        {
            // When a dir is passed, its config file is overwritten and its tile cache is reused.
            dir = dir ?? NewDirectory();
            var provider = new MapProvider_OGC { TileCacheDirectory = dir, TileExtension = "png" };
            provider.Init(WriteConfig(dir, attributes));
            return provider;
        }

        public static WfsClient WfsClient(string version)
        {
            var wfs = new WfsClient(Url, 10000, null);
            wfs.Initialize(version);
            return wfs;
        }

        /// <summary>
        /// Runs GetFeatures on the query XML, and gives the "name" field of each result feature, in order.
        /// </summary>
        public static string[] Names(MapProvider_OGC provider, string queryXml, out MapQuery result)
        {
            // GetFeatures replaces queryXml through ref with the result XML, which FromXML then
            // reads back.
            provider.GetFeatures(ref queryXml);
            result = new MapQuery();
            result.FromXML(queryXml);
            // Single throws unless each feature has exactly one "name" field; the names come back
            // sorted, not in server order.
            return result.ResultFeatures.Select(f => (string)f.Fields.Single(n => n.Name == "name").FieldValue).OrderBy(n => n).ToArray();
        }

        public static string[] Names(MapProvider_OGC provider, string queryXml)
        {
            MapQuery result;
            return Names(provider, queryXml, out result);
        }
    }
}
