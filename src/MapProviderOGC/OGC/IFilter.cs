/*
 * A filter reports whether it is empty and encodes itself as a string or into an XmlWriter.
 */
using System.Xml;

namespace Dorveren.GIS.OGC
{
	public interface IFilter
	{
		bool IsEmpty { get; }

		string Encode();

		void Encode(XmlWriter xw);
	}
}
