/*
 * Edits DAX in the editor as the user types. It respaces tokens on a line, indents new lines and
 * closed bracket blocks, uppercases functions and keywords, and matches table, column, measure and
 * variable names to the model's spelling. ApplyAutoFormat is called with the character just typed.
 * It runs CorrectCasings first, then the close-bracket formatting, newline indentation and
 * VAR/RETURN alignment, each enabled by its own setting. GetFormattedLine rebuilds a token range
 * into one string and reports where the caret lands afterwards; FormatLine and the close-bracket
 * block both use it. All token tests compare IToken.Type with the integer codes declared below.
 */
using Antlr4.Runtime;
using Microsoft.AnalysisServices.Tabular;
using Dax.Analyzer;
using Dax.Analyzer.Parser;
using Dax.Analyzer.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ScintillaNET;
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace DaxscillaEditor
{
    using DaxscillaEditor.Configuration;
    using DaxscillaEditor.Contracts;
    using Utilities;
    
    internal static class FormattingUtil
    {
        /// <summary>
        /// Token type codes from the lexer. The checks here work only while these values match the
        /// parser's token numbering.
        /// </summary>
        private const int CAST = 53;
        private const int CONVERT = 69;
        private const int TREATAS = 348;
        private const int RETURN = 360;
        private const int VAR = 361;
        private const int ESCAPED_IDENTIFIER = 397;
        private const int BRACKETED_IDENTIFIER = 398;
        private const int STANDALONE_IDENTIFIER = 399;
        private const int LEFT_BRACE = 400;
        private const int RIGHT_BRACE = 401;
        private const int LEFT_PAREN = 402;
        private const int RIGHT_PAREN = 403;
        private const int COMMA = 404;
        private const int ASSIGNMENT = 413;
        private const int UNSPACED_SYMBOL = 422;

        /// <summary>
        /// With tabs, a width in columns is split into whole tabs plus leftover spaces. Width 10
        /// with indentWidth 4 gives two tabs and two spaces. indentWidth must be nonzero when
        /// useTabs is set, because it is used as a divisor.
        /// </summary>
        public static string IndentString(int indentation, bool useTabs, int indentWidth)
        {
            if (useTabs)
            {
                return new string( '\t', indentation / indentWidth ) + new string( ' ', indentation % indentWidth );
            }

            return new string( ' ', indentation );
        }

        public static string IndentString( int indentation, IDaxFormattingOptions options )
        {
            return IndentString( indentation, options.UseTabs, options.IndentWidth );
        }

        private static bool IsFullyQualifiedColumn( IToken current, IToken lastNonWs )
        {
            // A bracketed name that directly follows a table name, quoted or bare, forms
            // Table[Column] and must be written with no space between the two parts.
            return current.Type == BRACKETED_IDENTIFIER && (lastNonWs.Type == ESCAPED_IDENTIFIER || lastNonWs.Type == STANDALONE_IDENTIFIER);
        }

        /// <summary>
        /// Rebuilds tokens firstToken through lastToken as one string. Existing whitespace is
        /// dropped and spacing is re-created by rule. Alongside, it adds up how much the text
        /// before cursorPos grew or shrank, so the caret stays on the same token. last is the
        /// latest non-whitespace token; it starts as the not-found token so the first token gets no
        /// leading space.
        /// </summary>
        public static string GetFormattedLine( IReadOnlyList<IToken> tokens, IDaxFormattingOptions options, int firstToken, int lastToken, int cursorPos, out int newCursorPos )
        {
            var s = "";
            var cursorLengthDiff = 0;
            IToken last = DaxParserHelper.NotFoundToken.Instance;

            for (var j = firstToken; j <= lastToken; j++)
            {
                // prev is the raw previous token, which may be whitespace. Only comments use it,
                // to keep their original gap.
                var prev = j - 1 < firstToken ? DaxParserHelper.NotFoundToken.Instance : tokens[j - 1];
                var cur = tokens[j];
                string nt;

                if (DaxParserHelper.IsWhitespace( cur ))
                {
                    nt = "";
                }
                else if (DaxParserHelper.IsComment( cur ))
                {
                    // A comment keeps the width of the whitespace before it, with each tab counted
                    // as one column because IndentString(1, ...) is a single character. So "\t\t"
                    // before a comment becomes two spaces. With no whitespace before it, the
                    // comment gets one space, or none when it starts the range.
                    var comIndent = DaxParserHelper.IsWhitespace( prev ) ? prev.Text.Replace( "\t", IndentString( 1, options ) ).Length : (DaxParserHelper.Exists( last ) ? 1 : 0);
                    nt = new string(
                        ' ',
                        comIndent
                    ) + cur.Text;
                }
                else if (DaxParserHelper.IsOperator( cur ) && DaxParserHelper.Exists( last ))
                {
                    // Operators take a space before them. The space after comes from the next
                    // token's own rule.
                    nt = " " + cur.Text;
                }
                else if (cur.Type == COMMA)
                {
                    // A comma attaches to the previous token with no space.
                    nt = cur.Text;
                }
                else if (cur.IsOpener())
                {
                    var next = DaxParserHelper.GetNextNonWhitespace( tokens, j );
                    // Because && binds tighter than ||, an opener after an operator always gets a
                    // leading space. After a function it gets one only when SpaceAfterFunction is
                    // set. With ParenthesisSpacing a space follows the opener, unless the next
                    // real token is its own closer, so "()" stays tight.
                    nt =
                           ( options.SpaceAfterFunction && DaxParserHelper.IsFunction( last ) || DaxParserHelper.IsOperator( last ) ? " " : "" ) +
                           cur.Text +
                           ( options.ParenthesisSpacing && !next.IsAnti( cur ) ? " " : "" );
                }
                else if (cur.IsCloser())
                {
                    // With ParenthesisSpacing a closer gets a space before it, unless it comes
                    // directly after its own opener.
                    nt =
                           ( options.ParenthesisSpacing && !last.IsAnti( cur ) ? " " : "" ) +
                           cur.Text;
                }
                else
                {
                    // Any other token is separated from the previous real token by one space. The
                    // exceptions are the first token, the column part of Table[Column], a token
                    // right after an opener, and either side being an UNSPACED_SYMBOL. Its text
                    // comes from GetDax rather than Text.
                    nt =
                        ( DaxParserHelper.Exists( last ) && !IsFullyQualifiedColumn( cur, last ) && !last.IsOpener() && cur.Type != UNSPACED_SYMBOL && last.Type != UNSPACED_SYMBOL ? " " : "" ) +
                        cur.GetDax();
                }


                if (cur.StopIndex <= cursorPos)
                {
                    // Tokens that end at or before the caret add the difference between their new
                    // and old lengths. For "a  +" with the caret at 4, after +: "a" changes by 0,
                    // the two spaces by -2 and "+" becomes " +" for +1. The new caret is 3, after
                    // "a +".
                    cursorLengthDiff += nt.Length - ( cur.StopIndex - cur.StartIndex + 1 );
                }

                s += nt;

                if (!DaxParserHelper.IsWhitespace( cur ))
                {
                    // Whitespace never becomes last, so spacing decisions always look at the
                    // previous real token.
                    last = cur;
                }
            }

            newCursorPos = cursorPos + cursorLengthDiff;

            return s;
        }


        /// <summary>
        /// Reformats one editor line in place. Its indentation width is kept but rebuilt through
        /// IndentString, so tabs and spaces follow the options. A line break is restored except on
        /// the last line, and the caret is moved to match.
        /// </summary>
        public static void FormatLine( IDaxEditor editor, IDaxFormattingOptions options, int lineNumber )
        {
            var line = editor.GetLine( lineNumber );
            // The line's first token is the one after its leading blanks, spaces or tabs; a caret
            // past them moves by the change of their length too.
            var blanks = DaxParserHelper.GetTokenAtPos( editor.Tokens, line.Position );
            // Math.Min keeps the end of the blanks inside the line when the whitespace token runs
            // on past the line end.
            var blanksEnd = DaxParserHelper.IsWhitespace( blanks ) ? Math.Min( blanks.StopIndex + 1, line.EndPosition ) : line.Position;
            var firstToken = editor.GetTokenIndexAtPos( blanksEnd );
            // EndPosition - 1 picks the token that covers the line's last character, so the whole
            // line, up to its break, is reformatted.
            var lastToken = editor.GetTokenIndexAtPos( line.EndPosition - 1 );

            var s = IndentString( line.Indentation, options ) +
                    GetFormattedLine( editor.Tokens, options, firstToken, lastToken, editor.Position, out var newCursorPos );
            // A caret past the blanks also moves by the new indent length minus the old blanks
            // length. One tab replaced by four spaces moves it by +3.
            newCursorPos += editor.Position >= blanksEnd ? IndentString( line.Indentation, options ).Length - ( blanksEnd - line.Position ) : 0;

            // The line break was a whitespace token and was dropped, so "\n" is added back unless
            // this is the final line.
            s += line.Index == ( editor.LineCount - 1 ) ? "" : "\n";
            editor.ReplaceRange(
                line.Position,
                line.EndPosition,
                s );
            editor.Position = newCursorPos;
        }

        public static bool IsOpener( this IToken token )
        {
            // Parentheses and braces are the only bracket kinds; square brackets belong to
            // identifier tokens.
            return token.Type == LEFT_PAREN || token.Type == LEFT_BRACE;
        }

        public static bool IsCloser( this IToken token )
        {
            return token.Type == RIGHT_PAREN || token.Type == RIGHT_BRACE;
        }

        private static bool IsAnti( this IToken token, IToken other )
        {
            return AntiType( token.Type ) == other.Type;
        }

        /// <summary>
        /// Maps each bracket type to its counterpart and any other type to -1, so IsAnti is false
        /// for non-brackets.
        /// </summary>
        private static int AntiType( int braceType )
        {
            switch (braceType)
            {
                case LEFT_BRACE: return RIGHT_BRACE;
                case RIGHT_BRACE: return LEFT_BRACE;
                case LEFT_PAREN: return RIGHT_PAREN;
                case RIGHT_PAREN: return LEFT_PAREN;
            }

            return -1;
        }

        /// <summary>
        /// Scans forward from an opener or backward from a closer, one token at a time. Tokens of
        /// the start type nest one level deeper and its counterpart closes one level. Only that one
        /// bracket kind is counted, so a parenthesis search ignores braces. For "( ( ) )" searched
        /// from index 0, depth goes 2, 1, 0 and index 3 is returned. If no match exists, the
        /// not-found token is returned.
        /// </summary>
        private static IToken FindMatchingBraceToken( IReadOnlyList<IToken> tokens, int searchFromIndex, int startType )
        {
            var antiBrace = AntiType( startType );
            var delta = startType == LEFT_PAREN || startType == LEFT_BRACE ? 1 : -1;

            var i = searchFromIndex + delta;
            var depth = 1;

            while (i >= 0 && i < tokens.Count)
            {
                var cur = tokens[i];

                if (cur.Type == startType)
                {
                    depth++;
                }

                if (cur.Type == antiBrace)
                {
                    depth--;
                }

                if (depth == 0)
                {
                    return cur;
                }

                i += delta;
            }

            return DaxParserHelper.NotFoundToken.Instance;
        }

        /// <summary>
        /// Walks back from the token before searchFrom to find the innermost unclosed bracket.
        /// Parentheses and braces are counted separately, and whichever depth reaches zero first
        /// wins. For "{ ( a ) b" searched from b, the parenthesis count returns to 1 and the brace
        /// count reaches 0 at "{", which is returned.
        /// </summary>
        private static IToken FindOpeningBrace( IReadOnlyList<IToken> tokens, IToken searchFrom )
        {
            var i = searchFrom.TokenIndex - 1;
            var depth = 1;
            var depthCurly = 1;

            while (i >= 0 && i < tokens.Count)
            {
                var cur = tokens[i];

                switch (cur.Type)
                {
                    case RIGHT_BRACE:
                        depthCurly++;
                        break;
                    case LEFT_BRACE:
                        depthCurly--;
                        break;
                    case RIGHT_PAREN:
                        depth++;
                        break;
                    case LEFT_PAREN:
                        depth--;
                        break;
                }

                if (depth == 0 || depthCurly == 0)
                {
                    return cur;
                }

                i--;
            }

            return DaxParserHelper.NotFoundToken.Instance;
        }

        private static IToken FindMatchingBraceToken( IReadOnlyList<IToken> tokens, IToken token )
        {
            return FindMatchingBraceToken( tokens, token.TokenIndex, token.Type );
        }

        public static string GetRef( this Table table, IDaxFormattingOptions formattingOptions )
        {
            return GetTableRef( table.Name, formattingOptions.AutoQuoteTables );
        }

        public static string GetRef( this DaxColumn column, IDaxFormattingOptions formattingOptions )
        {
            if (column.IsExtensionColumn)
            {
                // Extension columns already carry their full reference, which is returned
                // unchanged.
                return column.DaxReference;
            }

            // The table part follows the quoting rules of GetTableRef; the column name goes inside
            // brackets as it stands.
            return GetTableRef( column.TableName, formattingOptions.AutoQuoteTables ) + "[" + column.Name + "]";
        }

        public static string GetRef( this Column column, IDaxFormattingOptions formattingOptions )
        {
            return GetTableRef( column.Table.Name, formattingOptions.AutoQuoteTables ) + "[" + column.Name + "]";
        }

        public static string GetTableRef( string unquotedTableName, IDaxFormattingOptions formattingOptions )
        {
            return GetTableRef( unquotedTableName, formattingOptions.AutoQuoteTables );
        }

        public static string GetTableRef( string unquotedTableName, bool alwaysQuote )
        {
            // A null or empty name gives a pair of empty quotes.
            if (string.IsNullOrEmpty( unquotedTableName ))
            {
                return "''";
            }

            // Embedded single quotes are doubled, so Q'1 becomes 'Q''1'.
            var quotedName = "'" + unquotedTableName.Replace( "'", "''" ) + "'";

            if (alwaysQuote)
            {
                return quotedName;
            }

            // Without forced quoting, the quotes are kept only when DaxMetadata says the bare name
            // would not be a valid unquoted table name.
            if (!DaxMetadata.IsValidUnquotedTableName( unquotedTableName ))
            {
                return quotedName;
            }

            return unquotedTableName;
        }

        /// <summary>
        /// Entry point for one typed character, added. Casing correction always runs. Then,
        /// depending on the settings, come formatting around a just-closed bracket, indentation
        /// after Enter, and alignment of a new VAR or RETURN. Positions come from the editor's
        /// caret, with the typed character at position - 1.
        /// </summary>
        public static void ApplyAutoFormat( IDaxEditor editor, IDaxFormattingOptions formattingOptions, IAutoFormatSettings autoFormatSettings, char added )
        {
            var tokens = editor.Tokens;
            var position = editor.Position;

            var lineNumber = editor.LineFromPosition( position );
            var line = editor.GetLine( lineNumber );

            if (tokens.Count == 0)
            {
                // With no tokens nothing is done, including casing correction.
                return;
            }

            var cursorToken = DaxParserHelper.GetTokenAtPos( tokens, position - 1 );

            // When the token found at the typed character is whitespace, yet the token before it
            // ends exactly there, that earlier token is used instead.
            if (DaxParserHelper.IsWhitespace( cursorToken ) && cursorToken.TokenIndex > 0 && tokens[cursorToken.TokenIndex - 1].StopIndex == position - 1)
            {
                cursorToken = tokens[cursorToken.TokenIndex - 1];
            }

            var prevToken = DaxParserHelper.GetPrev( cursorToken, tokens );
            // The function-spacing fix below applies only when the previous token ends on the
            // caret's line.
            var willInsertParenAfterFunc = prevToken.StopIndex >= line.Position;

            CorrectCasings( editor, formattingOptions, autoFormatSettings, added, prevToken, cursorToken, tokens );

            // normalize the gap between a function name and its parenthesis, if enabled
            if (formattingOptions.SpaceAfterFunction && added == '(' && DaxParserHelper.IsFunction( prevToken ) && willInsertParenAfterFunc)
            {
                // The gap between the function name and the typed "(" at position - 1 becomes a
                // single space.
                editor.ReplaceRange( prevToken.StopIndex + 1, position - 1, formattingOptions.SpaceAfterFunction ? " " : "" );
            }

            if (autoFormatSettings.AutoFormatOnClose)
            {
                // format surroundings of closing brace/parenthesis
                if (added == ')' || added == '}')
                {
                    var openingToken = FindMatchingBraceToken( tokens, cursorToken );

                    // A negative TokenIndex means no matching opener was found, and nothing is
                    // formatted.
                    if (openingToken.TokenIndex >= 0)
                    {
                        var openingLine = openingToken.Line;
                        var endLine = cursorToken.Line;
                        var prevOpeningToken = DaxParserHelper.GetPrev( openingToken, tokens );
                        // Starting at a function name on the opener's line lets the
                        // name-to-parenthesis spacing be normalized as well.
                        var formatFrom = (prevOpeningToken.TokenIndex >= 0 && DaxParserHelper.IsFunction( prevOpeningToken ) && prevOpeningToken.Line == openingToken.Line) ? prevOpeningToken : openingToken;

                        if (openingLine == endLine)
                        {
                            // When the whole block is on one line, it is rebuilt from formatFrom
                            // through the closer, replaced up to the caret, and the caret is
                            // placed by the shift that GetFormattedLine computed.
                            var formattedLine = GetFormattedLine( tokens, formattingOptions, formatFrom.TokenIndex, cursorToken.TokenIndex, position, out var pos );
                            editor.ReplaceRange( formatFrom.StartIndex, position, formattedLine );
                            editor.Position = pos;
                        }
                        else
                        {
                            // For a multi-line block, the opener and closer are each put on a line
                            // of their own. A break is inserted after the opener when the next
                            // token shares its line, and before the closer when the previous token
                            // shares its line. Each insertion pushes endLine down by one.
                            var breakOpen = DaxParserHelper.GetNext( openingToken, tokens ).Line == openingToken.Line;
                            var breakClose = DaxParserHelper.GetPrev( cursorToken, tokens ).Line == cursorToken.Line;

                            if (breakOpen)
                            {
                                editor.ReplaceRange( openingToken.StartIndex + 1, openingToken.StartIndex + 1, "\n", false );
                                endLine++;
                            }

                            if (breakClose)
                            {
                                // The closer has moved one place right when the opener was broken.
                                editor.ReplaceRange( cursorToken.StartIndex + ( breakOpen ? 1 : 0 ), cursorToken.StartIndex + ( breakOpen ? 1 : 0 ), "\n", false );
                                endLine++;
                            }

                            if (breakOpen || breakClose)
                            {
                                // Re-tokenizing makes line numbers and token indices reflect the
                                // inserted breaks before lines are looked up again.
                                editor.Tokenize();
                            }

                            var indent = editor.GetIndent( openingToken.Line );
                            var indentDiff = 0;
                            var lastIndentDepth = 0;

                            // Lines are rebuilt from the bottom up, so replacing one line never
                            // shifts the positions of lines still waiting above it. Trim strips
                            // the indentation, which the next loop sets again. The caret output is
                            // not used here.
                            for (var i = endLine; i >= openingLine; i--)
                            {
                                var l = editor.GetLine( i );
                                var fromToken = editor.GetTokenIndexAtPos( l.Position );
                                var toToken = editor.GetTokenIndexAtPos( l.EndPosition - 1 );

                                var formattedLine = GetFormattedLine( editor.Tokens, formattingOptions, fromToken, toToken, position, out var pos ).Trim();

                                formattedLine += l.Index == ( editor.LineCount - 1 ) ? "" : "\n";
                                editor.ReplaceRange( l.Position, l.EndPosition, formattedLine, false );
                            }

                            editor.Tokenize();

                            // Each line after one that opens more than it closes goes one level
                            // deeper, and a line that closes more than it opens goes one level
                            // back; the indent is relative to the opener's line, which keeps it
                            // and opens a level whatever closers come before the opener.
                            for (var lineIndex = openingLine; lineIndex <= endLine; lineIndex++)
                            {
                                // Net bracket balance of the line: +1 for each opener and -1 for
                                // each closer.
                                var open = editor.Tokens.Where( t => t.Line == lineIndex && ( t.IsOpener() || t.IsCloser() ) )
                                        .Aggregate( 0, ( v, t ) => v + ( t.IsOpener() ? 1 : -1 ) );

                                if (lastIndentDepth > 0)
                                {
                                    indentDiff++;
                                }

                                if (open < 0 && lineIndex > openingLine)
                                {
                                    indentDiff--;
                                }

                                // For "CALC(", "a", ")" with an opener indent of 4 and width 4:
                                // the first line gets 4. The next line follows a line with depth 1
                                // and gets 8. ")" has balance -1 and the line before it has depth
                                // 0, so it returns to 4.
                                var expectedIndent = indent + formattingOptions.IndentWidth * indentDiff;

                                editor.SetIndent( lineIndex, expectedIndent, formattingOptions );

                                lastIndentDepth = lineIndex == openingLine ? 1 : open;
                            }

                            // The caret goes to the end of the block's last line, before its line
                            // break unless it is the final line.
                            editor.Position = editor.GetLine( endLine ).EndPosition - ( endLine == editor.LineCount - 1 ? 0 : 1 );
                        }
                    }
                }
            }

            if (autoFormatSettings.AutoIndentNewline && added == '\n')
            {
                // After Enter, the innermost unclosed bracket before the caret decides the indent.
                var openingToken = FindOpeningBrace( tokens, cursorToken );
                if (openingToken.TokenIndex >= 0)
                {
                    var matchingToken  = FindMatchingBraceToken( tokens, openingToken );
                    var openingIndent  = editor.GetIndent( openingToken.Line );

                    // A line right below the opener's line goes one level deeper than the opener.
                    // Any later line copies the indent of the line above it.
                    var newIndent = line.Index == openingToken.Line + 1 ? openingIndent + formattingOptions.IndentWidth : editor.GetIndent( line.Index - 1 );

                    // If the matching closer is on the line right after the opener, which is the
                    // new line, the gap before it is replaced by a break. The closer then drops to
                    // its own line at the opener's indent.
                    if (matchingToken != null && matchingToken.Line == openingToken.Line + 1)
                    {
                        var prev = DaxParserHelper.GetPrev( matchingToken, tokens );

                        // The gap starts at the caret or at the end of the token before the
                        // closer, whichever comes later, so text left of the caret is kept.
                        var gapPos = position > prev.StopIndex + 1 ? position : prev.StopIndex + 1;
                        editor.ReplaceRange(
                            gapPos,
                            matchingToken.StartIndex,
                            "\n",
                            false );

                        editor.SetIndent( matchingToken.Line + 1, openingIndent, formattingOptions );
                    }

                    // The line is fetched again because the edit above may have moved it.
                    line = editor.GetLine( lineNumber );
                    editor.SetIndent( lineNumber, newIndent, formattingOptions );
                    editor.Position = line.Position + FormattingUtil.IndentString( newIndent, formattingOptions ).Length;
                }
                else
                {
                    var prev = DaxParserHelper.GetPrev( cursorToken, tokens );

                    if (prev.Type == RETURN)
                    {
                        // A line after RETURN is indented one level deeper than RETURN's line.
                        var newIndent = editor.GetIndent( prev.Line ) + formattingOptions.IndentWidth;

                        line = editor.GetLine( lineNumber );
                        editor.SetIndent( lineNumber, newIndent, formattingOptions );
                        editor.Position = line.Position + FormattingUtil.IndentString( newIndent, formattingOptions ).Length;
                    }
                    else if (prev.Type == ASSIGNMENT)
                    {
                        var variableName = DaxParserHelper.GetPrev( prev, tokens );
                        var varKeyword = DaxParserHelper.GetPrev( variableName, tokens );

                        // A line after "VAR name =" is indented one level deeper than the line
                        // holding the variable name.
                        if (variableName.Type == STANDALONE_IDENTIFIER && varKeyword.Type == VAR)
                        {
                            var newIndent = editor.GetIndent( variableName.Line ) + formattingOptions.IndentWidth;

                            line = editor.GetLine( lineNumber );
                            editor.SetIndent( lineNumber, newIndent, formattingOptions );
                            editor.Position = line.Position + FormattingUtil.IndentString( newIndent, formattingOptions ).Length;
                        }
                    }
                    else
                    {
                        if (lineNumber > 0)
                        {
                            // Otherwise the new line copies the previous line's indent. The first
                            // line is left alone.
                            var indent = editor.GetIndent( lineNumber - 1 );

                            editor.SetIndent( lineNumber, indent, formattingOptions );
                            editor.Position = line.Position + FormattingUtil.IndentString( indent, formattingOptions ).Length;
                        }
                    }
                }
            }

            // indent a new definition
            if (autoFormatSettings.AutoIndentNewline && added == ' ')
            {
                if (prevToken.Type == VAR || prevToken.Type == RETURN)
                {
                    IToken previousDefinition;

                    // A VAR or RETURN typed first on its line takes the indent of the line holding
                    // the preceding VAR or RETURN that IsPrevOfType reports.
                    if (DaxParserHelper.IsFirstOnLine( prevToken, tokens ) && DaxParserHelper.IsPrevOfType( prevToken, tokens, VAR, RETURN, out previousDefinition ))
                    {
                        editor.SetIndent( prevToken.Line, editor.GetIndent( previousDefinition.Line ), formattingOptions );
                    }
                }
            }
        }

        /// <summary>
        /// Walks left from the cursor to the nearest "(" without counting nesting. It returns true
        /// only when the token directly before that "(", with no whitespace skipped, is TREATAS,
        /// CONVERT or CAST. Index 0 is never examined.
        /// </summary>
        private static bool CurrentFunctionExpectsDataType( IToken cursorToken, IReadOnlyList<IToken> orgTokens )
        {
            for (var i = cursorToken.TokenIndex; i >= 1; i--)
            {
                if (orgTokens[i].Type == LEFT_PAREN)
                {
                    if (orgTokens[i - 1].Type == TREATAS || orgTokens[i - 1].Type == CONVERT || orgTokens[i - 1].Type == CAST)
                    {
                        return true;
                    }

                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Has three stages: keyword and function casing, table and variable casing, and
        /// bracketed-reference casing or qualification. Each stage returns after its first edit, so
        /// one typed character triggers at most one replacement.
        /// </summary>
        private static void CorrectCasings( IDaxEditor editor, IDaxFormattingOptions formattingOptions, IAutoFormatSettings autoFormatSettings, char added, IToken prevToken, IToken cursorToken, IReadOnlyList<IToken> orgTokens )
        {
            if (autoFormatSettings.CorrectKeywordFunctionCasing)
            {
                // A function or keyword is uppercased once it is ended by "(", a space, a tab or a
                // newline.
                if ((added == '(' || added == ' ' || added == '\t' || added == '\n') && (DaxParserHelper.IsFunction( prevToken ) || DaxParserHelper.IsKeyword( prevToken )))
                {
                    editor.ReplaceRange(
                        prevToken.StartIndex,
                        prevToken.StopIndex + 1,
                        prevToken.Text.ToUpper() );

                    return;
                }
            }

            if (autoFormatSettings.CorrectObjectCasing)
            {
                if (added == '[' || added == '\'' || added == ' ' || added == '\t' || added == '\n' || added == ')' || DaxParserHelper.IsOperator( cursorToken ) || cursorToken.Type == COMMA)
                {
                    // When a closing quote has just been typed, the quoted table name itself is
                    // checked. Otherwise the token before the cursor is checked.
                    var nameToken = added == '\'' && cursorToken.Type == ESCAPED_IDENTIFIER ? cursorToken : prevToken;
                    var modelTable = editor.Model.Tables.Find( nameToken.Text );

                    if (DaxParserHelper.IsMaybeTableRef( nameToken ) && modelTable != null)
                    {
                        // A table match is skipped only when the previous token is a keyword
                        // inside TREATAS, CONVERT or CAST parentheses, where data type words can
                        // appear.
                        if (!DaxParserHelper.IsKeyword( prevToken ) || !CurrentFunctionExpectsDataType( prevToken, orgTokens ))
                        {
                            // A name typed in quotes stays quoted. A bare name follows the
                            // AutoQuoteTables option.
                            var replaceTable = nameToken.Type == ESCAPED_IDENTIFIER ? GetTableRef( modelTable.Name, true ) : modelTable.GetRef( formattingOptions );

                            editor.ReplaceRange(
                                nameToken.StartIndex,
                                nameToken.StopIndex + 1,
                                replaceTable );

                            return;
                        }
                    }

                    if (added == '[' || added == '\'' || nameToken.Type != STANDALONE_IDENTIFIER)
                    {
                        return;
                    }

                    // A bare name is matched case-insensitively against earlier identifiers
                    // declared after VAR, and rewritten in its declared spelling.
                    for (var i = cursorToken.TokenIndex - 1; i >= 0; i--)
                    {
                        if (orgTokens[i].Type == STANDALONE_IDENTIFIER && DaxParserHelper.GetPrevNonWhitespace( orgTokens, i ).Type == VAR && DaxObjectNameComparison.EqualsI( orgTokens[i].Text, prevToken.Text ))
                        {
                            editor.ReplaceRange(
                                nameToken.StartIndex,
                                nameToken.StopIndex + 1,
                                orgTokens[i].Text );

                            return;
                        }
                    }

                    // Returning here means the "]" handling below never runs for these characters.
                    return;
                }
            }

            if (autoFormatSettings.CorrectObjectCasing || autoFormatSettings.FixQualifiers)
            {
                if (added == ']' && cursorToken.Type == BRACKETED_IDENTIFIER)
                {
                    // The bracketed name closed by "]" is qualified by a table reference.
                    if (DaxParserHelper.IsMaybeTableRef( prevToken ))
                    {
                        var modelTable = editor.Model.Tables.Find( prevToken.Text );

                        if (modelTable != null)
                        {
                            var replaceTable = prevToken.Type == ESCAPED_IDENTIFIER ? GetTableRef( modelTable.Name, true ) : modelTable.GetRef( formattingOptions );
                            var col = modelTable.Columns.Find( cursorToken.Text );

                            if (col != null)
                            {
                                // Both the table and the column are rewritten in their model
                                // spelling.
                                if (autoFormatSettings.CorrectObjectCasing)
                                {
                                    editor.ReplaceRange(
                                        prevToken.StartIndex,
                                        cursorToken.StopIndex + 1,
                                        replaceTable + "[" + col.Name + "]" );

                                    return;
                                }
                            }
                            else
                            {
                                var measure = modelTable.Measures.Find( cursorToken.Text );

                                if (measure != null)
                                {
                                    if (autoFormatSettings.CorrectObjectCasing)
                                    {
                                        // A qualified measure is rewritten in its model spelling.
                                        // With FixQualifiers also set, the table qualifier is
                                        // dropped.
                                        editor.ReplaceRange(
                                            prevToken.StartIndex,
                                            cursorToken.StopIndex + 1,
                                            ( autoFormatSettings.FixQualifiers ? "" : replaceTable ) + "[" + measure.Name + "]" );

                                        return;
                                    }

                                    if (autoFormatSettings.FixQualifiers)
                                    {
                                        // With only FixQualifiers set, the table prefix is deleted
                                        // and the measure text is left as typed.
                                        editor.ReplaceRange(
                                            prevToken.StartIndex,
                                            prevToken.StopIndex + 1,
                                            "" );

                                        return;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Table ownerTable;
                        var calculatedColumn = editor.Object?.TomObject as CalculatedColumn;

                        // An unqualified name is tied to the table of the calculated column or
                        // measure being edited, but only if that table has a column with this
                        // name.
                        if (calculatedColumn != null && calculatedColumn.Table.Columns.ContainsName( cursorToken.Text ))
                        {
                            ownerTable = calculatedColumn.Table;
                        }
                        else
                        {
                            var ownerMeasure = editor.Object?.TomObject as Measure;
                            ownerTable = ownerMeasure != null && ownerMeasure.Table.Columns.ContainsName( cursorToken.Text ) ? ownerMeasure.Table : null;
                        }

                        if (ownerTable != null)
                        {
                            var col = ownerTable.Columns[cursorToken.Text];

                            if (autoFormatSettings.CorrectObjectCasing)
                            {
                                // The column is rewritten in its model spelling. With
                                // FixQualifiers also set, the owner table reference is added in
                                // front.
                                editor.ReplaceRange(
                                    cursorToken.StartIndex,
                                    cursorToken.StopIndex + 1,
                                    ( autoFormatSettings.FixQualifiers ? ownerTable.GetRef( formattingOptions ) : "" ) + "[" + col.Name + "]" );

                                return;
                            }

                            if (autoFormatSettings.FixQualifiers)
                            {
                                // With only FixQualifiers set, the table reference is inserted
                                // before the bracket and the column text is left as typed.
                                editor.ReplaceRange(
                                    cursorToken.StartIndex,
                                    cursorToken.StartIndex,
                                    ownerTable.GetRef( formattingOptions ) );

                                return;
                            }
                        }
                        else if (autoFormatSettings.CorrectObjectCasing)
                        {
                            // Otherwise the measure is looked up in every table; the first table
                            // that has it supplies the spelling, and the reference stays
                            // unqualified.
                            foreach (var table in editor.Model.Tables)
                            {
                                var measure = table.Measures.Find( cursorToken.Text );

                                if (measure != null)
                                {
                                    editor.ReplaceRange(
                                        cursorToken.StartIndex,
                                        cursorToken.StopIndex + 1,
                                        "[" + measure.Name + "]" );

                                    return;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
