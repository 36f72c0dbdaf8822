/*
 * Queries a WMS server. Initialize downloads the GetCapabilities document, picks a
 * version-specific XPath table from the version the server reports, and parses the root layer tree
 * and the GetMap endpoints. The fields set there (_xmlDoc, _nsmgr, _wmsXPath, WmsVersion) are
 * shared by every GetNode, GetValue and URL builder, so Initialize must run before any of them.
 * GetMapInfoUrl builds GetMap request URLs. GenerateMapLegend matches dataset names to top-level
 * child layers, downloads their legend images and stacks them into one bitmap, or falls back to
 * GetLegendGraphic or a list of titles only. The nested classes hold the parsed layers, styles and
 * downloaded images.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace Dorveren.GIS.OGC.Wms
{
	public class WmsClient : OgcClient
	{
		/// <summary>
		/// Set by Initialize and shared by the lookups below; they stay null until then.
		/// </summary>
		private XmlNamespaceManager _nsmgr;
		private OgcXPath _wmsXPath;
		private XmlDocument _xmlDoc;

		/// <summary>
		/// Create a new instance of the WMS client connecting to the WMS server at the specified url.
		/// </summary>
		/// <param name="url">The url of the WMS to query</param>
		/// <param name="timeout">Request timeout in seconds</param>
		/// <param name="credentials">Credentials for authentication</param>
		public WmsClient(string url, int timeout, ICredentials credentials)
			: base(url, timeout, credentials)
		{
		}

		/// <summary>
		/// Returns the WMS version in use if a GetCapabilities request is sent to the
		/// server. This value is not set until a GetCapabilities method has been called.
		/// </summary>
		public string WmsVersion { get; private set; }

		/// <summary>
		/// Root layer offered by the WMS instance
		/// </summary>
		public WmsServerLayer Layer { get; private set; }

		/// <summary>
		/// URLs a client can use to submit a WMS GetMap request.
		/// </summary>
		public WmsOnlineResource[] GetMapRequests { get; private set; }

		/// <summary>
		/// Performs a GetCapabilities operation on the WMS server based on the version specified.
		/// </summary>
		/// <param name="version">Version of the service to initialize</param>
		public void Initialize(string version)
		{
			// An existing Dialect is kept; otherwise it is built from the requested version, e.g.
			// "1.1.1" gives "wms1.1.1".
			if (string.IsNullOrEmpty(Dialect))
			{
				Dialect = "wms" + version;
			}
			string url = CreateCapabilitiesUrl(BaseUrl, version).ToString();
			var doc = new XmlDocument();
			LoadAndCacheXmlDocument(url, doc);
			_xmlDoc = doc;
			_nsmgr = new XmlNamespaceManager(doc.NameTable);
			// The version comes from the server's reply, not from the argument, so a server that
			// answers 1.1.1 to a 1.3.0 request gets the 1.1.1 XPath table; a root element without
			// a version attribute throws here.
			WmsVersion = doc.DocumentElement.Attributes["version"].Value;
			// Throws ApplicationException for any version other than 1.0.0, 1.1.0, 1.1.1 or 1.3.0.
			_wmsXPath = WmsXPathFactory.GetXPath(WmsVersion, Dialect);
			// Must follow the assignments above, since parsing resolves every path through
			// _wmsXPath and _nsmgr.
			ParseCapabilities(doc);
		}

		private static StringBuilder CreateCapabilitiesUrl(string url, string version)
		{
			var result = new StringBuilder(url);
			BeginQuery(result, new Dictionary<string, string>
			{
			{ "SERVICE", "WMS" },
			{ "REQUEST", "GetCapabilities" },
			{ "VERSION", version }
			});
			return result;
		}

		internal StringBuilder GetCapabilitiesUrl()
		{
			// Uses the version the server reported, so the VERSION parameter only has a value
			// after Initialize.
			return CreateCapabilitiesUrl(BaseUrl, WmsVersion);
		}

		private void ParseCapabilities(XmlDocument doc)
		{
			if (doc.DocumentElement == null)
			{
				return;
			}
			WmsVersion = doc.DocumentElement.Attributes["version"].Value;
			_nsmgr.AddNamespace(string.Empty, "http://www.opengis.net/wms");
			// For 1.3.0 the sm prefix maps to the WMS namespace; for older versions it maps to no
			// namespace, so the same sm: paths match the un-namespaced elements of those
			// documents.
			_nsmgr.AddNamespace("sm", WmsVersion == "1.3.0" ? "http://www.opengis.net/wms" : "");
			_nsmgr.AddNamespace("xlink", "http://www.w3.org/1999/xlink");
			_nsmgr.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
			XmlNode xnCapability = doc.DocumentElement.SelectSingleNode("sm:Capability", _nsmgr);
			ParseCapability(xnCapability);
		}

		private void ParseCapability(XmlNode xnCapability)
		{
			// ParseRequest searches the whole document through _xmlDoc, not xnCapability.
			ParseRequest();
			XmlNode xmlLayer = xnCapability.SelectSingleNode("sm:Layer", _nsmgr);
			Layer = ParseLayer(xmlLayer);
		}

		/// <summary>
		/// Builds a layer and, recursively, every nested Layer element into a tree whose children
		/// link back to their parents.
		/// </summary>
		private WmsServerLayer ParseLayer(XmlNode xmlLayer)
		{
			// Bounding-box strings are parsed with the invariant culture, so the decimal point is
			// read the same way under any machine locale.
			var wmsServerLayer = new WmsServerLayer
			{
				Name = _wmsXPath.GetText("Layer/Name", xmlLayer, _nsmgr),
				Title = _wmsXPath.GetText("Layer/Title", xmlLayer, _nsmgr),
				CRS = _wmsXPath.GetValues("Layer/SRS", xmlLayer, _nsmgr).ToArray(),
				BoundingBox = _wmsXPath.GetValues("Layer/BBOX", xmlLayer, _nsmgr).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray()
			};
			// Only the style's legend URL is read; Style stays null when the URL is absent or
			// empty, and GenerateMapLegend relies on that to skip the layer.
			string legendUrl = _wmsXPath.GetText("Layer/Style", xmlLayer, _nsmgr);
			if (!string.IsNullOrEmpty(legendUrl))
			{
				wmsServerLayer.Style = new WmsLayerStyle
				{
					LegendUrl = new WmsStyleLegend
					{
						OnlineResource = new WmsOnlineResource
						{
							OnlineResource = legendUrl
						}
					}
				};
			}
			// Selects only direct child Layer elements; a leaf layer gets a zero-length
			// ChildLayers array when the list is empty.
			XmlNodeList xmlNodeList = xmlLayer.SelectNodes("sm:Layer", _nsmgr);
			if (xmlNodeList != null)
			{
				wmsServerLayer.ChildLayers = new WmsServerLayer[xmlNodeList.Count];
				for (int i = 0; i < xmlNodeList.Count; i++)
				{
					wmsServerLayer.ChildLayers[i] = ParseLayer(xmlNodeList[i]);
					// Set after the child has been parsed; the child's BoundingBox getter uses it
					// to fall back to the parent's box.
					wmsServerLayer.ChildLayers[i].ParentLayer = wmsServerLayer;
				}
			}
			return wmsServerLayer;
		}

		private void ParseRequest()
		{
			ParseGetMapRequest(GetNode("GetMap"));
		}

		private void ParseGetMapRequest(XmlNode xnGetMap)
		{
			// Each comma-separated entry of the Get URL text becomes its own resource, so two
			// entries give a two-element GetMapRequests.
			string[] urls = GetValue("DCPType/Get", xnGetMap).Split(',');
			var resources = new WmsOnlineResource[urls.Length];
			for (int i = 0; i < urls.Length; i++)
			{
				resources[i] = new WmsOnlineResource
				{
					Type = "Get",
					OnlineResource = urls[i]
				};
			}
			GetMapRequests = resources;
		}

		/// <summary>
		/// These overloads turn a logical key such as "GetMap" into the version-specific XPath; the
		/// overloads without a node search from the document root.
		/// </summary>
		public XmlNode GetNode(string p, XmlNode node)
		{
			return node.SelectSingleNode(_wmsXPath.Xpath(p), _nsmgr);
		}

		public XmlNode GetNode(string p)
		{
			return _xmlDoc.DocumentElement.SelectSingleNode(_wmsXPath.Xpath(p), _nsmgr);
		}

		public string GetValue(string p, XmlNode node)
		{
			return _wmsXPath.GetText(p, node, _nsmgr);
		}

		public string GetValue(string p)
		{
			return _wmsXPath.GetText(p, _xmlDoc.DocumentElement, _nsmgr);
		}

		/// <summary>
		/// Generates a URI that uses GetLegendGraphic to request a legend for a group of layers.
		/// </summary>
		private StringBuilder GetLegendGraphicUrl(IEnumerable<WmsServerLayer> layers)
		{
			// Throws when the capabilities list no GetLegendGraphic request or when no layer is
			// given.
			XmlNode node = GetNode("GetLegendGraphic");
			if (node == null)
			{
				throw new ApplicationException("Service does not support GetLegendGraphic");
			}
			if (layers.FirstOrDefault() == null)
			{
				throw new ApplicationException("GetLegendGraphic requires at least one LAYER");
			}
			// The request base is the Get URL listed under the GetLegendGraphic entry, not under
			// GetMap.
			var url = new StringBuilder(GetValue("DCPType/Get", node));
			var size = new Size(16, 16);
			BeginQuery(
				url, new Dictionary<string, string>
				{
				{ "SERVICE", "WMS" },
				{ "REQUEST", "GetLegendGraphic" },
				{ "VERSION", WmsVersion }
				});
			// Only the first layer is requested, as a fixed 16 by 16 PNG.
			url.AppendFormat(
				"LAYER={0}&WIDTH={1}&HEIGHT={2}&FORMAT={3}&SLD_VERSION=1.1.0",
				layers.First().Name, size.Width, size.Height, "image/png");
			return url;
		}

		public StringBuilder GetMapInfoUrl(IEnumerable<WmsServerLayer> layers, Size size, double[] envelope,
			string crs = "")
		{
			// The WMS spec mandates that layers be drawn from 'bottom' to 'top'.
			WmsServerLayer[] orderedLayers = layers.Reverse().ToArray();
			var url = new StringBuilder(GetValue("DCPType/Get", GetNode("GetMap")));
			BeginQuery(
				url,
				new Dictionary<string, string>
				{
				{ "SERVICE", "WMS" },
				{ "REQUEST", "GetMap" },
				{ "VERSION", WmsVersion }
				});
			url.AppendFormat("WIDTH={0}&HEIGHT={1}&FORMAT=image/{2}&TRANSPARENT=TRUE",
				size.Width, size.Height, "png");
			// envelope must hold at least four numbers; they are written with the invariant
			// culture.
			string[] coordinates = (from n in envelope
								select n.ToString(CultureInfo.InvariantCulture)).ToArray();
			// The CRS is the argument, else the root layer's first CRS, else EPSG:4326.
			if (string.IsNullOrEmpty(crs) && 0 < Layer.CRS.Length)
			{
				crs = Layer.CRS[0];
			}
			if (string.IsNullOrEmpty(crs))
			{
				crs = "EPSG:4326";
			}
			string format;
			// Versions 1.0.0 to 1.1.1 take the SRS parameter; every other version takes CRS.
			switch (WmsVersion)
			{
				case "1.1.1":
				case "1.1.0":
				case "1.0.0":
					format = "&SRS={4}&BBOX={0},{1},{2},{3}";
					break;
				default:
					// For a nine-character CRS that starts with EPSG:4, such as EPSG:4326, each
					// coordinate pair is swapped: envelope {0,1,2,3} becomes BBOX=1,0,3,2.
					if (crs.StartsWith("EPSG:4") && crs.Length == 9)
					{
						format = "&CRS={4}&BBOX={1},{0},{3},{2}";
					}
					else
					{
						format = "&CRS={4}&BBOX={0},{1},{2},{3}";
					}
					break;
			}
			url.AppendFormat(format, coordinates[0], coordinates[1], coordinates[2],
				coordinates[3], crs);
			// Names follow the reversed order, so layers A, B give LAYERS=B,A.
			url.AppendFormat("&LAYERS={0}", string.Join(",", orderedLayers.Select(l => l.Name)));
			url.Append("&STYLES=");
			return url;
		}

		/// <summary>
		/// A layer matches by exact name, by a dataset ending in a colon plus the name ("ns:roads"
		/// matches layer roads), or by exact title.
		/// </summary>
		private bool MatchLayerToDataset(string[] datasets, WmsServerLayer layer)
		{
			if (datasets.Contains(layer.Name))
			{
				return true;
			}
			if (datasets.Any(d => d.EndsWith(":" + layer.Name)))
			{
				return true;
			}
			return datasets.Contains(layer.Title);
		}

		public Image GenerateMapLegend(IEnumerable<string> datasets)
		{
			string[] ds = datasets.ToArray();
			// Only direct children of the root layer are matched, not deeper descendants.
			WmsServerLayer[] matchedLayers = Layer.ChildLayers.Where(l => MatchLayerToDataset(ds, l)).ToArray();
			IEnumerable<WmsLayerStyle> styles = matchedLayers.Where(l => null != l.Style).Select(l => l.Style);
			IEnumerable<WmsStyleLegend> legends = styles.Where(s => null != s.LegendUrl).Select(s => s.LegendUrl);
			// Each legend URL is downloaded in turn; a failed download throws out of this method.
			Image[] legendImages = legends.Select(url => GetMapInfo(url.OnlineResource.OnlineResource).AsImage()).ToArray();
			int height;
			Graphics graphics;
			if (legendImages.Length == 0)
			{
				// When there are no legend images, GetLegendGraphic is used if the server lists
				// it, and it covers only the first matched layer.
				if (GetNode("GetLegendGraphic") != null && matchedLayers.Any())
				{
					string legendGraphicUrl = GetLegendGraphicUrl(matchedLayers).ToString();
					return GetLegendGraphic(legendGraphicUrl).AsImage();
				}
				// Title-only fallback: 28 pixels per layer plus 24, so three layers give a 200 by
				// 108 bitmap with titles at y 10, 38 and 66.
				height = 24 + 28 * matchedLayers.Count();
				var image = new Bitmap(200, height);
				graphics = Graphics.FromImage(image);
				Brush brush = new SolidBrush(Color.Black);
				var font = new Font(new FontFamily("Tahoma"), 8f, FontStyle.Regular);
				int y = 10;
				foreach (WmsServerLayer wmsServerLayer in matchedLayers)
				{
					graphics.DrawString(wmsServerLayer.Title, font, brush, 10f, y);
					y += 28;
				}
				return image;
			}
			height = 24 + legendImages.Sum(img => Math.Max(img.Height, 28));
			var legendImage = new Bitmap(200, height);
			graphics = Graphics.FromImage(legendImage);
			using (var backgroundBrush = new SolidBrush(Color.FromArgb(255, 254, 246)))
			{
				using (var region = new Region(new Rectangle(0, 0, legendImage.Width, legendImage.Height)))
				{
					graphics.FillRegion(backgroundBrush, region);
				}
			}
			int top = 10;
			Brush textBrush = new SolidBrush(Color.Black);
			var textFont = new Font(new FontFamily("Arial"), 10f, FontStyle.Regular);
			// Uses the same Style and LegendUrl filter, in the same order, as legendImages, so
			// index j pairs each layer with its image.
			WmsServerLayer[] legendLayers = matchedLayers.Where(l => null != l.Style && null != l.Style.LegendUrl).ToArray();
			for (int j = 0; j < legendLayers.Length; j++)
			{
				string title = legendLayers[j].Title;
				Image layerImage = legendImages[j];
				graphics.DrawImage(layerImage, new Point(10, top));
				// The title starts at least 28 pixels to the right of the image's left edge.
				graphics.DrawString(title, textFont, textBrush, 10 + Math.Max(28, layerImage.Width), top);
				top += Math.Max(layerImage.Height, 24);
			}
			top += 10;
			// Rows reserve at least 28 pixels in the height but advance by at least 24, so the
			// bitmap can be too tall; two 20-pixel images give a height of 80 while top ends at
			// 68, so the image is cropped to 68.
			return top < legendImage.Height ? legendImage.Clone(new Rectangle(0, 0, legendImage.Width,
				top), legendImage.PixelFormat) : legendImage;
		}

		/// <summary>
		/// Sends a GET with the given credentials and copies the whole response into a WmsMapInfo
		/// before the response is closed.
		/// </summary>
		public static WmsMapInfo GetMapInfo(string url, ICredentials credentials)
		{
			WebRequest webRequest = WebRequest.Create(url);
			SetCredentials(webRequest, credentials);
			webRequest.Method = "GET";
			using (WebResponse webResponse = webRequest.GetResponse())
			{
				using (Stream responseStream = webResponse.GetResponseStream())
				{
					return new WmsMapInfo(responseStream);
				}
			}
		}

		public WmsMapInfo GetMapInfo(string url)
		{
			return GetMapInfo(url, Credentials);
		}

		internal WmsMapInfo GetLegendGraphic(string url)
		{
			WebRequest webRequest = WebRequest.Create(url);
			SetCredentials(webRequest, Credentials);
			webRequest.Method = "GET";
			using (WebResponse webResponse = webRequest.GetResponse())
			{
				using (Stream responseStream = webResponse.GetResponseStream())
				{
					return new WmsMapInfo(responseStream);
				}
			}
		}

		public bool SupportsRequestCapability(string capability)
		{
			return null != GetNode(capability);
		}

		public class WmsServerLayer
		{
			public string[] CRS;
			public string Name;

			public WmsServerLayer ParentLayer;
			public WmsLayerStyle Style;
			public string Title;

			private double[] _boundingBox;

			public WmsServerLayer[] ChildLayers { get; set; }

			/// <summary>
			/// An empty array falls back to the parent's box, recursively up the tree; ParseLayer
			/// always assigns an array.
			/// </summary>
			public double[] BoundingBox
			{
				get
				{
					if (_boundingBox.Length == 0 && ParentLayer != null)
					{
						return ParentLayer.BoundingBox;
					}
					return _boundingBox;
				}
				set { _boundingBox = value; }
			}
		}

		public class WmsOnlineResource
		{
			public string OnlineResource;
			public string Type;
		}

		public class WmsStyleLegend
		{
			public WmsOnlineResource OnlineResource;
			public Size Size;
		}

		public class WmsLayerStyle
		{
			public WmsStyleLegend LegendUrl;
			public string Name;
			public string Title;
		}

		public class WmsMapInfo
		{
			private readonly Image _image;
			private readonly MemoryStream _stream = new MemoryStream();    // GDI+ reads the image from it for the image's lifetime

			internal WmsMapInfo(Stream response)
			{
				// The response is copied because the caller disposes it as soon as this
				// constructor returns.
				response.CopyTo(_stream);
				_image = Image.FromStream(_stream);
			}

			public void Save(string fileName)
			{
				_image.Save(fileName);
			}

			internal Image AsImage()
			{
				return _image;
			}
		}
	}
}
