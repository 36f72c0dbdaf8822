/*
 * Declares one operation that takes an OGC client, a URL and a target XmlDocument.
 */
using System.Xml;

namespace Dorveren.GIS.OGC
{
	public interface ICacheService
	{
		void LoadAndCacheXmlDocument(OgcClient ogcClient, string url, XmlDocument doc);
	}
}
