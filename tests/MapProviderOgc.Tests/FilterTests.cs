/*
 * Builds each kind of filter with the WFS 1.0.0 and 1.1.0 factories against one feature type, then
 * compares Encode's XML after Xml has stripped the OGC and GML namespace declarations. The
 * expected strings show how the versions differ. 1.0.0 writes Box and coordinates elements with
 * "x,y" pairs. 1.1.0 writes Envelope corners and posList with space-separated numbers. The
 * collection test shows how empty members are dropped and when a wrapper element appears.
 */
using Dorveren.GIS.OGC;
using Dorveren.GIS.OGC.Wfs;
using Xunit;

namespace MapProviderOgc.Tests
{
    /// <summary>
    /// The OGC filter XML that the WFS 1.0.0 and 1.1.0 filter factories write.
    /// </summary>
    public class FilterTests
    {
        /// <summary>
        /// Going by the expected output, the second argument becomes the PropertyName and the third
        /// becomes srsName in every geometry filter.
        /// </summary>
        private static readonly WfsFeatureTypeInfo Parcels = new WfsFeatureTypeInfo("parcels", "msGeometry", "EPSG:4326");
        private static readonly WfsFilterFactoryFactory.WfsFilterFactory V100 = WfsFilterFactoryFactory.GetFactory("1.0.0");
        private static readonly WfsFilterFactoryFactory.WfsFilterFactory V110 = WfsFilterFactoryFactory.GetFactory("1.1.0");

        /// <summary>
        /// Both namespace declarations are removed because geometry elements sit in the GML
        /// namespace inside OGC filter elements.
        /// </summary>
        private static string Xml(IFilter filter)
        {
            return filter.Encode().Replace(" xmlns=\"http://www.opengis.net/ogc\"", "").Replace(" xmlns=\"http://www.opengis.net/gml\"", "");
        }

        [Fact]
        public void BoundsFilters()
        {
            // The bounds array is minx, miny, maxx, maxy. In 1.0.0 it is written as two "x,y"
            // pairs, and 3.5 stays 3.5.
            Assert.Equal("<Filter><BBOX><PropertyName>msGeometry</PropertyName><Box srsName=\"EPSG:4326\"><coordinates>1,2 3.5,4</coordinates></Box></BBOX></Filter>",
                         Xml(V100.PropertyBoundsFilter(Parcels, new[] { 1, 2, 3.5, 4 })));
            // 1.1.0 writes the same bounds as an Envelope with space-separated lowerCorner and
            // upperCorner.
            Assert.Equal("<Filter><BBOX><PropertyName>msGeometry</PropertyName><Envelope srsName=\"EPSG:4326\"><lowerCorner>1 2</lowerCorner><upperCorner>3.5 4</upperCorner></Envelope></BBOX></Filter>",
                         Xml(V110.PropertyBoundsFilter(Parcels, new[] { 1, 2, 3.5, 4 })));
        }

        [Fact]
        public void PolygonFilters()
        {
            // The ring is a flat list of x,y pairs. It is closed, because the last pair repeats
            // the first.
            double[] ring = { 1, 2, 3, 2, 3, 4.5, 1, 2 };
            Assert.Equal("<Filter><Intersects><PropertyName>msGeometry</PropertyName><Polygon srsName=\"EPSG:4326\"><outerBoundaryIs><LinearRing><coordinates>1,2 3,2 3,4.5 1,2</coordinates></LinearRing></outerBoundaryIs></Polygon></Intersects></Filter>",
                         Xml(V100.PropertyPolygonFilter(Parcels, ring)));
            // In 1.1.0 the ring goes into exterior/posList, and the expected posList starts with a
            // space before the first number.
            Assert.Equal("<Filter><Intersects><PropertyName>msGeometry</PropertyName><Polygon srsName=\"EPSG:4326\"><exterior><LinearRing><posList> 1 2 3 2 3 4.5 1 2</posList></LinearRing></exterior></Polygon></Intersects></Filter>",
                         Xml(V110.PropertyPolygonFilter(Parcels, ring)));
        }

        [Fact]
        public void PointAndFeatureIdFilters()
        {
            // A point filter is an Equals test against a Point. Even in 1.1.0 it is written with
            // "x,y" coordinates.
            Assert.Equal("<Filter><Equals><PropertyName>msGeometry</PropertyName><Point srsName=\"EPSG:4326\"><coordinates>1.5,2</coordinates></Point></Equals></Filter>",
                         Xml(V110.PropertyPointFilter(Parcels, new[] { 1.5, 2 })));
            Assert.Equal("<Filter><FeatureId fid=\"parcels.1\" /></Filter>", Xml(V100.FeatureFilter("parcels.1")));
            // FeatureFilter and a directly built FeatureIdFilter100 give the same element, with
            // the fid exactly as passed.
            Assert.Equal("<Filter><FeatureId fid=\"parcels.1\" /></Filter>", Xml(new FeatureIdFilter100("parcels.1")));
        }

        [Fact]
        public void CollectionsLeaveOutEmptyMembersAndWrapOnlySeveral()
        {
            IFilter empty = V100.FilterCollection(new IFilter[0], "and");
            // A collection with no members reports IsEmpty and encodes as a bare empty Filter
            // element.
            Assert.True(empty.IsEmpty);
            Assert.Equal("<Filter />", Xml(empty));

            // The empty member is left out, and a single remaining member is not wrapped in Or.
            IFilter single = V100.FilterCollection(new[] { empty, V100.PropertyIsEqualToFilter("a", "1") }, "or");
            Assert.False(single.IsEmpty);
            Assert.Equal("<Filter><PropertyIsEqualTo><PropertyName>a</PropertyName><Literal>1</Literal></PropertyIsEqualTo></Filter>", Xml(single));

            // "not" wraps even a single member in Not. The quotes around 'x' are dropped from the
            // Literal.
            IFilter not = V100.FilterCollection(new[] { V100.PropertyIsNotEqualToFilter("a", "'x'") }, "not");
            Assert.Equal("<Filter><Not><PropertyIsNotEqualTo><PropertyName>a</PropertyName><Literal>x</Literal></PropertyIsNotEqualTo></Not></Filter>", Xml(not));
        }
    }
}
