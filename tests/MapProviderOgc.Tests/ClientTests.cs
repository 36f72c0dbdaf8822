/*
 * Covers three helpers directly, without a provider: OgcClient.BeginQuery, ServerConfig_OGC and
 * WfsClient. Query starts a StringBuilder from a base URL and appends the same two GetCapabilities
 * pairs, so each case differs only in the URL it starts from. Config writes the XML to config.xml
 * and builds ServerConfig_OGC from that path, so every configuration case reads a real file. The
 * WfsClient tests turn GML fragments into WKT through GetGeometry().ToText(), and turn OGC and OWS
 * exception reports into chains of ApplicationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Dorveren.GIS.OGC;
using Dorveren.GIS.OGC.Wfs;
using Welririx.GIS;
using Xunit;

namespace MapProviderOgc.Tests
{
    /// <summary>
    /// OgcClient's query strings, ServerConfig_OGC, and WfsClient's geometries and exception reports.
    /// </summary>
    public class ClientTests
    {
        /// <summary>
        /// BeginQuery changes the builder in place instead of returning a string, so the result is
        /// read back from sb afterwards.
        /// </summary>
        private static string Query(string url)
        {
            var sb = new StringBuilder(url);
            OgcClient.BeginQuery(sb, new Dictionary<string, string> { { "SERVICE", "WFS" }, { "REQUEST", "GetCapabilities" } });
            return sb.ToString();
        }

        /// <summary>
        /// ServerConfig_OGC takes a file path rather than XML text. The XML therefore goes into a
        /// directory from Local.NewDirectory before the constructor reads it.
        /// </summary>
        private static ServerConfig_OGC Config(string xml)
        {
            string file = Path.Combine(Local.NewDirectory(), "config.xml");
            File.WriteAllText(file, xml);
            return new ServerConfig_OGC(file);
        }

        [Fact]
        public void BeginQueryJoinsTheUrlAndLeavesOutKeysItHas()
        {
            // With no "?" in the URL, one is added, and every appended pair ends with "&".
            Assert.Equal("http://h/ows?SERVICE=WFS&REQUEST=GetCapabilities&", Query("http://h/ows"));
            // A trailing "?" that is already present is not doubled.
            Assert.Equal("http://h/ows?SERVICE=WFS&REQUEST=GetCapabilities&", Query("http://h/ows?"));
            // Existing parameters stay in front, and an "&" is put between them and the new pairs.
            Assert.Equal("http://h/ows?map=a&SERVICE=WFS&REQUEST=GetCapabilities&", Query("http://h/ows?map=a"));
            // Keys are matched without regard to case: "service=wfs" already holds SERVICE, so
            // only REQUEST is appended, and the existing trailing "&" is reused.
            Assert.Equal("http://h/ows?service=wfs&REQUEST=GetCapabilities&", Query("http://h/ows?service=wfs&"));
        }

        [Fact]
        public void ServerConfigDefaultsAndCredentials()
        {
            // Only wms, wfs and wfslatlon are given here. The versions default to 1.1.0 for WMS
            // and 1.0.0 for WFS, CacheTime defaults to 1440, and no user attribute leaves
            // Credentials null.
            ServerConfig_OGC config = Config("<Service wms=\"m\" wfs=\"f\" wfslatlon=\"0\"/>");
            Assert.Equal(new[] { "m", "1.1.0", "f", "1.0.0" }, new[] { config.WMS, config.WMSVersion, config.WFS, config.WFSVersion });
            Assert.Equal(1440, config.CacheTime);
            Assert.False(config.WFSLatLon);
            Assert.Null(config.Credentials);

            // The pw attribute holds the password as Base64 of its UTF-8 bytes, which the
            // Encryption.Decrypt stub reads back. User, password and domain all end up in one
            // NetworkCredential.
            config = Config("<Service wms=\"m\" wfs=\"f\" wfslatlon=\"1\" user=\"bob\" pw=\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes("s3cret")) + "\" domain=\"corp\"/>");
            Assert.True(config.WFSLatLon);
            var credential = (NetworkCredential)config.Credentials;
            Assert.Equal(new[] { "bob", "s3cret", "corp" }, new[] { credential.UserName, credential.Password, credential.Domain });

            // With no domain attribute, a user written as "domain\name" is split at the backslash
            // into Domain and UserName.
            credential = (NetworkCredential)Config("<Service wms=\"m\" wfs=\"f\" wfslatlon=\"0\" user=\"corp\\bob\" pw=\"\"/>").Credentials;
            Assert.Equal(new[] { "bob", "corp" }, new[] { credential.UserName, credential.Domain });

            // wms is required: leaving it out makes the constructor throw ApplicationException.
            Assert.Throws<ApplicationException>(() => Config("<Service wfs=\"f\" wfslatlon=\"0\"/>"));
        }

        [Fact]
        public void ServerConfigMapsDatasetsToWmsAndWfsNames()
        {
            // The three mapping entries name, in turn, only a WMS layer, only a WFS type, and both
            // names without an id.
            ServerConfig_OGC config = Config("<Service wms=\"m\" wfs=\"f\" wfslatlon=\"0\"><mapping>"
                + "<dataset id=\"a\" wms=\"x\"/><dataset id=\"b\" wfs=\"ms:b\"/><dataset wms=\"c\" wfs=\"ms:c\"/></mapping></Service>");
            // When an entry has only wms, its id also serves as the WFS name.
            Assert.Equal(new[] { "a", "x" }, new[] { config.GetWfsName("a"), config.GetWmsName("a") });
            // When an entry has only wfs, its id also serves as the WMS name.
            Assert.Equal(new[] { "ms:b", "b" }, new[] { config.GetWfsName("b"), config.GetWmsName("b") });
            // An entry without an id is found by its WFS name, and that lookup gives its WMS name.
            Assert.Equal("c", config.GetWmsName("ms:c"));
            // A name that no entry maps is returned unchanged in both directions.
            Assert.Equal(new[] { "other", "other" }, new[] { config.GetWmsName("other"), config.GetWfsName("other") });
            Assert.Equal("b", config.FromWfsName("ms:b"));
            // FromWfsName maps a WFS name back to its id, and passes an unmapped name through
            // unchanged.
            Assert.Equal("ms:d", config.FromWfsName("ms:d"));
        }

        [Theory]
        [InlineData("<gml:Point><gml:coordinates>1,2</gml:coordinates></gml:Point>", "POINT (1 2)")]
        [InlineData("<gml:Point><gml:pos>1 2</gml:pos></gml:Point>", "POINT (1 2)")]
        [InlineData("<gml:Point><gml:coord><gml:X>1</gml:X><gml:Y>2</gml:Y></gml:coord></gml:Point>", "POINT (1 2)")]
        [InlineData("<gml:LineString><gml:posList>1 2 3 4</gml:posList></gml:LineString>", "LINESTRING (1 2, 3 4)")]
        [InlineData("<gml:Curve><gml:segments><gml:LineStringSegment><gml:posList>1 2 3 4</gml:posList></gml:LineStringSegment></gml:segments></gml:Curve>", "LINESTRING (1 2, 3 4)")]
        [InlineData("<gml:CompositeCurve><gml:curveMember><gml:LineString><gml:posList>1 2 3 4</gml:posList></gml:LineString></gml:curveMember>"
                    + "<gml:curveMember><gml:LineString><gml:posList>3 4 5 6</gml:posList></gml:LineString></gml:curveMember></gml:CompositeCurve>", "MULTILINESTRING ((1 2, 3 4), (3 4, 5 6))")]
        [InlineData("<gml:Box><gml:coordinates>1,2 3,4</gml:coordinates></gml:Box>", "POLYGON ((1 2, 3 2, 3 4, 1 4, 1 2))")]
        [InlineData("<gml:Polygon><gml:outerBoundaryIs><gml:LinearRing><gml:coordinates>1,2 3,2 3,4 1,2</gml:coordinates></gml:LinearRing></gml:outerBoundaryIs></gml:Polygon>", "POLYGON ((1 2, 3 2, 3 4, 1 2))")]
        public void GetGeometryReadsEachGeometryType(string gml, string wkt)
        {
            // The gml namespace declaration is inserted just before the first '>', so
            // "<gml:Point>" becomes "<gml:Point xmlns:gml=...>". In the cases above, a Box "1,2
            // 3,4" becomes the closed five-point ring min-min, max-min, max-max, min-max, min-min.
            // Each CompositeCurve member becomes its own line of a MULTILINESTRING, and the shared
            // point 3 4 is kept in both lines.
            Assert.Equal(wkt, Local.WfsClient("1.0.0").GetGeometry(gml.Insert(gml.IndexOf('>'), " xmlns:gml=\"http://www.opengis.net/gml\"")).ToText());
        }

        [Fact]
        public void GetGeometryRefusesAnUnknownType()
        {
            // Ring is not one of the handled types. The message names the element by its expanded
            // name, namespace in braces followed by the local name.
            var error = Assert.Throws<ApplicationException>(() => Local.WfsClient("1.0.0").GetGeometry("<gml:Ring xmlns:gml=\"http://www.opengis.net/gml\"><gml:pos>1 2</gml:pos></gml:Ring>"));
            Assert.Equal("Unknown Geometry Type: {http://www.opengis.net/gml}Ring", error.Message);
        }

        [Fact]
        public void ExceptionReportsBecomeNestedApplicationExceptions()
        {
            WfsClient wfs = Local.WfsClient("1.1.0");
            const string ogc = "<ServiceExceptionReport xmlns=\"http://www.opengis.net/ogc\"><ServiceException code=\"InvalidParameterValue\">bad filter</ServiceException></ServiceExceptionReport>";
            const string ows = "<ows:ExceptionReport xmlns:ows=\"http://www.opengis.net/ows\"><ows:Exception exceptionCode=\"NoApplicableCode\">"
                               + "<ows:ExceptionText>one</ows:ExceptionText><ows:ExceptionText>two</ows:ExceptionText></ows:Exception></ows:ExceptionReport>";
            // Both the OGC ServiceExceptionReport root and the OWS ExceptionReport root count as
            // exceptions; a FeatureCollection does not.
            Assert.True(wfs.IsException(ogc) && wfs.IsException(ows));
            Assert.False(wfs.IsException("<wfs:FeatureCollection/>"));

            Exception error = Assert.Throws<ApplicationException>(() => wfs.ThrowException(ogc));
            // Each exception message reads "code: X, msg: text". The chain ends in an inner
            // exception whose message is "WfsClient".
            Assert.Equal(new[] { "code: InvalidParameterValue, msg: bad filter", "WfsClient" }, new[] { error.Message, error.InnerException.Message });

            error = Assert.Throws<ApplicationException>(() => wfs.ThrowException(ows));
            var messages = new List<string>();
            // The loop walks the chain from outermost to innermost.
            for (; error != null; error = error.InnerException)
                messages.Add(error.Message);
            // With two ExceptionText entries, the last text is the outermost exception and the
            // earlier one nests inside it, so n texts give a chain of n + 1 exceptions.
            Assert.Equal(new[] { "code: NoApplicableCode, msg: two", "code: NoApplicableCode, msg: one", "WfsClient" }, messages);
        }
    }
}
