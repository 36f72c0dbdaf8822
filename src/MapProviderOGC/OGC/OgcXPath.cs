/*
 * Looks up named XPath expressions per dialect and turns the nodes they select into text.
 * Subclasses fill the lookup tables through Register, either in or after construction. GetText
 * selects nodes by name and maps each one through that name's post-processor if one exists, else
 * its inner text. It joins the results with commas, and GetValues splits that string back into
 * separate values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Dorveren.GIS.OGC
{
    internal class OgcXPath
    {
        protected readonly string Dialect;
        protected readonly IDictionary<string, string> Xpaths;
        protected readonly IDictionary<string, PostProcessorHandler> PostProcessors;

        public OgcXPath(string dialect)
        {
            Dialect = dialect;
            Xpaths = new Dictionary<string, string>();
            PostProcessors = new Dictionary<string, PostProcessorHandler>();
        }

        /// <summary>
        /// Registering a name again replaces both its XPath and its post-processor.
        /// </summary>
        protected void Register(string name, string xpath, PostProcessorHandler processor)
        {
            Xpaths[name] = xpath;
            PostProcessors[name] = processor;
        }

        public string Xpath(string name)
        {
            // An unregistered name throws KeyNotFoundException from the dictionary.
            return Xpaths[name];
        }

        public string GetText( string name, XmlNode node, XmlNamespaceManager nsmgr)
        {
            string xp = Xpath(name);
            var xn = node.SelectNodes(xp, nsmgr);

            // Post-processor results that are null are dropped before joining, so they leave no
            // empty slots between the commas.
            return string.Join(",", PostProcess(name, xn, nsmgr).Where(n => null != n));
        }

        public IEnumerable<string> GetValues(string name, XmlNode node, XmlNamespaceManager nsmgr)
        {
            // Splits on both commas and spaces, so texts "1 2" and "3" join to "1 2,3" and come
            // back as "1", "2", "3".
            var values = GetText( name, node, nsmgr).Split( ", ".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries );
            return values;
        }

        private IEnumerable<string> PostProcess(string name, XmlNodeList nodeList, XmlNamespaceManager nsmgr)
        {
            // Runs lazily while the join consumes it, handing each node to the registered handler
            // or taking its InnerText.
            if (PostProcessors.ContainsKey(name))
                foreach (XmlNode n in nodeList)
                    yield return PostProcessors[name]( n, nsmgr );
            else
                foreach (XmlNode n in nodeList)
                    yield return n.InnerText;
        }

    }
}
