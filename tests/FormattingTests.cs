/*
 * Checks that FormattingUtil.GetFormattedLine respaces a range of tokens, keeps a trailing comment
 * together with the gap before it, and maps the caret into the new text.
 */
using Dax.Analyzer.Parser;
using Xunit;
using DaxscillaEditor;
using DaxscillaEditor.Configuration;

public class FormattingTests
{
    [Fact]
    public void FormattedLineNormalisesSpacingKeepsCommentAndMovesCaret()
    {
        var tokens = DaxLexer.Tokenize( "SUM (  Sales [Amount] )   +1   // note" );

        // The caret at 23 sits just after the closing parenthesis; once the spaces inside the call
        // are removed, it sits just after the same parenthesis at 18.
        var line = FormattingUtil.GetFormattedLine( tokens, new DaxEditorSettings(), 0, tokens.Count - 1, 23, out var caret );

        Assert.Equal( "SUM(Sales[Amount]) + 1   // note", line );
        Assert.Equal( 18, caret );
    }
}
