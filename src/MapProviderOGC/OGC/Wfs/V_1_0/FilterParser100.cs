using System;
using System.Collections.Generic;
using System.Xml;

namespace Dorveren.GIS.OGC.Wfs
{
    /// <summary>
    /// This implements a subset of the CQL OGC WFS Filters
    /// cql as found http://portal.opengeospatial.org/files/?artifact_id=20036
    ///     (although this references the retired Simple Features OGC spec)
    /// </summary>
    internal partial class FilterParser100 : OgcFilterBase
    {
        /// <summary>
        /// The value is true when the server evaluates the operator itself. Otherwise the parser
        /// rewrites it into simpler comparisons.
        /// </summary>
        private readonly IDictionary<string, bool> _features; // set of features that are implemented directly on the server

        /// <summary>
        /// Create a filter from a CQL clause
        /// </summary>
        /// <param name="clause">CQL_FILTER content</param>
        public FilterParser100(string clause)
            : base(new [] {clause})
        {
            _features = new Dictionary<string, bool>();

            // IN is not registered, so it is always expanded into OR-ed equality filters.
            _features.Add("BETWEEN", true);
            _features.Add("LIKE", true);
        }

        protected override void ToXml(System.Xml.XmlWriter xw)
        {
            throw new ApplicationException("Not Implemented");
        }
    }
}
