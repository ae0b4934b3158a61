// Part of the stand-in for the DAX analyzer library (Dax.Analyzer), which the package registry does
// not serve: a hand-written DAX lexer giving the token types listed in TOKENS.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Antlr4.Runtime;

namespace Dax.Analyzer.Parser
{
    public static class DaxLexer
    {
        private static readonly string[] keywordNames =
        {
            "MEASURE", "COLUMN", "TABLE", "DEFINE", "EVALUATE", "ORDER", "BY", "START", "AT", "RETURN", "VAR", "IN",
            "ASC", "DESC", "SKIP", "DENSE", "INTEGER", "DOUBLE", "STRING", "BOOLEAN", "DATETIME", "BOTH", "NONE",
            "ONEWAY", "ONEWAY_LEFTFILTERS", "ONEWAY_RIGHTFILTERS", "TEXT"
        };

        private static readonly string[] symbols =
        {
            "&&", "||", "==", "<>", "<=", ">=", "{", "}", "(", ")", ",", "+", "-", "*", "/", "^", "&", "=", "<", ">", "."
        };

        private static readonly int[] symbolTypes =
        {
            411, 412, 414, 415, 417, 419, 400, 401, 402, 403, 404, 405, 406, 407, 408, 409, 410, 413, 416, 418, 422
        };

        private static Dictionary<string, int> names;

        private static Dictionary<string, int> Names
        {
            get
            {
                if (names == null)
                {
                    var map = new Dictionary<string, int>( StringComparer.OrdinalIgnoreCase );
                    for (var i = 0; i < keywordNames.Length; i++)
                    {
                        map[keywordNames[i]] = 351 + i;
                    }

                    foreach (var function in DaxMetadata.Functions.Values)
                    {
                        map[function.Name] = function.Token;
                    }

                    names = map;
                }

                return names;
            }
        }

        /// <summary>
        /// The text of a keyword or function token type, or null for any other type.
        /// </summary>
        public static string GetKeywordText( int tokenType )
        {
            if (tokenType >= 351 && tokenType < 351 + keywordNames.Length)
            {
                return keywordNames[tokenType - 351];
            }

            return DaxMetadata.Functions.TryGetValue( tokenType, out var function ) ? function.Name : null;
        }

        public static List<IToken> Tokenize( string text )
        {
            var tokens = new List<IToken>();
            var pos = 0;
            var line = 0;
            var lineStart = 0;

            while (pos < text.Length)
            {
                var start = pos;
                var c = text[pos];
                var next = pos + 1 < text.Length ? text[pos + 1] : '\0';
                int type;
                string tokenText = null;

                if (char.IsWhiteSpace( c ))
                {
                    type = 1;
                    while (pos < text.Length && char.IsWhiteSpace( text[pos] ))
                    {
                        pos++;
                    }
                }
                else if ((c == '/' && next == '/') || (c == '-' && next == '-'))
                {
                    type = 2;
                    pos = EndOfLine( text, pos );
                }
                else if (c == '/' && next == '*')
                {
                    type = 3;
                    var end = text.IndexOf( "*/", pos + 2, StringComparison.Ordinal );
                    pos = end < 0 ? text.Length : end + 2;
                }
                else if (c == '"' || c == '\'' || c == '[')
                {
                    type = c == '"' ? 396 : c == '\'' ? 397 : 398;
                    var close = c == '[' ? ']' : c;
                    var content = new System.Text.StringBuilder();
                    var lineEnd = EndOfLine( text, pos );
                    pos++;
                    while (pos < lineEnd)
                    {
                        if (text[pos] == close)
                        {
                            if (pos + 1 < lineEnd && text[pos + 1] == close)
                            {
                                content.Append( close );
                                pos += 2;
                                continue;
                            }

                            pos++;
                            break;
                        }

                        content.Append( text[pos++] );
                    }

                    tokenText = content.ToString();
                }
                else if (char.IsLetter( c ) || c == '_')
                {
                    pos = ReadName( text, pos, out type );
                }
                else if (char.IsDigit( c ) || (c == '.' && char.IsDigit( next )))
                {
                    type = 423;
                    while (pos < text.Length && char.IsDigit( text[pos] ))
                    {
                        pos++;
                    }

                    if (pos < text.Length && text[pos] == '.')
                    {
                        type = 424;
                        pos++;
                        while (pos < text.Length && char.IsDigit( text[pos] ))
                        {
                            pos++;
                        }
                    }

                    var exponent = Regex.Match( text.Substring( pos ), @"^[eE][+-]?\d+" );
                    if (exponent.Success)
                    {
                        type = 424;
                        pos += exponent.Length;
                    }
                }
                else
                {
                    var symbol = Array.FindIndex( symbols, s => string.CompareOrdinal( text, pos, s, 0, s.Length ) == 0 );
                    type = symbol < 0 ? 427 : symbolTypes[symbol];
                    pos += symbol < 0 ? 1 : symbols[symbol].Length;
                }

                // Token lines count from 0 here (the first line is 0), whereas ANTLR's IToken
                // contract numbers Line from 1; Column counts from 0 in both.
                var token = new CommonToken( type, tokenText ?? text.Substring( start, pos - start ) )
                {
                    StartIndex = start,
                    StopIndex = pos - 1,
                    Line = line,
                    Column = start - lineStart,
                    TokenIndex = tokens.Count
                };
                tokens.Add( token );

                for (var i = start; i < pos; i++)
                {
                    if (text[i] == '\n')
                    {
                        line++;
                        lineStart = i + 1;
                    }
                }
            }

            return tokens;
        }

        private static int EndOfLine( string text, int pos )
        {
            var end = text.IndexOfAny( new[] { '\r', '\n' }, pos );
            return end < 0 ? text.Length : end;
        }

        /// <summary>
        /// Reads a name; a dotted function name such as STDEV.P is one token, any other name stops
        /// before its first dot.
        /// </summary>
        private static int ReadName( string text, int pos, out int type )
        {
            var end = pos;
            while (end < text.Length && (char.IsLetterOrDigit( text[end] ) || text[end] == '_' || text[end] == '.'))
            {
                end++;
            }

            for (var stop = end; stop > pos; stop--)
            {
                var isLast = stop == end || text[stop] == '.';
                if (isLast && Names.TryGetValue( text.Substring( pos, stop - pos ), out type ))
                {
                    return stop;
                }
            }

            var plainEnd = text.IndexOf( '.', pos, end - pos );
            type = 399;
            return plainEnd < 0 ? end : plainEnd;
        }
    }

    public static partial class DaxMetadata
    {
        /// <summary>
        /// A name that lexes as one plain identifier: letters, digits and underscores, not starting
        /// with a digit, and not a function or keyword name.
        /// </summary>
        public static bool IsValidUnquotedTableName( string name )
        {
            var tokens = DaxLexer.Tokenize( name ?? "" );
            return tokens.Count == 1 && tokens[0].Type == 399 && Regex.IsMatch( name, "^[A-Za-z_][A-Za-z0-9_]*$" );
        }
    }
}
