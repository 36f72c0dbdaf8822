// Stand-in for the Welririx host's XmlUtils: reads attributes and nodes of a config document.
using System;
using System.Xml;

namespace Welririx.GIS
{
    public static class XmlUtils
    {
        /// <summary>
        /// The attribute's value (of the node at path, if one is given); its default when it is missing,
        /// or an error naming it when it is required.
        /// </summary>
        public static string ExtractAttributeValueAsString(XmlNode node, string caller, string path, string name, bool required = true, string defaultValue = null)
        {
            XmlAttribute attribute = GetNode(node, caller, path ?? ".", required)?.Attributes?[name];
            if (attribute != null)
                return attribute.Value;
            if (required)
                throw new ApplicationException(string.Format("{0}: the required attribute '{1}' is missing", caller, name));
            return defaultValue;
        }

        public static bool ExtractAttributeValueAsBool(XmlNode node, string caller, string path, string name, string defaultValue, bool required = true)
        {
            string value = ExtractAttributeValueAsString(node, caller, path, name, required, defaultValue);
            return "1".Equals(value) || "true".Equals(value, StringComparison.OrdinalIgnoreCase);
        }

        public static int ExtractAttributeValueAsInt(XmlNode node, string caller, string path, string name, bool required = true, int defaultValue = 0)
        {
            string value = ExtractAttributeValueAsString(node, caller, path, name, required, null);
            return value == null ? defaultValue : int.Parse(value);
        }

        public static XmlNode GetNode(XmlNode node, string caller, string path, bool required = true)
        {
            XmlNode result = node.SelectSingleNode(path);
            if (result == null && required)
                throw new ApplicationException(string.Format("{0}: the required node '{1}' is missing", caller, path));
            return result;
        }
    }
}
