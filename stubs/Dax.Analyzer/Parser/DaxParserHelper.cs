// Part of the stand-in for the DAX analyzer library (Dax.Analyzer): token helpers over the lexer's
// token list, as plain static methods and as extension methods.
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;

namespace Dax.Analyzer.Parser
{
    public static class DaxParserHelper
    {
        private static readonly int[] keywordFunctions = { 180, 274, 100, 66, 79, 167, 207, 296 };

        public class NotFoundToken : CommonToken
        {
            public static readonly NotFoundToken Instance = new NotFoundToken();

            private NotFoundToken() : base( -1, "" )
            {
                TokenIndex = -1;
                StartIndex = -1;
                StopIndex = -1;
                Line = -1;
            }
        }

        public static bool IsWhitespace( IToken token ) => token.Type == 1;

        public static bool IsComment( IToken token ) => token.Type == 2 || token.Type == 3;

        public static bool IsIgnored( IToken token ) => IsWhitespace( token ) || IsComment( token );

        public static bool Exists( IToken token ) => token.TokenIndex >= 0;

        public static bool IsFunction( IToken token ) => token.Type >= 5 && token.Type <= 349;

        public static bool IsKeyword( IToken token ) => (token.Type >= 350 && token.Type <= 395) || keywordFunctions.Contains( token.Type );

        public static bool IsOperator( IToken token ) => token.Type >= 405 && token.Type <= 421;

        public static bool IsComparison( IToken token ) => token.Type >= 413 && token.Type <= 419;

        public static bool IsLiteral( IToken token ) => token.Type == 396 || token.Type == 423 || token.Type == 424;

        public static bool IsText( IToken token ) => token.Type == 396 || token.Type == 397 || token.Type == 398;

        /// <summary>
        /// A table may be named like a function or keyword, so those tokens may be table refs too.
        /// </summary>
        public static bool IsMaybeTableRef( IToken token ) => token.Type == 397 || token.Type == 399 || IsFunction( token ) || IsKeyword( token );

        public static string GetDax( IToken token )
        {
            switch (token.Type)
            {
                case 396: return "\"" + token.Text.Replace( "\"", "\"\"" ) + "\"";
                case 397: return "'" + token.Text.Replace( "'", "''" ) + "'";
                case 398: return "[" + token.Text.Replace( "]", "]]" ) + "]";
                default: return token.Text;
            }
        }

        public static IToken GetNextNonWhitespace( IReadOnlyList<IToken> tokens, int index )
        {
            for (var i = index + 1; i < tokens.Count; i++)
            {
                if (!IsIgnored( tokens[i] ))
                {
                    return tokens[i];
                }
            }

            return NotFoundToken.Instance;
        }

        public static IToken GetPrevNonWhitespace( IReadOnlyList<IToken> tokens, int index )
        {
            for (var i = index - 1; i >= 0; i--)
            {
                if (!IsIgnored( tokens[i] ))
                {
                    return tokens[i];
                }
            }

            return NotFoundToken.Instance;
        }

        public static IToken GetNext( IToken token, IReadOnlyList<IToken> tokens ) => Exists( token ) ? GetNextNonWhitespace( tokens, token.TokenIndex ) : NotFoundToken.Instance;

        public static IToken GetPrev( IToken token, IReadOnlyList<IToken> tokens ) => Exists( token ) ? GetPrevNonWhitespace( tokens, token.TokenIndex ) : NotFoundToken.Instance;

        public static IToken GetTokenAtPos( IReadOnlyList<IToken> tokens, int position )
        {
            return tokens.FirstOrDefault( t => t.StartIndex <= position && position <= t.StopIndex ) ?? NotFoundToken.Instance;
        }

        /// <summary>
        /// The last token that is not whitespace (a comment counts) starting before the position.
        /// </summary>
        public static IToken GetNonWsTokenBefore( IReadOnlyList<IToken> tokens, int position )
        {
            return tokens.LastOrDefault( t => t.StartIndex < position && !IsWhitespace( t ) ) ?? NotFoundToken.Instance;
        }

        /// <summary>
        /// The index of the token ending just before the position, else of the token holding it;
        /// past every token, the complement of the token count.
        /// </summary>
        public static int GetTextTokenIndexNear( IReadOnlyList<IToken> tokens, int position )
        {
            for (var i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].StopIndex + 1 == position || (tokens[i].StartIndex <= position && position <= tokens[i].StopIndex))
                {
                    return i;
                }
            }

            return ~tokens.Count;
        }

        public static bool IsFirstOnLine( IToken token, IReadOnlyList<IToken> tokens )
        {
            var prev = GetPrev( token, tokens );
            return !Exists( prev ) || prev.Line < token.Line;
        }

        public static bool IsPrevOfType( IToken token, IReadOnlyList<IToken> tokens, int type1, int type2, out IToken found )
        {
            for (var i = token.TokenIndex - 1; i >= 0; i--)
            {
                if (tokens[i].Type == type1 || tokens[i].Type == type2)
                {
                    found = tokens[i];
                    return true;
                }
            }

            found = NotFoundToken.Instance;
            return false;
        }

        public static bool IsFullColumnRef( IToken token, IReadOnlyList<IToken> tokens )
        {
            return IsMaybeTableRef( token ) && token.TokenIndex + 1 < tokens.Count && tokens[token.TokenIndex + 1].Type == 398;
        }
    }

    public static class DaxTokenExtensions
    {
        public static bool IsKeyword( this IToken token ) => DaxParserHelper.IsKeyword( token );

        public static bool IsLiteral( this IToken token ) => DaxParserHelper.IsLiteral( token );

        public static bool IsWhitespace( this IToken token ) => DaxParserHelper.IsWhitespace( token );

        public static bool IsText( this IToken token ) => DaxParserHelper.IsText( token );

        public static bool IsOperator( this IToken token ) => DaxParserHelper.IsOperator( token );

        public static bool IsIgnored( this IToken token ) => DaxParserHelper.IsIgnored( token );

        public static bool IsMaybeTableRef( this IToken token ) => DaxParserHelper.IsMaybeTableRef( token );

        public static bool IsComparison( this IToken token ) => DaxParserHelper.IsComparison( token );

        public static bool IsOneOf( this IToken token, params int[] types ) => types.Contains( token.Type );

        public static IToken GetNext( this IToken token, IReadOnlyList<IToken> tokens ) => DaxParserHelper.GetNext( token, tokens );

        public static string GetDax( this IToken token ) => DaxParserHelper.GetDax( token );
    }
}
