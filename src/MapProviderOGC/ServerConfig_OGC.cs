/*
 * Reads one service configuration file into read-only settings, all in the constructor. The root
 * element supplies the WMS and WFS endpoints and versions, the cache time, SRS, dialect and
 * optional credentials. Its mapping/dataset children map dataset ids to WMS and WFS layer names.
 * GetWmsName and GetWfsName translate an id to a layer name, and FromWfsName goes back from a WFS
 * name; each returns its input unchanged when no mapping matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;
using Welririx.Core.Security;
using Trace = System.Diagnostics.Trace;

namespace Welririx.GIS
{
    /// <summary>
    /// Spatial filter operator names, kept in the exact case the filter element names use.
    /// </summary>
    internal static class SpatialOps
    {
        public static readonly string Bbox = "BBOX";
        public static readonly string Intersects = "Intersects";
    }

    /// <summary>
    /// Config class for WMS services.
    /// </summary>
    public class ServerConfig_OGC
    {
        internal readonly string Srs;
        public readonly bool WFSLatLon;

        /// <summary>
        /// This initial value of 1440 is passed as the fallback when the constructor reads
        /// cachetime.
        /// </summary>
        public readonly int CacheTime = 24*60;
        internal readonly string Dialect = "";

        public readonly string WFS = "";
        public readonly string WFSVersion = "";
        public readonly string WMS = "";
        public readonly string WMSVersion = "";

        private readonly IDictionary<string, FeatureMapping> featureMapping;

        public ServerConfig_OGC(string configFile)
        {
            var doc = new XmlDocument();
            doc.Load(configFile);

            var xDoc = doc.DocumentElement;
            featureMapping = new Dictionary<string, FeatureMapping>();

            /*
             * e.g.
             * <Service wms="http://localhost/WMS?" wmsversion="1.1.0" wfs="http://localhost/GeoServerWFS?" wfsversion="1.0.0"  wfslatlon="1" cachetime="1440">
             *   <mapping>
             *     <dataset id="zones" wms="features" wfs="ogc:zones"/>
             *   </mapping>
             * </Service>
             */
            WMS = XmlUtils.ExtractAttributeValueAsString(xDoc, "ServerConfig_OGC.Init", null, "wms");
            WFS = XmlUtils.ExtractAttributeValueAsString(xDoc, "ServerConfig_OGC.Init", null, "wfs");
            WMSVersion = XmlUtils.ExtractAttributeValueAsString(xDoc, "ServerConfig_OGC.Init", null, "wmsversion", false,
                                                                "1.1.0");
            WFSVersion = XmlUtils.ExtractAttributeValueAsString(xDoc, "ServerConfig_OGC.Init", null, "wfsversion", false,
                                                                "1.0.0");
            WFSLatLon = XmlUtils.ExtractAttributeValueAsBool(xDoc, "ServerConfig_OGC.Init", null, "wfslatlon", "1");
            CacheTime = XmlUtils.ExtractAttributeValueAsInt(xDoc, "ServerConfig_OGC.Init", null, "cachetime", false, CacheTime);
            Srs = XmlUtils.ExtractAttributeValueAsString(xDoc, "ServerConfig_OGC.Init", null, "srs", false, null);
            Dialect = XmlUtils.ExtractAttributeValueAsString(xDoc, "ServerConfig_OGC.Init", null, "dialect", false, null);
            Credentials = ReadCredentials(xDoc);
            // Each dataset fills its missing names from the others, and GetAttribute yields an
            // empty string for a missing attribute. With only wfs="ogc:zones", f stays
            // "ogc:zones", w takes the still-empty id, and id becomes "ogc:zones".
            foreach (XmlElement node in xDoc.SelectNodes("mapping/dataset"))
            {
                string id = node.GetAttribute("id"),
                       w = node.GetAttribute("wms"),
                       f = node.GetAttribute("wfs");
                if (string.IsNullOrWhiteSpace(f))
                    f = id;
                if (string.IsNullOrWhiteSpace(w))
                    w = id;
                if (string.IsNullOrWhiteSpace(id))
                    id = f;
                // Add throws ArgumentException on a repeated id, so each id may appear only once.
                // Two datasets with neither id nor wfs would both fall on the empty key.
                featureMapping.Add(id, new FeatureMapping(w, f));
            }
        }

        private ICredentials ReadCredentials(XmlNode xDoc)
        {
            string user = XmlUtils.ExtractAttributeValueAsString(xDoc, GetType().FullName, null, "user", false,
                                                                 string.Empty);
            // A credentials object is built only when user is set, and a blank user yields null.
            if (!String.IsNullOrWhiteSpace(user) )
            {
                string pw = XmlUtils.ExtractAttributeValueAsString(xDoc, GetType().FullName, null, "pw", false,
                                                                   string.Empty);
                string domain = XmlUtils.ExtractAttributeValueAsString(xDoc, GetType().FullName, null, "domain", false,
                                                                       string.Empty);
                // The pw attribute goes through Encryption.Decrypt before it is used.
                return CreateCredentials(user, Encryption.Decrypt(pw), domain);
            }
            return null;
        }

        internal ICredentials Credentials
        {
            get;
            private set;
        }

        private static ICredentials CreateCredentials(string uid, string pwd, string domain)
        {
            if (string.IsNullOrWhiteSpace(domain))
            {
                string[] userParts = uid.Split("\\".ToCharArray(), 2);
                domain = (2 == userParts.Length) ? userParts[0] : "";
                uid = userParts[userParts.Length - 1];
            }
            return new NetworkCredential(uid, pwd, domain);
        }

        public string FromWfsName(string wfsName)
        {
            // A linear scan returns the first id whose WFS name matches exactly, case-sensitively.
            // Among duplicate WFS names, dictionary enumeration order decides which id wins.
            string name = featureMapping.Where(m => wfsName.Equals(m.Value.wfsName)).Select(n => n.Key).FirstOrDefault();
            return name ?? wfsName;
        }

        public string GetWfsName(string datasetName)
        {
            FeatureMapping f;
            // Unmapped ids pass through unchanged, so a dataset can be named directly by its WFS
            // name without a mapping entry.
            return featureMapping.TryGetValue(datasetName, out f) ? f.wfsName : datasetName;
        }

        public string GetWmsName(string datasetName)
        {
            FeatureMapping f;
            return featureMapping.TryGetValue(datasetName, out f) ? f.wmsName : datasetName;
        }

        /// <summary>
        /// Pairs the WMS and WFS layer names for one dataset id.
        /// </summary>
        private class FeatureMapping
        {
            public readonly string wmsName;
            public readonly string wfsName;

            public FeatureMapping(string wmsName, string wfsName)
            {
                this.wmsName = wmsName;
                this.wfsName = wfsName;
            }
        }
    }
}
