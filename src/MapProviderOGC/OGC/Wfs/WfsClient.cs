/*
 * A client for an OGC Web Feature Service. Initialize must run first: it loads the GetCapabilities
 * document and builds the shared namespace manager. It also reads the server's version, which
 * picks the XPath set and filter factory used by every later lookup. Later calls read the
 * operation URLs from that document to build GET URLs or POST XML bodies for GetFeature and
 * DescribeFeatureType. Responses are checked for exception reports, which become chained
 * ApplicationExceptions. Good responses are turned into feature dictionaries, schema dictionaries
 * (type name to column name to column type) or NetTopologySuite geometries parsed from GML. The
 * namespace manager is shared mutable state: schema responses add their prefixes to it, and later
 * queries see them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Xml.Serialization;

namespace Dorveren.GIS.OGC.Wfs
{
	using MapProviderOgc.Properties;
	using IGeometry = NetTopologySuite.Geometries.Geometry;
	using NetTopologySuite.Geometries;
	using NetTopologySuite.Operation.Buffer;

	public class WfsClient : OgcClient
	{
		/// <summary>
		/// Namespace URI bound both to the empty prefix and to "wfs", and used for the request
		/// elements written below.
		/// </summary>
		public const string WFS = "http://www.opengis.net/wfs";

		/// <summary>
		/// Starts in the generic "wfs" dialect; the other dialect strings tested below only matter
		/// if Dialect is changed later. XmlDoc stays empty until Initialize loads it.
		/// </summary>
		public WfsClient(string url, int timeout, ICredentials credentials)
			: base(url, timeout, credentials)
		{
			Dialect = "wfs";
			XmlDoc = new XmlDocument();
		}

		/// <summary>
		/// Created in Initialize from the capabilities document's name table and used by every
		/// XPath query in this class; it is null until then.
		/// </summary>
		private XmlNamespaceManager _nsmgr;

		/// <summary>
		/// Lazily filled by forcePrefix and then kept for the instance's lifetime; it holds a
		/// prefix with its trailing colon, or an empty string.
		/// </summary>
		private string _prefix;

		/// <summary>
		/// Parsed-xml version of the WFS GetCapabilities response
		/// </summary>
		private XmlDocument XmlDoc { get; set; }

		/// <summary>
		/// Flag to indicate that wfs lat/lon order is incorrect for the client (e.g., GeoServer)
		/// </summary>
		public bool WfsLatLon { get; set; }

		/// <summary>
		/// The version of the WFS that was found in the initial GetCapabilities query
		/// </summary>
		public string WfsVersion
		{
			get;
			private set;
		}

		/// <summary>
		/// The XPath collection appropriate for vendor-specific and spec version-specific
		/// </summary>
		internal OgcXPath WfsXPath
		{
			get;
			private set;
		}

		/// <summary>
		/// The factory for accessing vendor-specific and spec version-specific filter encoders
		/// </summary>
		public WfsFilterFactoryFactory.WfsFilterFactory WfsFilter
		{
			get;
			private set;
		}

		/// <summary>
		/// The initialize.
		/// </summary>
		/// <param name="version">Preferred version of WFS to use and query</param>
		public void Initialize(string version)
		{
			// A null or empty version leaves out VERSION, so the server picks its own version.
			string getCapUrl = CreateCapabilitiesUrl(BaseUrl, version).ToString();

			// State the Document holds is due to the last GetCapabilities call
		    LoadAndCacheXmlDocument(getCapUrl, XmlDoc);
			// A new manager on every Initialize drops any prefixes that earlier schema responses
			// added.
			_nsmgr = new XmlNamespaceManager(XmlDoc.NameTable);

            // The version the server reports, which may differ from the one requested, drives both
            // factories below. A root without a version attribute makes this line throw a
            // NullReferenceException.
            WfsVersion = XmlDoc.DocumentElement.Attributes["version"].Value;
            WfsXPath = WfsXPathFactory.GetXPath(WfsVersion, Dialect);
			WfsFilter = WfsFilterFactoryFactory.GetFactory(WfsVersion);

			// Must follow the WfsVersion assignment, because namespace setup branches on the
			// version.
			AddNamespaces();
		}   //  Initialize

		private void AddNamespaces()
		{
			_nsmgr.AddNamespace(string.Empty, WFS);
			_nsmgr.AddNamespace("ogc", "http://www.opengis.net/ogc");
			_nsmgr.AddNamespace("wfs", WFS);
			_nsmgr.AddNamespace("xlink", "http://www.w3.org/1999/xlink");
			_nsmgr.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
			_nsmgr.AddNamespace("gml", "http://www.opengis.net/gml");

			//since they dont set the version on the Exception docs
			if (WfsVersion == "1.0.0")
			{
				_nsmgr.AddNamespace("sm", "");
				_nsmgr.AddNamespace("ows", "");
			}
			else
				_nsmgr.AddNamespace("ows", "http://www.opengis.net/ows");

			// Runs last, so a prefix declared on the capabilities root replaces the fixed mapping
			// of the same prefix above.
			AddNamespaces(XmlDoc.DocumentElement);

		}   //  AddNamespaces

		/// <summary>
		/// Copies only prefixed declarations into the shared manager. For example, xmlns:gml splits
		/// into ["xmlns","gml"] and is added, while a bare xmlns gives one part and is skipped.
		/// </summary>
		private void AddNamespaces(XmlNode node)
		{
			string[] parts;
			foreach (XmlAttribute attr in node.Attributes)
				if (attr.Name.StartsWith("xmlns"))
				{
					parts = attr.Name.Split(":".ToCharArray());
					if (2 == parts.Length)
						_nsmgr.AddNamespace(parts[1], attr.Value);
				}
		}

		/// <summary>
		/// The VERSION pair is added after whatever BeginQuery writes, in the same key=value&amp;
		/// form this class uses for its other query parameters.
		/// </summary>
		private static StringBuilder CreateCapabilitiesUrl(string url, string version)
		{
			StringBuilder sb = new StringBuilder(url);

			Dictionary<string, string> parameters = new Dictionary<string, string>()
			                                        	{
			                                        		{"SERVICE", "WFS"},
			                                        		{"REQUEST", "GetCapabilities"},
			                                        	};
			BeginQuery(sb, parameters);

			if (!string.IsNullOrEmpty(version))
				sb.AppendFormat("VERSION={0}&", version);

			return sb;
		}   //  CreateCapabilitiesUrl

		#region getters
		/// <summary>
		/// Each getter turns a logical key such as "GetFeature/Get" into a version- and
		/// dialect-specific XPath through WfsXPath. It then evaluates that XPath with the shared
		/// namespace manager. The overloads without a node search the capabilities root.
		/// </summary>
		internal XmlNode GetNode(string p, XmlElement node)
		{
			string xpathString = WfsXPath.Xpath(p);
			return node.SelectSingleNode(xpathString, _nsmgr);
		}
		internal XmlNode GetNode(string p)
		{
			string xpathString = WfsXPath.Xpath(p);
			return XmlDoc.DocumentElement.SelectSingleNode(xpathString, _nsmgr);
		}
		public string GetValue(string p)
		{
			return WfsXPath.GetText(p, XmlDoc.DocumentElement, _nsmgr);
		}
		internal string GetValue(string p, XmlNode node)
		{
			return WfsXPath.GetText(p, node, _nsmgr);
		}
		internal XmlNodeList GetNodes(string p, XmlElement node)
		{
			string xpathString = WfsXPath.Xpath(p);
			return node.SelectNodes(xpathString, _nsmgr);
		}
		internal XmlNodeList GetNodes(string p)
		{
			string xpathString = WfsXPath.Xpath(p);
			return XmlDoc.DocumentElement.SelectNodes(xpathString, _nsmgr);
		}

		#endregion

		/// <summary>
		/// A valid WFS version 1.1.0
		/// </summary>
		/// <param name="maxFeatureCount">The max Feature Count.</param>
		/// <param name="filter">The filter.</param>
		/// <returns>The System.Text.StringBuilder.</returns>
		/// <see cref="T:System.Text.StringBuilder"/>
		public StringBuilder GetFeatureInfoUrl(int maxFeatureCount, IFilter filter)
		{
			// Uses the GET endpoint advertised in the capabilities document. The filter is encoded
			// as XML and then URL-encoded, so a null filter throws here. For example,
			// maxFeatureCount 10 adds "MAXFEATURES=10&FILTER=<encoded>&".
			StringBuilder url = GetFeatureGetUrl();

			Dictionary<string, string> parameters = new Dictionary<string, string>()
			                                        	{
			                                        		{"SERVICE", "WFS"},
			                                        		{"REQUEST", "GetFeature"},
			                                        		{"VERSION", WfsVersion}
			                                        	};
			BeginQuery(url, parameters);

			url.AppendFormat("MAXFEATURES={0}&FILTER={1}&", maxFeatureCount, System.Web.HttpUtility.UrlEncode(filter.Encode()));

			return url;
		}   //  GetFeatureInfoUrl

		/// <summary>
		/// Builds a one-feature sample request for a named type; featureName is appended as given.
		/// </summary>
		public StringBuilder GetFeatureInfoUrl(string featureName)
		{
			StringBuilder url = GetFeatureGetUrl();

			Dictionary<string, string> parameters = new Dictionary<string, string>()
			                                        	{
			                                        		{"SERVICE", "WFS"},
			                                        		{"REQUEST", "GetFeature"},
			                                        		{"VERSION", WfsVersion}
			                                        	};
			BeginQuery(url, parameters);

			url.AppendFormat("MAXFEATURES=1&TYPENAME={0}&", featureName);

			return url;
		}   //  GetFeatureInfoUrl

		#region DescribeFeatureType
		/// <summary>
		/// Builds the GET request from the advertised DescribeFeatureType URL. Without TYPENAME the
		/// request asks for every type the server offers.
		/// </summary>
		private StringBuilder DescribeFeatureTypeUrl()
		{
			StringBuilder url = new StringBuilder(MapInfoHack(GetValue("DescribeFeatureType/Get")));

			// The comma-separated list of all type names from the capabilities document.
			string typeNames = GetValue("FeatureTypeName");

            Dictionary<string, string> parameters = new Dictionary<string, string>()
                                                    	{
                                                    		{"SERVICE", "WFS"},
                                                    		{"REQUEST", "DescribeFeatureType"},
                                                    		{"VERSION", WfsVersion}
                                                    	};

		    if (Settings.Default.DescribeFeatureTypeWithTypeNames)
		    {
                // Listing every type name can make the query string very long.
                Trace.TraceWarning("DescribeFeatureTypeWithTypeNames may require increasing your IIS requestlimits");
		        parameters.Add("TYPENAME", typeNames);
		    }
            BeginQuery(url, parameters);

            return url;
		}   //  DescribeFeatureType

		#endregion

		/// <summary>
		/// This requests/parses the wfs describe feature request.
		/// The organization handling the request (by the URL) should take care of "fixing" 
		/// the request to adhere to the WFS version
		/// </summary>
		/// <param name="info">The info.</param>
		/// <returns>The WfsFeatureInfo.</returns>
        public WfsFeatureInfo GetFeatureInfo(XmlDocument info)
		{
            // Wraps an already loaded response without checking it for an exception report.
            return new WfsFeatureInfo(this, info.DocumentElement);
		}

        public WfsFeatureInfo GetFeatureInfo(string url)
        {
            XmlDocument info = new XmlDocument();
            LoadAndCacheXmlDocument(url, info);

            // Without this check an exception report would be parsed as feature info with no
            // bounds or features.
            if (IsException(info))
                ThrowException(info);

            return new WfsFeatureInfo(this, info.DocumentElement);
        }   //  GetFeatureInfo

		/// <summary>
		/// Writes a GetFeature POST body into sb: a root element carrying service, version and
		/// maxFeatures, then one Query for the type, then an optional Filter. If both boundingBox
		/// and filter are null, no Filter element is written.
		/// </summary>
		public StringBuilder GetFeatureInfoRequest(WfsFeatureTypeInfo featureTypeInfo, double[] boundingBox, IFilter filter, int maxFeatures = 1)
		{
			StringBuilder sb = new StringBuilder();
			using (StringWriter sw = new System.IO.StringWriter(sb))
			{
				using (XmlTextWriter writer = new XmlTextWriter(sw))
				{
					writer.Namespaces = true;
					// The GeoMedia dialect gets an unqualified root element; every other dialect
					// uses wfs:GetFeature.
					if ("geomedia".Equals(Dialect, StringComparison.InvariantCultureIgnoreCase))
						writer.WriteStartElement("GetFeature");
					else
						writer.WriteStartElement("wfs", "GetFeature", WFS);

					// Defend against primitive WFS 1.0.0 implementations
					if (2 == featureTypeInfo.Name.Split(":".ToCharArray()).Length)
					{
						string prefix = featureTypeInfo.Name.Split(":".ToCharArray())[0];
						string ns = GetNamespace(prefix);
						if ( !"autodesk".Equals(Dialect, StringComparison.InvariantCultureIgnoreCase) && ns != null )
							writer.WriteAttributeString("xmlns", prefix, null, ns); 
					}
					writer.WriteAttributeString("service", "WFS");
					writer.WriteAttributeString("version", WfsVersion);
                    // Invariant culture keeps the number free of locale-specific formatting.
                    writer.WriteAttributeString("maxFeatures", maxFeatures.ToString(CultureInfo.InvariantCulture));

					writer.WriteStartElement("wfs", "Query", WFS);
					writer.WriteAttributeString("typeName", featureTypeInfo.Name);
					// srsName is written for every version except 1.0.0.
					if (!"1.0.0".Equals(WfsVersion))
						writer.WriteAttributeString("srsName", featureTypeInfo.Srid);

					if (boundingBox != null)
					{
						IFilter boundsFilter = WfsFilter.PropertyBoundsFilter(featureTypeInfo, boundingBox);
						// The bounds filter comes first and is ANDed with any caller filter; with
						// no caller filter it stands alone.
						filter = filter == null ? boundsFilter : WfsFilter.FilterCollection(new[] { boundsFilter, filter }, "and");
					}
					// An empty filter is skipped so no empty Filter element is sent.
					if (filter != null && !filter.IsEmpty)
					{
						writer.WriteStartElement("Filter", "http://www.opengis.net/ogc");
						filter.Encode(writer);
						writer.WriteEndElement();
					}

					// Closes Query, then the next line closes GetFeature.
					writer.WriteEndElement();

					writer.WriteEndElement();
					// The flush makes sure everything written is in sb before it is returned.
					writer.Flush();
				}
				return sb;
			}
		}

		/// <summary>
		/// The get namespace.
		/// </summary>
		/// <param name="prefix">The prefix.</param>
		/// <returns>The get namespace.</returns>
		private string GetNamespace(string prefix)
		{
			// Returns null for a prefix the manager does not know.
			return _nsmgr.LookupNamespace(prefix);
		}

		/// <summary>
		/// The is exception.
		/// </summary>
		/// <param name="result">The result.</param>
		/// <returns>The is exception.</returns>
		public bool IsException(string result)
		{
			// Matches the end of an element name, so both open and closing tags match, with or
			// without a prefix, e.g. "</ows:ExceptionReport>".
			if (result.Contains("ServiceExceptionReport>"))
				return true;
			if (result.Contains("ExceptionReport>"))
				return true;
			return false;
		}   //  IsException

		/// <summary>
		/// The throw exception.
		/// </summary>
		/// <param name="result">The result.</param>
		public void ThrowException(string result)
		{
			XmlDocument doc = new XmlDocument();
			// With no resolver, parsing does not fetch external resources named in the text.
			doc.XmlResolver = null;
			doc.LoadXml(result);
			ThrowException(doc);
		}   //  ThrowException

		/// <summary>
		/// The is exception.
		/// </summary>
		/// <param name="doc">The doc.</param>
		/// <returns>The is exception.</returns>
		private bool IsException(XmlNode doc)
		{
			// Searches the whole document (//) for three report shapes, using the shared prefix
			// bindings.
			if (doc.SelectSingleNode("//ogc:ServiceExceptionReport", _nsmgr) != null)
				return true;
			if (doc.SelectSingleNode("//ows:ServiceExceptionReport", _nsmgr) != null)
				return true;
			if (doc.SelectSingleNode("//ows:ExceptionReport", _nsmgr) != null)
				return true;
			return false;
		}   //  IsException

		/// <summary>
		/// The throw exception.
		/// </summary>
		/// <param name="doc">The doc.</param>
// ReSharper disable localizableelement
		private void ThrowException(XmlNode doc)
// ReSharper restore localizableelement
		{
			// Always throws. An OGC ServiceException gives one wrapped message with its code
			// attribute. An OWS Exception gives one wrapped exception per ExceptionText with its
			// exceptionCode. A document matching neither shape throws the bare "WfsClient"
			// exception.
			string code = "undetermined";
			XmlNode exception = doc.SelectSingleNode("ogc:ServiceExceptionReport/ogc:ServiceException", _nsmgr);
			ApplicationException apex = new ApplicationException("WfsClient");
			if (exception != null)
			{
				if (exception.Attributes != null)
				{
					XmlNode codeAttr = exception.Attributes.GetNamedItem("code");
					if (codeAttr != null)
						code = codeAttr.Value;
				}

				string msg = exception.InnerText;
				apex = new ApplicationException(string.Format("code: {0}, msg: {1}", code, msg), apex);
			}
			else
			{
				exception = doc.SelectSingleNode("ows:ExceptionReport/ows:Exception", _nsmgr);
				if (exception != null)
				{
					if (exception.Attributes != null)
					{
						XmlNode codeAttr = exception.Attributes.GetNamedItem("exceptionCode");
						if (codeAttr != null)
							code = codeAttr.Value;
					}

					// Each text wraps the previous exception. For texts "A" then "B" with code X,
					// the outer message is "code: X, msg: B", its inner one is "msg: A", and the
					// innermost is "WfsClient".
					foreach (XmlNode exc in exception.SelectNodes("ows:ExceptionText", _nsmgr))
					{
						string msg = exc.InnerText;
						apex = new ApplicationException(string.Format("code: {0}, msg: {1}", code, msg), apex);
					}
				}
			}

			throw apex;
		}   //  ThrowException

		#region Parse Features

		/// <summary>
		/// The fragment's first node is taken as the geometry element and cast to XElement.
		/// </summary>
		public IGeometry GetGeometry(string shapeXml)
		{
			XDocument doc = XDocument.Parse(shapeXml, LoadOptions.None);
			var node = (XElement) doc.FirstNode;
			return GetGeometry(node);
		}   //  GetGeometry

		/// <summary>
		/// Reads coordinates from the first descendant gml:coordinates, then gml:pos, then
		/// gml:posList. Failing all three, it reads a gml:coord with X and Y children, which yields
		/// one point. Only that one coordinate element is read, even for multi-part shapes.
		/// </summary>
		private IGeometry GetGeometry(XElement shapeNode)
		{
			if (shapeNode == null)
				return null;

			XName type = shapeNode.Name;
			XElement coordinates = shapeNode.XPathSelectElement(".//gml:coordinates", _nsmgr) ??
				shapeNode.XPathSelectElement(".//gml:pos", _nsmgr) ??
				shapeNode.XPathSelectElement(".//gml:posList", _nsmgr);

			double[] oValues;
			// Splits on spaces, commas, newlines and tabs, so "1,2 3,4" gives [1,2,3,4].
			if (coordinates != null)
				oValues = coordinates.Value.Split(" ,\r\n\t".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(s => Double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
			else
			{
				coordinates = shapeNode.XPathSelectElement(".//gml:coord", _nsmgr);
				oValues = new[] {
                    Double.Parse(coordinates.XPathSelectElement("gml:X", _nsmgr).Value, CultureInfo.InvariantCulture),
                    Double.Parse(coordinates.XPathSelectElement("gml:Y", _nsmgr).Value, CultureInfo.InvariantCulture)};
			}
			// Even-indexed values become X and odd-indexed values become Y, so [1,2,3,4] gives
			// (1,2) and (3,4). An odd trailing value is dropped by Zip.
			Coordinate[] oCoords = oValues.Where((a, b) => 0 == b % 2)
                                    .Zip(oValues.Where((a, b) => 1 == b % 2), (x, y) => new Coordinate(x, y))
                                    .ToArray();

			// Dispatches on the local name, so the element's prefix does not matter.
			switch (type.LocalName)
			{
				case "Point":
					return new Point(oCoords.First());
				// The curve's points are passed through OffsetCurveBuilder with a zero offset.
				case "Curve":
					var oPrecisionModel = new PrecisionModel();
					var oParams = new BufferParameters();
					var oBuilder = new OffsetCurveBuilder(oPrecisionModel, oParams);
					var oCurve = oBuilder.GetLineCurve(oCoords, 0) ?? oCoords;   // a zero offset gives no curve: the points are the line
					return new LineString(oCurve);
				// Converts each child and returns the first result, or null if there are no
				// children.
				case "curveMember":
					return shapeNode.Elements().Select(GetGeometry).FirstOrDefault();       //HACK: need to handle multiple segments correctly
				case "CompositeCurve":
                    // Each child is converted recursively and rebuilt as a LineString from its
                    // coordinates, so every child must yield a geometry.
                    var nodes = shapeNode.Elements().Select(GetGeometry);
                    var segments = nodes.Select(s => new LineString(s.Coordinates.ToArray()));
                    return new MultiLineString(segments.ToArray());
				// All of these become one LineString from the single coordinate list found above.
				case "Line":
				case "LineString":
				case "MultiLineString":
				case "Surface":
				case "MultiSurface":
				case "CompositeSurface":    //Hack: way oversimplified
					return new LineString(oCoords);
				// Two opposite corners form a closed five-point ring. For example, (0,0) and (2,1)
				// give (0,0),(2,0),(2,1),(0,1),(0,0).
				case "Box":
					var oOne = oCoords.First();
					var oOther = oCoords.Skip(1).First();
					var oOuterBox = new LinearRing(new[] {oOne, new Coordinate(oOther.X, oOne.Y), oOther, new Coordinate(oOne.X, oOther.Y), oOne});
					return new Polygon(oOuterBox);
				case "Polygon":
				case "MultiPolygon": //Hack: Way oversimplified
					// The coordinate list is used as the shell as given, so it must meet
					// NetTopologySuite's ring rules: closed and at least four points.
					var oOuterRing = new LinearRing(oCoords);
					return new Polygon(oOuterRing);
				default:
                    // The message shows the full expanded name, including its namespace.
                    throw new ApplicationException(string.Format("Unknown Geometry Type: {0}", type));
			}
		}

		#endregion Parse Features

		internal StringBuilder GetCapabilitiesUrl()
		{
			// Uses the version the server reported, not the one first requested.
			return CreateCapabilitiesUrl(BaseUrl, WfsVersion);
		}  

		/// <summary>
		/// for "GET" requests
		/// </summary>
		/// <returns>The get feature url.</returns>
		private StringBuilder GetFeatureGetUrl()
		{
			// The dialect host rewrite is applied to the advertised GET endpoint.
			return new StringBuilder(MapInfoHack(GetValue("GetFeature/Get")));
		}   //  GetFeatureGetUrl

		/// <summary>
		/// for "POST" requests
		/// </summary>
		/// <returns>The get feature url.</returns>
		internal StringBuilder GetFeaturePostUrl()
		{
			// The advertised POST endpoint is replaced when it contains a comma and a POSTXML
			// value exists.
			return new StringBuilder(FixPostUrl(GetValue("GetFeature/Post")));
		}   //  GetFeaturePostUrl

		#region DescribeFeatureType

		/// <summary>
		/// Picks the transport. If only one method is advertised it is used; if both are,
		/// preferPost decides (true gives POST, false gives GET); if neither is, this throws. The
		/// schema response is then parsed into a dictionary per type.
		/// </summary>
		public IDictionary<string, IDictionary<string, string>> GetFeatureTypeInfo(bool preferPost)
		{
			Trace.WriteLine("GetFeatureTypeInfo for ALL feature types");
			bool hasGet = !string.IsNullOrEmpty(GetValue("DescribeFeatureType/Get"));
			bool hasPost = !string.IsNullOrEmpty(GetValue("DescribeFeatureType/Post"));

			bool usePost = hasPost && (!hasGet || preferPost);
			bool useGet = hasGet && ( !hasPost || !preferPost );

			XmlDocument featureType = new XmlDocument();
			featureType.XmlResolver = null;
			// Registered before parsing, because the schema queries below use the xs prefix.
			_nsmgr.AddNamespace("xs", "http://www.w3.org/2001/XMLSchema");
			if (usePost)
			{
				Trace.WriteLine("POST DescribeFeatureType");
				string url = GetValue("DescribeFeatureType/Post");
				if (!string.IsNullOrEmpty(url))
					url = FixPostUrl(url);
				else
					url = GetValue("DescribeFeatureType/Get");
				StringBuilder payload = CreateDescribeFeatureTypeRequestData();
				Trace.WriteLine("POST: " + url, "OGC");
				Trace.WriteLine("BODY: " + payload, "OGC");
				// Unlike the GET branch, the response text is parsed directly rather than through
				// LoadAndCacheXmlDocument.
				string responseText = SendWebRequest(url, Encoding.UTF8.GetBytes(payload.ToString()));
				featureType.LoadXml(responseText);
			}
			else if (useGet)
			{
				Trace.WriteLine("GET DescribeFeatureType (may result in multiple requests)");
				StringBuilder url = DescribeFeatureTypeUrl();
				Trace.WriteLine("GET: " + url, "OGC");
				LoadAndCacheXmlDocument(url.ToString(), featureType);
			} 
			else
			{
				throw new ApplicationException("DescribeFeatureType not supported");
			}

			return GetFeatureTypeInfo(featureType);
		} //  GetFeatureTypeInfo

		/// <summary>
		/// Some servers have a bug in their GetCapabilities Document where they return an ill-formed Post url for
		/// DescribeFeatureType requests. Should match these whenever possible...
		/// </summary>
		/// <param name="postUrl"></param>
		/// <returns></returns>
		private string FixPostUrl(string postUrl)
		{
			if (!postUrl.Contains(","))
				return postUrl;     // hopefully ok
			string extPostUrl = GetValue("POSTXML");
		    if (!string.IsNullOrEmpty(extPostUrl))
		        return extPostUrl;
			return postUrl;
		}

		private StringBuilder CreateDescribeFeatureTypeRequestData()
		{
			StringBuilder payload = new StringBuilder();
			// Every advertised type name is requested; the list is split on commas.
			string[] names = GetValue("FeatureTypeName").Split(",".ToCharArray());
			using (StringWriter sw = new StringWriter(payload))
			{
				using (XmlTextWriter writer = new XmlTextWriter(sw))
				{
					writer.Namespaces = true;
					writer.WriteStartElement("wfs", "DescribeFeatureType", WFS);
					List<string> nameSpaces = new List<string>();
					// gmgml is declared on the root whenever the shared manager knows it.
					if (_nsmgr.HasNamespace("gmgml"))
					{
						writer.WriteAttributeString("xmlns", "gmgml", null, _nsmgr.LookupNamespace("gmgml"));
						nameSpaces.Add("gmgml");
					}
					// In the MapInfo dialect each name's prefix (text before its last colon) is
					// declared once, provided the manager knows its URI. The nameSpaces list stops
					// a second declaration of gmgml or of a repeated prefix.
					if ("mapinfo".Equals(Dialect))
					{
						foreach (string name in names)
						{
							if (name.Contains(':'))
							{
								string prefix = name.Substring(0, name.LastIndexOf(':'));
								if (_nsmgr.HasNamespace(prefix) && !nameSpaces.Contains(prefix))
								{
									nameSpaces.Add(prefix);
									writer.WriteAttributeString("xmlns", prefix, null, _nsmgr.LookupNamespace(prefix));
								}
							}
						}
					}
					writer.WriteAttributeString("service", "WFS");
					writer.WriteAttributeString("version", WfsVersion);

					// One TypeName element per advertised name, in list order.
					foreach (string name in names)
					{
						writer.WriteStartElement("wfs", "TypeName", WFS);
						writer.WriteValue(name);
						writer.WriteEndElement();
					}

					writer.WriteEndElement();
				}
			}
			return payload;
		}   //  CreateDescribeFeatureTypeRequestData

		/// <summary>
		/// Merges the schema's prefixes into the shared manager and then reads its top-level
		/// elements. The imported schemas are loaded and merged only when the top-level document
		/// yields no types. A type already found is kept, and later duplicates are ignored.
		/// </summary>
		internal IDictionary<string, IDictionary<string, string>> GetFeatureTypeInfo(XmlDocument info)
		{
			Dictionary<string, IDictionary<string, string>> result = new Dictionary<string, IDictionary<string, string>>();

			if (IsException(info))
				ThrowException(info);

			// Set and unset prefiix for each request. IMS goofy.
			AddNamespaces(info.DocumentElement);
			AddLayer(result, info);

			if (result.Count == 0)
			{
				// Try in xs:import
				XmlNodeList schemaNodes = info.DocumentElement.SelectNodes("xs:import", _nsmgr);
				foreach (XmlNode node in schemaNodes)
				{
					// Each import must carry schemaLocation; its value is loaded as given.
					string location = node.Attributes["schemaLocation"].Value;
					info = new XmlDocument();
                    LoadAndCacheXmlDocument(location, info);
					if (IsException(info))
						ThrowException(info);
					AddNamespaces(info.DocumentElement);
					AddLayer(result, info);
				}
			}
			return result;
		}   //  GetFeatureTypeInfo

		// IMS: if incoming requested feature type does not have namespace prefix, add the namespace
		// prefix of the first requested feature type.
		internal string forcePrefix(string value)
		{
			if (value == null || value.Contains(":"))
				return value;
			_prefix = _prefix ?? extractNamespacePrefix(GetValue("FeatureTypeName").Split(',').First());
			return _prefix + value;
		}

		// IMS: pass prefix associated with feature type(s) that was(were) requested
		private string extractNamespacePrefix(string value)
		{
			// Returns the text up to and including the first colon, e.g. "gmgml:demneioType" gives
			// "gmgml:", and returns "" when there is no colon.
			if (value == null || !value.Contains(":"))
				return "";
			return value.Substring(0, 1+value.IndexOf(":"));
		}

		/// <summary>
		/// For each top-level element, the key is its type's prefix plus its name. It then finds
		/// the complexType named by the type's local part and records each sequence child. Each
		/// child is stored as name to type, or as "complex" when it has no type attribute. Two
		/// children with the same name make Dictionary.Add throw.
		/// </summary>
		private void AddLayer(Dictionary<string, IDictionary<string, string>> result, XmlDocument info)
		{
			// element:
			//	<xs:element name="demneio" type="gmgml:demneioType" substitutionGroup="gml:_Feature"/>
			XmlNodeList schemaNodes = info.DocumentElement.SelectNodes("xs:element", _nsmgr);
			foreach (XmlNode elem in schemaNodes)
			{
				string elemName = elem.Attributes["name"].Value;
				string elemType = elem.Attributes["type"].Value;
				// map prefix of elemType with prefix for elemName
				elemName = extractNamespacePrefix(elemType) + elemName;

				if (!result.ContainsKey(elemName))
				{
					Dictionary<string, string> columns = new Dictionary<string, string>();
					result.Add(elemName, columns);

					// Snag the complex type especially geometry type

					elemType = elemType.Split(":".ToCharArray()).Last();
					XmlNode complexType = info.DocumentElement.SelectSingleNode(
						string.Format("xs:complexType[@name='{0}']", elemType), _nsmgr);

					XmlNodeList elements = complexType.SelectNodes("xs:complexContent/xs:extension/xs:sequence/xs:element", _nsmgr);
					foreach (XmlNode node in elements)
					{
						string name = node.Attributes["name"].Value;
						if (node.Attributes["type"] != null)
						{
							string type = node.Attributes["type"].Value;
							columns.Add(name, type);
						}
						else
						{
							columns.Add(name, "complex");
						}
					}
				}
			}
		}   //  AddLayer
		#endregion DescribeFeatureType

		private string MapInfoHack(string getUrl)
		{
			if ("mapinfo".Equals(Dialect))
			{
				Uri url = new Uri(BaseUrl);
				// Replace changes every occurrence of "localhost" in the advertised URL to the
				// host of BaseUrl.
				getUrl = getUrl.Replace("localhost", url.Host);
			}
			return getUrl;
		}

		#region WfsFeatureInfo class
		/// <summary>
		/// Holds one GetFeature response: the envelope as numbers and one name-to-value dictionary
		/// per feature, in document order.
		/// </summary>
		public class WfsFeatureInfo
		{
			public readonly double[] Bounds;
			public readonly IList<IDictionary<string, string>> Features;
			private string _geometryField;

			internal WfsFeatureInfo(WfsClient client, XmlElement response)
			{
				// The envelope text is split on commas.
				string[] flushedBounds = client.GetValue("ENVELOPE", response).Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
				Bounds = flushedBounds.Select((n) => {
					double d;
					if (Double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
					// A token that does not parse becomes double.MaxValue only if it equals
					// MaxValue's invariant string, and double.MinValue otherwise; "abc" becomes
					// MinValue.
					return double.MaxValue.ToString(CultureInfo.InvariantCulture).Equals(n) ? double.MaxValue : double.MinValue;
				}).ToArray();

				Features = new List<IDictionary<string, string>>();

				// GeoServer WFS 1.1.0 does not count featureMember(s) correctly.
				if (client.Dialect == "geoserver" && client.WfsVersion == "1.1.0")
					LoadFeatureMembers(client.GetNodes("FEATUREMEMBERS", response));
				else
					LoadFeatureMembers(client.GetNodes("FEATUREMEMBER", response));
			}   //  WfsFeatureInfo

			/// <summary>
			/// The first child of each member is the feature, and members with no child are skipped
			/// before a dictionary is added. The feature's attributes are stored first, then each
			/// child's name with its InnerXml. Geometry columns therefore hold GML markup, and a
			/// repeated name makes Add throw.
			/// </summary>
			private void LoadFeatureMembers(XmlNodeList featureNodes)
			{
				foreach (XmlElement featureMember in featureNodes)
				{
					var columns = new Dictionary<string, string>();

					var feature = featureMember.FirstChild;
					if (null == feature)
						continue;
					Features.Add(columns);

					if (feature.Attributes != null)
					{
						foreach (XmlAttribute att in feature.Attributes)
						{
							columns.Add(att.Name, att.Value);
						}
					}
					foreach (XmlNode node in feature)
					{
						columns.Add(node.Name, node.InnerXml);
					}
				}
			}   //  LoadFeatureMembers

			/// <summary>
			/// Return the name of the feature field that has coordinates
			/// </summary>
			/// <returns></returns>
			public string GetGeometryField()
			{
				// Each column value must contain a Point, Polygon or Line opening tag and a coord,
				// coordinates, pos or posList element closed with the same prefix and name. For
				// example, "<gml:Point><gml:pos>1 2</gml:pos></gml:Point>" matches. The break only
				// ends the scan of one feature, so a later feature with a match overwrites the
				// result. If nothing matches, null is returned and the search runs again on the
				// next call.
				if ( string.IsNullOrEmpty(_geometryField) )
					foreach ( var f in Features )
					{
						var xys = f.Where(key =>
						                  new Regex(@"<(\w+:)?(Polygon|Point|Line)").IsMatch(key.Value) &&
						                  new Regex(@"<(\w+:)?(coord|coordinates|pos|posList)\W.*</\1\2>", RegexOptions.Singleline).IsMatch(key.Value)
						              );
                        foreach (var xy in xys)
						{
							_geometryField = xy.Key;
							break;
						}
					}
				return _geometryField;
			}
		}   //  WfsFeatureInfo subclass
		#endregion WfsFeatureInfo class
	}   //  WfsClient class
}   //  Dorveren.GIS.OGC.Wfs namespace
