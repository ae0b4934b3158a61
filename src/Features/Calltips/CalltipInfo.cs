/*
 * Holds what a calltip shows for a function call. That is a primary signature with an inclusive
 * highlight range and a description, plus extra signatures with their own syntax, highlight and
 * parameter. SyntaxAlternatives rebuilds the primary from the current property values on every
 * read and puts it first. CalltipRequest carries the input a calltip is worked out from: the
 * tokens, the function token, the parameter tokens and the argument index in progress.
 */
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;
using Dax.Analyzer.Parser;

namespace DaxscillaEditor.Features.Calltips
{
    /// <summary>
    /// One signature of a calltip: its syntax text, the highlighted range (inclusive) and what is
    /// described.
    /// </summary>
    public class CalltipSyntaxAlternative
    {
        public string Syntax { get; set; }
        public int HighlightFrom { get; set; }
        public int HighlightUntil { get; set; }
        public string Description { get; set; }
        public ParameterMetadata Parameter { get; set; }
    }

    public class CalltipInfo
    {
        /// <summary>
        /// Extra signatures only. The primary is never stored here; SyntaxAlternatives builds it
        /// from the properties.
        /// </summary>
        private readonly List<CalltipSyntaxAlternative> alternatives = new List<CalltipSyntaxAlternative>();

        public CalltipInfo()
        {
        }

        /// <summary>
        /// An index outside the function's parameters, such as -1, leaves Parameter null.
        /// </summary>
        public CalltipInfo( FunctionMetadata function, string syntax, int parameterIndex, string description, (int, int) highlight )
        {
            Function = function;
            Syntax = syntax;
            ParameterIndex = parameterIndex;
            Description = description;
            (HighlightFrom, HighlightUntil) = highlight;

            // The index test comes first, so with parameterIndex -1 a null function is never
            // dereferenced here.
            if (parameterIndex >= 0 && parameterIndex < function.Parameters.Length)
            {
                Parameter = function.Parameters[parameterIndex];
            }
        }

        public FunctionMetadata Function { get; set; }
        public int ParameterIndex { get; set; }
        public ParameterMetadata Parameter { get; set; }
        public string Syntax { get; set; }
        public string Description { get; set; }
        public int HighlightFrom { get; set; }
        public int HighlightUntil { get; set; }
        public List<IToken> ParameterTokens { get; set; } = new List<IToken>();
        public int FunctionTokenIndex { get; set; }
        public int FunctionTokenPosition { get; set; }

        /// <summary>
        /// Reads Function, so this throws while Function is null, as it is after the parameterless
        /// constructor.
        /// </summary>
        public int FunctionToken => Function.Token;

        /// <summary>The primary signature first, then the added alternatives.</summary>
        public IEnumerable<CalltipSyntaxAlternative> SyntaxAlternatives
        {
            get
            {
                var primary = new CalltipSyntaxAlternative
                {
                    Syntax = Syntax,
                    HighlightFrom = HighlightFrom,
                    HighlightUntil = HighlightUntil,
                    Description = Description,
                    Parameter = Parameter
                };

                return new[] { primary }.Concat( alternatives );
            }
        }

        public IToken GetParam( int parameterIndex )
        {
            // Out-of-range indices, negative ones included, give the shared NotFoundToken instead
            // of throwing.
            return parameterIndex >= 0 && parameterIndex < ParameterTokens.Count ? ParameterTokens[parameterIndex] : DaxParserHelper.NotFoundToken.Instance;
        }

        public void AddAlternative( string syntax, (int, int) highlight, string description )
        {
            // No parameter is attached, so this signature carries the description alone.
            Add( syntax, highlight, description, null, false );
        }

        /// <summary>
        /// A parameter without a name only carries the description of a form that takes no
        /// argument there.
        /// </summary>
        public void AddAlternative( string syntax, (int, int) highlight, ParameterMetadata parameter )
        {
            // parameter itself must not be null, since its Description is read first.
            Add( syntax, highlight, parameter.Description, parameter.Name == null ? null : parameter, false );
        }

        /// <summary>
        /// The primary syntax again, with the parameter at alternativeIndex highlighted and
        /// described instead.
        /// </summary>
        public void AddAlternative( int parameterIndex, int alternativeIndex )
        {
            // Locates the parameter's name by counting separators: the first name starts 2 after
            // "( " and each later one 2 after a ", ". For "DIVIDE( Numerator, Denominator,
            // [AlternateResult] )" with alternativeIndex 2, from goes 8, then 19, then 32. The
            // 17-character bracketed name then gives the highlight (32, 48).
            var parameter = Function.Parameters[alternativeIndex];
            var from = Syntax.IndexOf( "( " ) + 2;
            for (var i = 0; i < alternativeIndex; i++)
            {
                from = Syntax.IndexOf( ", ", from ) + 2;
            }

            // Optional parameters are written in brackets in the syntax, so the brackets count
            // toward the highlight length.
            var name = parameter.Optional ? $"[{parameter.Name}]" : parameter.Name;
            Add( Syntax, (from, from + name.Length - 1), parameter.Description, parameter, false );
        }

        internal void AddAlternativeUsingParameterGroups( int groupIndex, int baseParameterIndex, int firstGroupParamIndex = 0, int[] skipGroups = null, bool preferred = false )
        {
            var group = Function.ParameterGroups[groupIndex];
            // The modulo makes a group's parameters repeat. For a two-parameter group starting at
            // argument 1, argument 4 maps to group.Parameters[(4 - 1) % 2], that is [1].
            var parameter = group.Parameters[(baseParameterIndex - firstGroupParamIndex) % group.Parameters.Length];
            // CalltipDeterminer builds this group's syntax text and returns its highlight through
            // the out argument.
            var syntax = CalltipDeterminer.GetSyntaxUsingParameterGroups( Function, groupIndex, baseParameterIndex, firstGroupParamIndex, skipGroups, out var highlight );

            Add( syntax, highlight, parameter.Description, parameter, preferred );
        }

        private void Add( string syntax, (int, int) highlight, string description, ParameterMetadata parameter, bool first )
        {
            // first inserts at the front, so a preferred alternative comes right after the primary
            // in SyntaxAlternatives. Otherwise the alternative is appended.
            alternatives.Insert( first ? 0 : alternatives.Count, new CalltipSyntaxAlternative
            {
                Syntax = syntax,
                HighlightFrom = highlight.Item1,
                HighlightUntil = highlight.Item2,
                Description = description,
                Parameter = parameter
            } );
        }
    }

    public class CalltipRequest
    {
        /// <summary>
        /// No parameter tokens and index -1, so RemainingParams is max(0, 0 - (-1) - 1) = 0.
        /// </summary>
        public CalltipRequest( IReadOnlyList<IToken> tokens, IToken functionToken )
            : this( tokens, functionToken, new List<IToken>(), -1 )
        {
        }

        public CalltipRequest( IReadOnlyList<IToken> tokens, IToken functionToken, List<IToken> parameterTokens, int currentParamIndex )
        {
            Tokens = tokens;
            FunctionToken = functionToken;
            // The list is stored as given, so later changes to the caller's list show through
            // ParameterTokens.
            ParameterTokens = parameterTokens;
            CurrentParamIndex = currentParamIndex;
        }

        public IReadOnlyList<IToken> Tokens { get; }
        public IToken FunctionToken { get; }
        public IReadOnlyList<IToken> ParameterTokens { get; }
        public int CurrentParamIndex { get; }

        /// <summary>How many arguments follow the current one.</summary>
        public int RemainingParams => System.Math.Max( 0, ParameterTokens.Count - CurrentParamIndex - 1 );
    }
}
