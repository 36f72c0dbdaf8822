/*
 * Tests the CQL where-clause path in three stages: CqlParser.Tokenizer types the tokens, CqlAst
 * builds the operator tree, and the WFS 1.0.0 filter factory's Parse turns a clause into OGC
 * filter XML. Parse strips the OGC namespace declaration from Encode's output so the expected
 * strings stay short. Equal writes the PropertyIsEqualTo element that the IN and logic cases
 * expect. Together the cases pin down operator precedence, parentheses, and the order in which And
 * and Or children are written.
 */
using System;
using System.Linq;
using Dorveren.GIS.OGC;
using Dorveren.GIS.OGC.Wfs;
using MapProviderOgc.OGC.Wfs;
using Xunit;

namespace MapProviderOgc.Tests
{
    /// <summary>
    /// The CQL where clause: tokenizer, AST and its parse into OGC filters.
    /// </summary>
    public class CqlTests
    {
        /// <summary>
        /// The leading space is part of the attribute text, so Replace removes the attribute
        /// cleanly from the root element.
        /// </summary>
        private const string Ogc = " xmlns=\"http://www.opengis.net/ogc\"";

        private static string Parse(string clause)
        {
            return WfsFilterFactoryFactory.GetFactory("1.0.0").Parse(clause).Encode().Replace(Ogc, "");
        }

        private static string Equal(string property, string value)
        {
            return string.Format("<PropertyIsEqualTo><PropertyName>{0}</PropertyName><Literal>{1}</Literal></PropertyIsEqualTo>", property, value);
        }

        [Fact]
        public void TokenizerTypesEachTokenAndRefusesWhatCannotFollow()
        {
            // String values keep their quotes, so the value token is 'Oak%' with quotes. IN gets a
            // token type of its own rather than COMPARISON.
            var tokens = new CqlParser.Tokenizer().Tokenize("name LIKE 'Oak%' AND (area >= 4.5 OR zone IN ('R1'))").ToArray();
            Assert.Equal(new[] { "PROPERTY", "COMPARISON", "VALUE", "LOGICAL", "LPAREN", "PROPERTY", "COMPARISON", "VALUE", "LOGICAL", "PROPERTY", "IN", "LPAREN", "VALUE", "RPAREN", "RPAREN" },
                         tokens.Select(t => t.Type));
            Assert.Equal(new[] { "name", "LIKE", "'Oak%'", "AND", "(", "area", ">=", "4.5" }, tokens.Take(8).Select(t => t.Value));
            // Property names that contain keyword letters (notes, Within_m, index) stay whole
            // names, which shows that NOT, IN and OR are matched only as whole words.
            Assert.Equal(new[] { "notes", "=", "'x'", "OR", "Within_m", "=", "1", "AND", "NOT", "index", "=", "2" },
                         new CqlParser.Tokenizer().Tokenize("notes = 'x' OR Within_m = 1 AND NOT index = 2").Select(t => t.Value));

            // After "a =", nothing accepts a second "=". The message quotes the rest of the input
            // from that point on.
            var error = Assert.Throws<ApplicationException>(() => new CqlParser.Tokenizer().Tokenize("a = = 1").ToArray());
            Assert.Equal("Cannot find a pattern for = 1", error.Message);
        }

        [Fact]
        public void AstBindsAndBeforeOrAndFollowsParentheses()
        {
            var cql = new CqlParser.CqlAst();
            // Encode writes each node as value(children):type. The ![ANDQUERY]! marker builds the
            // same AND node as the keyword does. AND binds tighter than OR, so this reads as a = 1
            // OR (b = 2 AND c = 3).
            Assert.Equal("OR(=(a:PROPERTY, 1:VALUE):COMPARISON, AND(=(b:PROPERTY, 2:VALUE):COMPARISON, =(c:PROPERTY, 3:VALUE):COMPARISON):LOGICAL):LOGICAL",
                         cql.BuildAst("a = 1 OR b = 2 ![ANDQUERY]! c = 3").Encode());
            // Parentheses override that binding, so the OR is grouped first and becomes the left
            // child of AND.
            Assert.Equal("AND(OR(=(a:PROPERTY, 1:VALUE):COMPARISON, =(b:PROPERTY, 2:VALUE):COMPARISON):LOGICAL, =(c:PROPERTY, 3:VALUE):COMPARISON):LOGICAL",
                         cql.BuildAst("(a = 1 OR b = 2) AND c = 3").Encode());
            // Lower-case keywords are accepted with the same precedence, and the node text keeps
            // their case.
            Assert.Equal("or(=(a:PROPERTY, 1:VALUE):COMPARISON, and(=(b:PROPERTY, 2:VALUE):COMPARISON, =(c:PROPERTY, 3:VALUE):COMPARISON):LOGICAL):LOGICAL",
                         cql.BuildAst("a = 1 or b = 2 and c = 3").Encode());
        }

        [Theory]
        [InlineData("=", "PropertyIsEqualTo")]
        [InlineData("<>", "PropertyIsNotEqualTo")]
        [InlineData("<", "PropertyIsLessThan")]
        [InlineData("<=", "PropertyIsLessThanOrEqualTo")]
        [InlineData(">", "PropertyIsGreaterThan")]
        [InlineData(">=", "PropertyIsGreaterThanOrEqualTo")]
        public void ParseComparison(string op, string element)
        {
            // For example, "area >= 4" gives PropertyIsGreaterThanOrEqualTo with PropertyName area
            // and Literal 4.
            Assert.Equal(string.Format("<Filter><{0}><PropertyName>area</PropertyName><Literal>4</Literal></{0}></Filter>", element), Parse("area " + op + " 4"));
        }

        [Fact]
        public void ParseLikeInBetweenNotAndLogic()
        {
            // The quotes around 'Oak%' are dropped from the Literal, and % is passed through as
            // the declared wildCard.
            Assert.Equal("<Filter><PropertyIsLike wildCard=\"%\" singleChar=\"#\" escapeChar=\"!\" escape=\"!\"><PropertyName>name</PropertyName><Literal>Oak%</Literal></PropertyIsLike></Filter>",
                         Parse("name LIKE 'Oak%'"));
            // IN becomes an Or of equality filters, written in the order the list gives.
            Assert.Equal("<Filter><Or>" + Equal("zone", "R1") + Equal("zone", "C2") + "</Or></Filter>", Parse("zone IN ('R1', 'C2')"));
            // The And writes its right operand (area > 4) first and the IN's Or second.
            Assert.Equal("<Filter><And><PropertyIsGreaterThan><PropertyName>area</PropertyName><Literal>4</Literal></PropertyIsGreaterThan><Or>" + Equal("zone", "R1") + Equal("zone", "C2") + "</Or></And></Filter>",
                         Parse("zone IN ('R1', 'C2') AND area > 4"));
            // The AND inside BETWEEN is taken as part of BETWEEN, not as a logical AND.
            Assert.Equal("<Filter><PropertyIsBetween><PropertyName>area</PropertyName><LowerBoundary><Literal>4</Literal></LowerBoundary><UpperBoundary><Literal>9</Literal></UpperBoundary></PropertyIsBetween></Filter>",
                         Parse("area BETWEEN 4 AND 9"));
            // NOT applies to the parenthesized term that follows it. The And again writes its
            // right operand first, so Not(b = 2) comes before a = 1.
            Assert.Equal("<Filter><And><Not>" + Equal("b", "2") + "</Not>" + Equal("a", "1") + "</And></Filter>", Parse("a = 1 AND NOT (b = 2)"));
            Assert.Equal("<Filter><And>" + Equal("b", "2") + "<Not>" + Equal("a", "1") + "</Not></And></Filter>", Parse("NOT (a = 1) AND b = 2"));
            // Or keeps the same right-first order: b = 2 comes before the BETWEEN.
            Assert.Equal("<Filter><Or>" + Equal("b", "2") + "<PropertyIsBetween><PropertyName>area</PropertyName><LowerBoundary><Literal>4</Literal></LowerBoundary><UpperBoundary><Literal>9</Literal></UpperBoundary></PropertyIsBetween></Or></Filter>",
                         Parse("area BETWEEN 4 AND 9 OR b = 2"));
            // The order is reversed at every level: (a OR b) AND c gives And(c, Or(b, a)).
            Assert.Equal("<Filter><And>" + Equal("c", "3") + "<Or>" + Equal("b", "2") + Equal("a", "1") + "</Or></And></Filter>", Parse("(a = 1 OR b = 2) AND c = 3"));
        }
    }
}
