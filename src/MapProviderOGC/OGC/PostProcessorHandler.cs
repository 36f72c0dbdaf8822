/*
 * Delegate that turns a selected XML node, resolved with a namespace manager, into a string.
 */
using System.Xml;

namespace Dorveren.GIS.OGC
{
	public delegate string PostProcessorHandler(XmlNode node, XmlNamespaceManager nsmgr);
}
