/*
 * Holds MapQuery XML strings, one per query type, for the provider to run against the local
 * server. Coordinates are in degrees near (-100, 40). Parcels queries use the dataset id mapped in
 * the written config. Hydrants builds a Filtered query from the caller's filter XML.
 */
namespace MapProviderOgc.Tests
{
    /// <summary>
    /// MapQuery XML of each query type, against the local MapServer's parcels and hydrants.
    /// </summary>
    internal static class Queries
    {
        /// <summary>
        /// Shared by Extents and Filtered; ExcludeFields keeps gml:boundedBy out of the result
        /// fields.
        /// </summary>
        private const string Parcels = "<FeatureDataset Name=\"Parcels\" GeometryField=\"msGeometry\" /><ExcludeFields><Field>gml:boundedBy</Field></ExcludeFields>";

        public const string Extents = "<MapQuery QueryType=\"Extents\"><Extent minx=\"-100.01\" miny=\"39.99\" maxx=\"-99.975\" maxy=\"40.06\" />" + Parcels + "</MapQuery>";

        /// <summary>
        /// Min and max are equal, so the point (-99.96, 40.01) is given as a zero-area extent.
        /// </summary>
        public const string Point = "<MapQuery QueryType=\"Point\"><Extent minx=\"-99.96\" miny=\"40.01\" maxx=\"-99.96\" maxy=\"40.01\" /><FeatureDataset Name=\"hydrants\" GeometryField=\"msGeometry\" /></MapQuery>";

        /// <summary>
        /// Four corners from (-100, 40) to (-99.97, 40.02); the ring does not repeat its first
        /// point.
        /// </summary>
        public const string Polygon = "<MapQuery QueryType=\"DataMemberPolygon\"><FeatureDataset Name=\"hydrants\" GeometryField=\"msGeometry\" />"
            + "<Overlays><Overlay><Point x=\"-100\" y=\"40\" /><Point x=\"-99.97\" y=\"40\" /><Point x=\"-99.97\" y=\"40.02\" /><Point x=\"-100\" y=\"40.02\" /></Overlay></Overlays></MapQuery>";

        /// <summary>
        /// Combines a SQL-like WhereClause with FeatureFilters, one of which is typed Feature and
        /// matches the fid parcels.1.
        /// </summary>
        public const string Filtered = "<MapQuery QueryType=\"Filtered\"><WhereClause>zone = 'R1' AND name LIKE 'Oak%'</WhereClause>" + Parcels
            + "<FeatureFilters><Field Name=\"fid\" FieldType=\"Feature\">parcels.1</Field><Field Name=\"name\">Oak Park</Field></FeatureFilters></MapQuery>";

        /// <summary>
        /// BufferDistance 0.02 is in the same degree units as the single overlay point (-99.975,
        /// 40.01).
        /// </summary>
        public const string Buffer = "<MapQuery QueryType=\"Buffer\" BufferDistance=\"0.02\"><FeatureDataset Name=\"hydrants\" GeometryField=\"msGeometry\" /><ExcludeFields><Field>gml:boundedBy</Field></ExcludeFields>"
            + "<Overlays><Overlay><Point x=\"-99.975\" y=\"40.01\" /></Overlay></Overlays></MapQuery>";

        public static string Hydrants(string filters, string dataFilter = "")
        {
            // dataFilter goes inside the FeatureDataset tag before "/>", so it must be attribute
            // text; the default "" leaves the tag unchanged.
            return "<MapQuery QueryType=\"Filtered\"><FeatureDataset Name=\"hydrants\" GeometryField=\"msGeometry\" " + dataFilter + "/>" + filters + "</MapQuery>";
        }
    }
}
