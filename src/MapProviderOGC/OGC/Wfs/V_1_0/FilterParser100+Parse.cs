using System;
using System.Linq;

namespace Dorveren.GIS.OGC.Wfs
{
    internal partial class FilterParser100
    {
        /// <summary>
        /// parses the CQL clause into a filter using the given WFS Filter Factory
        /// </summary>
        /// <returns>the parsed filter</returns>
        public IFilter Parse(WfsFilterFactoryFactory.WfsFilterFactory factory)
        {
            // Args[0] holds the CQL clause passed to the base constructor, so only that one clause
            // is parsed.
            var parser = new MapProviderOgc.OGC.Wfs.CqlParser.CqlAst();

            var ast = parser.BuildAst(Args[0]);

            return Parse(factory, ast);
        }

        /// <summary>
        /// Recursively Parses the given Ast into a valid IFilter
        /// </summary>
        private IFilter Parse(WfsFilterFactoryFactory.WfsFilterFactory factory, MapProviderOgc.OGC.Wfs.CqlParser.Ast ast) // IFilter
        {
            // Recursion follows the depth of the tree. A token type not handled below falls
            // through to the exception at the end.
            switch (ast.Token.Type)
            {
                case "VALUE":
                    return factory.LiteralFilter(ast.Token.Value); // IFilter

                case "PROPERTY":
                    return factory.PropertyFilter(ast.Token.Value); // IFilter

                case "COMPARISON":
                    // The factory gets the operands in the order Ops[1], Ops[0]. IN and BETWEEN
                    // below use the same order, with the property as the last op.
                    var rh = Parse(factory, ast.Ops[1]); // IFilter, right hand arg
                    var lh = Parse(factory, ast.Ops[0]); // IFilter, left hand arg
                    switch (ast.Token.Value)
                    {
                        case "=": return factory.PropertyIsEqualToFilter( new[] { rh, lh } );
                        case "<>": return factory.PropertyIsNotEqualToFilter( new[] { rh, lh } );
                        case "<": return factory.PropertyIsLessThanFilter( new[] { rh, lh } );
                        case "<=": return factory.PropertyIsLessThanOrEqualToFilter( new[] { rh, lh } );
                        case ">": return factory.PropertyIsGreaterThanFilter( new[] { rh, lh } );
                        case ">=": return factory.PropertyIsGreaterThanOrEqualToFilter( new[] { rh, lh } );
                        case "LIKE":
                            if (!HasFeature("LIKE")) throw new ApplicationException("Unsupported Operation: LIKE");
                            // Raw token values are passed, not parsed filters, so both operands
                            // must be leaf tokens.
                            return factory.PropertyIsLikeFilter(ast.Ops[1].Token.Value, ast.Ops[0].Token.Value);
                        default: throw new ApplicationException( string.Format( "Unknown Token: {0}", ast.Token.Encode() ) );
                    }

                case "IN":   // != hasFeature(in); pname in (v1, v2, v3) => pname = v1 or pname = v2 or pname = v3
                    // HasFeature("IN") is false unless "IN" is registered in _features. Example:
                    // with ops reversed to [p, 2, 1], the result is (p = 2 or p = 1).
                    if (!HasFeature("IN"))
                    {
                        var trees = ast.Ops.Reverse().ToList(); // reverse as the last is the rh ast
                        var propName = Parse(factory, trees.First());
                        // The Select calls are lazy. Values are parsed, and their errors raised,
                        // only when FilterCollection enumerates them, once per enumeration.
                        // propName is one shared instance.
                        var values = trees.Skip(1).Select(s => Parse(factory, s));
                        var propsToOrs = values.Select(s => factory.PropertyIsEqualToFilter(new[] { propName, s }));

                        return factory.FilterCollection(propsToOrs, "or");
                    }
                    else return null; // IFilter

                case "BETWEEN":
                    // Ops[2] is the property, Ops[1] the lower bound and Ops[0] the upper bound.
                    // The native filter takes raw token values.
                    if (HasFeature("BETWEEN")) return factory.PropertyIsBetweenFilter(ast.Ops[2].Token.Value, ast.Ops[1].Token.Value, ast.Ops[0].Token.Value); // IFilter
                    else // pname between v1 and v2; (pname >= v1 and pname <= v2)
                    {
                        rh = Parse(factory, ast.Ops[2]); // IFilter, right hand arg
                        var mh = Parse(factory, ast.Ops[1]); // IFilter, middle arg
                        lh = Parse(factory, ast.Ops[0]); // IFilter, left hand arg
                        var lhBtwn = factory.PropertyIsGreaterThanOrEqualToFilter( new[] { rh, mh } ); // IFilter - property is >= middle
                        var rhBtwn = factory.PropertyIsLessThanOrEqualToFilter( new[] { rh, lh } ); // IFilter - property is <= left

                        return factory.FilterCollection( new[] { lhBtwn, rhBtwn }, "and" ); // IFilter - lhBtwn and rhBtwn
                    }

                case "NOT":
                case "LOGICAL":
                    // NOT passes its token value as the collection operator, just as LOGICAL does.
                    // The operands are parsed lazily.
                    return factory.FilterCollection(ast.Ops.Select( o => Parse( factory, o ) ), ast.Token.Value); // IFilter - and, or
            }

            throw new ApplicationException(string.Format("Unknown Token: {0}", ast.Token.Encode()));
        }

        private bool HasFeature(string p)
        {
            // An unregistered feature counts as unsupported.
            return _features.ContainsKey(p) && _features[p];
        }
    }
}
