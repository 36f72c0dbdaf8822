/*
 * Turns a CQL filter string into an expression tree in three stages. Tokenizer reads the text left
 * to right, and after each token it tries only the types its _follows table allows next, in table
 * order. CqlAst.BuildAst runs the tokens through a shunting-yard pass, ordered by _precedence and
 * parentheses, that leaves postfix tokens on a stack. BuildTree pops that stack recursively into
 * Ast nodes whose children are stored right to left, and Ast.Encode prints a tree in function-call
 * form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MapProviderOgc.OGC.Wfs
{
    public class CqlParser
    {
        /// <summary>
        /// Pairs a matched lexeme with the name of the pattern that matched it; Encode prints
        /// value:type, for example 1:VALUE.
        /// </summary>
        internal class Token
        {
            internal string Type;
            internal string Value;

            internal string Encode()
            {
                return string.Format("{0}:{1}", Value, Type);
            }
        }

        public class Tokenizer
        {
            /// <summary>
            /// Shared read state that Tokenize resets, so an instance serves one enumeration at a
            /// time.
            /// </summary>
            private string _stream;
            private int _index;

            private delegate Match PatternMatch(string p);

            /// <summary>
            /// Allowed next types per token type, tried in list order so the first matching pattern
            /// wins. Keywords come before PROPERTY wherever both are allowed, so NOT or BBOX after
            /// a LOGICAL token is not read as a property name.
            /// </summary>
            private readonly Dictionary<string, IList<string>> _follows = new Dictionary<string, IList<string>>
            {
                {"START", new List<string> {"NOT", "SPATIAL", "PROPERTY", "LPAREN"}},
                {"LPAREN", new List<string> {"SPATIAL", "PROPERTY", "VALUE", "LPAREN"}},
                {"RPAREN", new List<string> {"NOT", "LOGICAL", "RPAREN", "END"}},
                {"PROPERTY", new List<string> {"COMPARISON", "BETWEEN", "NOT", "IN", "COMMA", "RPAREN", "LOGICAL"}},
                {"BETWEEN", new List<string> {"VALUE"}},
                {"IN", new List<string> {"LPAREN"}},
                {"COMPARISON", new List<string> {"VALUE", "PROPERTY"}},
                {"COMMA", new List<string> {"PROPERTY", "VALUE"}},
                {"VALUE", new List<string> {"LOGICAL", "COMMA", "RPAREN", "END"}},
                {"SPATIAL", new List<string> {"LPAREN"}},
                {"LOGICAL", new List<string> {"NOT", "SPATIAL", "PROPERTY", "VALUE", "LPAREN"}},
                {"NOT", new List<string> {"IN", "PROPERTY", "LPAREN"}},
                {"END", new List<string>()}
            };

            /// <summary>
            /// Each pattern is anchored with ^, so it matches only at the start of the unread text;
            /// \b keeps a name such as ORDER from matching OR. VALUE accepts a single-quoted string
            /// with no inner quotes, or an unsigned number such as 12, 3.5 or .5.
            /// </summary>
            private readonly Dictionary<string, PatternMatch> _patterns = new Dictionary<string, PatternMatch>
            {
                {"PROPERTY", s => Regex.Match(s, @"^[_a-zA-Z]\w*")},
                {"COMPARISON", s => Regex.Match(s, @"^(=|<>|<=|<|>=|>|LIKE\b)", RegexOptions.IgnoreCase)},
                {"COMMA", s => Regex.Match(s, "^,")},
                {"LOGICAL", s => Regex.Match(s, @"^(AND|OR)\b", RegexOptions.IgnoreCase)},
                {"VALUE", s => Regex.Match(s, @"^('[^']*'|\d+(\.\d*)?|\.\d+)", RegexOptions.IgnoreCase)},
                {"LPAREN", s => Regex.Match(s, @"^\(")},
                {"RPAREN", s => Regex.Match(s, @"^\)")},
                {"SPATIAL", s => Regex.Match(s, @"^(BBOX|INTERSECTS|DWITHIN|WITHIN|CONTAINS)\b", RegexOptions.IgnoreCase)},
                {"NOT", s => Regex.Match(s, @"^NOT\b", RegexOptions.IgnoreCase)},
                {"BETWEEN", s => Regex.Match(s, @"^BETWEEN\b", RegexOptions.IgnoreCase)},
                {"IN", s => Regex.Match(s, @"^IN\b", RegexOptions.IgnoreCase)},
                {"END", s => Regex.Match(s, @"^\s*$")}
            };

            /// <summary>
            /// Skips spaces only, not tabs or newlines, and moves _index past them, which the index
            /// arithmetic in NextToken relies on.
            /// </summary>
            private string Remainder()
            {
                while (_index < _stream.Length && _stream[_index] == ' ')
                {
                    _index++;
                }

                return _stream.Substring(_index);
            }

            private Token NextToken(IEnumerable<string> expect)
            {
                var remainder = Remainder();
                foreach (var type in expect)
                {
                    var match = _patterns[type](remainder);
                    if (match.Success)
                    {
                        // With anchored patterns match.Index is 0, so this moves _index just past
                        // the token; an END match on trailing spaces is empty, but Remainder has
                        // already moved _index to the end, which stops Tokenize's loop.
                        _index = _index + match.Index + match.Value.Length;
                        return new Token {Type = type, Value = match.Value};
                    }
                }

                // Raised when no allowed type matches, for example a VALUE directly after another
                // VALUE in "1 2".
                throw new ApplicationException(string.Format("Cannot find a pattern for {0}", remainder));
            }

            /// <summary>
            /// Lazy iterator: input is read only as the consumer pulls tokens, so syntax errors
            /// surface inside BuildAst's foreach. No END token is needed; the loop stops once
            /// _index reaches the end of the string.
            /// </summary>
            internal IEnumerable<Token> Tokenize(string s)
            {
                _stream = s;
                _index = 0;
                var expect = _follows["START"];
                while (s.Length > _index)
                {
                    var tok = NextToken(expect);
                    expect = _follows[tok.Type];
                    yield return tok;
                }
            }
        }

        public class Ast
        {
            internal Token Token;
            internal readonly IList<Ast> Ops;

            internal Ast()
            {
                Ops = new List<Ast>();
            }

            public string Encode()
            {
                if (Ops.Any())
                {
                    // Reverse restores source order: for a = 1 Ops is [1, a] and the result is
                    // =(a:PROPERTY, 1:VALUE):COMPARISON.
                    return string.Format("{0}({1}):{2}", Token.Value, string.Join(", ",
                        Ops.Reverse().Select(ast => ast.Encode()).ToArray()), Token.Type);
                }
                return Token.Encode();
            }
        }

        public class CqlAst
        {
            /// <summary>
            /// Lower numbers bind tighter. A type's weight is added to its value's weight, matched
            /// case-insensitively: AND is 20 + 1 = 21, OR 22, and any comparison, LIKE included,
            /// 10. Types absent from the table, such as LPAREN, SPATIAL and IN, get int.MaxValue,
            /// so no incoming operator pops them and they act as barriers until a closing
            /// parenthesis.
            /// </summary>
            private int GetPrecedence(Token token)
            {
                var prec = 0;
                if (_precedence.ContainsKey(token.Type))
                {
                    prec += _precedence[token.Type];
                    if (_precedence.ContainsKey(token.Value))
                    {
                        prec += _precedence[token.Value];
                    }
                }
                else
                {
                    prec = int.MaxValue;
                }

                return prec;
            }

            private readonly IDictionary<string, int> _precedence = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            public CqlAst()
            {
                _precedence.Add("RPAREN", 30);
                _precedence.Add("LOGICAL", 20);
                _precedence.Add("COMPARISON", 10);
                _precedence.Add("AND", 1);
                _precedence.Add("OR", 2);
                _precedence.Add("NOT", 6);      // type and value each count: NOT 12, BETWEEN 10, so AND and OR take them
                _precedence.Add("BETWEEN", 5);
            }

            public Ast BuildAst(string expression)
            {
                // Restore AND and OR from the placeholders of the original query
                expression = expression.Replace("![ANDQUERY]!", "AND");
                expression = expression.Replace("![ORQUERY]!", "OR");
                var tokenizer = new Tokenizer();
                return BuildAst(tokenizer.Tokenize(expression));
            }

            /// <summary>
            /// Operands go straight to output; an operator pops waiting operators of equal or
            /// tighter binding first, so equal operators group left to right. For a = 1 AND b = 2,
            /// output from the top ends as AND, =, 2, b, =, 1, a.
            /// </summary>
            internal Ast BuildAst(IEnumerable<Token> tokens)
            {
                var output = new Stack<Token>();
                var stack = new Stack<Token>();
                foreach (var token in tokens)
                {
                    switch (token.Type)
                    {
                        case "PROPERTY":
                        case "GEOMETRY":
                        case "VALUE":
                            output.Push(token);
                            break;
                        case "COMPARISON":
                        case "BETWEEN":
                        case "LOGICAL":
                            var op = GetPrecedence(token);
                            // For x BETWEEN 1 AND 5 the AND gets 0, pops nothing and is pushed,
                            // leaving output from the top as BETWEEN, AND, 5, 1, x.
                            if (token.Type == "LOGICAL" && stack.Any() && stack.First().Type == "BETWEEN")
                                op = 0;     // BETWEEN's own AND waits above it for the next operator
                            while (stack.Any() && GetPrecedence(stack.First()) <= op)
                            {
                                output.Push(stack.Pop());
                            }
                            stack.Push(token);
                            break;
                        case "IN":
                        case "SPATIAL":
                        case "NOT":
                        case "LPAREN":
                            stack.Push(token);
                            break;
                        case "RPAREN":
                            while (stack.Any() && stack.First().Type != "LPAREN")
                            {
                                output.Push(stack.Pop());
                            }
                            // Discards the LPAREN; an IN or SPATIAL just beneath it is then
                            // emitted after its arguments, so x IN (1, 2) gives output IN, 2, 1, x
                            // from the top.
                            stack.Pop();
                            if (stack.Any() && (stack.First().Type == "SPATIAL" || stack.First().Type == "IN"))
                            {
                                output.Push(stack.Pop());
                            }
                            break;
                        // Commas only separate arguments, which are already on output.
                        case "COMMA":
                            break;
                        case "END":
                            break;
                        default:
                            throw new ApplicationException("Unknown token type " + token.Type);
                    }
                }

                while (stack.Any())
                {
                    output.Push(stack.Pop());
                }
                return BuildTree(output);
            }

            /// <summary>
            /// Pops the root token and builds each child by recursion, and every call consumes
            /// exactly one subtree, so a right operand is built before its left one.
            /// </summary>
            private static Ast BuildTree(Stack<Token> postfix)
            {
                var token = postfix.Pop();
                switch (token.Type)
                {
                    case "LOGICAL":
                        var logical = new Ast {Token = token};
                        logical.Ops.Add(BuildTree(postfix));
                        logical.Ops.Add(BuildTree(postfix));
                        return logical;
                    case "NOT":
                        var not = new Ast {Token = token};
                        not.Ops.Add(BuildTree(postfix));
                        return not;
                    case "BETWEEN":
                        var between = new Ast {Token = token};
                        // Discards the AND that sits between the bounds; the next three subtrees
                        // come out as upper bound, lower bound and property.
                        postfix.Pop();
                        between.Ops.Add(BuildTree(postfix));
                        between.Ops.Add(BuildTree(postfix));
                        between.Ops.Add(BuildTree(postfix));
                        return between;
                    case "IN":
                        var inn = new Ast {Token = token};
                        // Each VALUE directly below IN is a list item, and the first non-VALUE
                        // subtree is the tested property: x IN (1, 2) yields Ops [2, 1, x].
                        while (postfix.Peek().Type == "VALUE")
                        {
                            inn.Ops.Add(BuildTree(postfix));
                        }
                        inn.Ops.Add(BuildTree(postfix));    // the property
                        return inn;
                    case "COMPARISON":
                        var comparison = new Ast {Token = token};
                        comparison.Ops.Add(BuildTree(postfix));
                        comparison.Ops.Add(BuildTree(postfix));
                        return comparison;
                    case "VALUE":
                        var value = new Ast {Token = token};
                        return value;
                    default:
                        // Every other type, PROPERTY included, becomes a leaf with no children.
                        var prop = new Ast {Token = token};
                        return prop;
                }
            }
        }
    }
}
