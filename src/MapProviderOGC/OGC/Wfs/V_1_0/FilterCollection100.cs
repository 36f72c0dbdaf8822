/*
 * Combines child filters under one OGC logical element: it counts as empty when every child is
 * empty, and encodes only the non-empty children, wrapping them in an And, Or or Not element when
 * there are two or more of them or the junctor is Not.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Dorveren.GIS.OGC.Wfs
{
    /// <summary>
    /// Implements a Collection of filters combined with `and` or `or`
    /// </summary>
    internal partial class FilterCollection100 : OgcFilterBase
    {
        protected override bool GetIsEmpty()
        {
            // With no child filters, All returns true, so an empty collection counts as empty.
            return _filters.All( f => f.IsEmpty );
        }

        /// <summary>
        /// And | Or | Not
        /// </summary>
        public enum JunctorEnum
        {
            And, Or, Not
        }

        private readonly IList<IFilter> _filters;
        private readonly JunctorEnum _junctor;

        internal FilterCollection100(IEnumerable<IFilter> filters, JunctorEnum junctor)
            : base(null)
        {
            // Copying into a new list keeps later additions to the caller's collection out of this
            // one.
            _filters = new List<IFilter>();
            _junctor = junctor;

            foreach (var f in filters)
            {
                _filters.Add(f);
            }
        }

        protected override void ToXml(XmlWriter xw)
        {
            var nonEmptyFilters = _filters.Where(f => !f.IsEmpty).ToArray();
            // Example: a single non-empty child under Or is written bare, with no Or element, but
            // Not always gets its element, even around one child.
            var needNewLevel = (2 <= nonEmptyFilters.Length) || _junctor == JunctorEnum.Not;

            if (needNewLevel)
            {
                // The enum member name becomes the element name, so the members must match the OGC
                // element names.
                xw.WriteStartElement(_junctor.ToString(), OgcFilterBase.OGC);
            }

            foreach (var filter in nonEmptyFilters)
            {
                filter.Encode(xw);
            }

            if (needNewLevel)
            {
                xw.WriteEndElement();
            }
        }
    }
}
