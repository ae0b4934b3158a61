using System.Linq;
using Dax.Analyzer.Parser;
using Xunit;

public class LexerTests
{
    [Fact]
    public void TokensCoverTheTextWithTheNumberedTypes()
    {
        var text = "var x = stdev.p('Sales ''21'[Amount]]x]) -- c\n'Date'[Date].[Year] & \"a\"\"b\" /* k */ 1.5e3 '";
        var tokens = DaxLexer.Tokenize( text );

        Assert.Equal( new[] { 361, 1, 399, 1, 413, 1, 245, 402, 397, 398, 403, 1, 2, 1, 397, 398, 422, 398, 1, 410, 1, 396, 1, 3, 1, 424, 1, 397 },
            tokens.Select( t => t.Type ) );
        Assert.Equal( new[] { "Sales '21", "Amount]x", "a\"b", "" }, tokens.Where( t => t.Type == 397 && t.Line == 0 || t.Type == 398 && t.Line == 0 || t.Type == 396 || t.StartIndex == text.Length - 1 ).Select( t => t.Text ) );
        Assert.Equal( text, string.Concat( tokens.Select( t => text.Substring( t.StartIndex, t.StopIndex - t.StartIndex + 1 ) ) ) );
        Assert.Equal( 1, tokens.Last().Line );
        Assert.Equal( "'Sales ''21'", tokens[8].GetDax() );
    }
}
