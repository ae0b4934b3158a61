/*
 * Drives TypingDaxscilla over a small model: a Sales table with a decimal Amount column and a
 * Total Sales measure, plus a Store's Sales table with a Qty column. Each test checks the text
 * after typing, and TextWithCaret shows the caret as '|'. The tests cover uppercasing of keywords
 * and functions, correcting name casing and qualifiers to match the model, formatting a call when
 * it is closed, indenting new lines and definitions, reformatting a single line, and the calltip
 * highlight while typing.
 */
using System.Linq;
using Microsoft.AnalysisServices.Tabular;
using Xunit;
using DaxscillaEditor;

public class EditorTests
{
    private static TypingDaxscilla Editor( string text = "" )
    {
        var sales = new Table { Name = "Sales" };
        sales.Columns.Add( new DataColumn { Name = "Amount", DataType = DataType.Decimal } );
        sales.Measures.Add( new Measure { Name = "Total Sales", Expression = "SUM(Sales[Amount])" } );
        var model = new Model();
        model.Tables.Add( sales );
        var storeSales = new Table { Name = "Store's Sales" };
        storeSales.Columns.Add( new DataColumn { Name = "Qty", DataType = DataType.Int64 } );
        model.Tables.Add( storeSales );

        var editor = new TypingDaxscilla( model, text );
        editor.Settings.ShowAutoComplete = false;
        return editor;
    }

    [Theory]
    [InlineData( "sum(", "SUM(|" )]
    [InlineData( "sumx ", "SUMX |" )]
    [InlineData( "var ", "VAR |" )]
    public void KeywordsAndFunctionsAreUppercased( string typed, string expected )
    {
        Assert.Equal( expected, Editor().Type( typed ).TextWithCaret );
    }

    [Theory]
    [InlineData( "sales[amount]", false, "Sales[Amount]|" )]
    [InlineData( "'sales'[amount]", false, "'Sales'[Amount]|" )]
    [InlineData( "'sales'", false, "'Sales'|" )]
    [InlineData( "'store''s sales'", false, "'Store''s Sales'|" )]
    [InlineData( "'store''s sales'[qty]", false, "'Store''s Sales'[Qty]|" )]
    [InlineData( "[total sales]", false, "[Total Sales]|" )]
    [InlineData( "sales[total sales]", false, "[Total Sales]|" )]
    [InlineData( "[amount]", true, "Sales[Amount]|" )]
    public void ObjectNamesTakeTheModelsCasingAndQualifiers( string typed, bool editingSalesMeasure, string expected )
    {
        var editor = Editor();
        // When a Sales measure is being edited, a bare [amount] is read as the Sales column and
        // gains its table name. With no object set, a qualified measure name such as sales[total
        // sales] loses its table name.
        editor.Object = editingSalesMeasure ? new DaxObject( editor.Model.Tables.Find( "Sales" ).Measures.First() ) : null;

        Assert.Equal( expected, editor.Type( typed ).TextWithCaret );
    }

    [Theory]
    [InlineData( "sumx(sales,sales[amount]*2)", "SUMX(Sales, Sales[Amount] * 2)|" )]
    [InlineData( "{1,2}", "{1, 2}|" )]
    public void ClosingFormatsAOneLineCall( string typed, string expected )
    {
        Assert.Equal( expected, Editor().Type( typed ).TextWithCaret );
    }

    [Fact]
    public void ClosingACallOverSeveralLinesBreaksAndIndentsIt()
    {
        // A call whose arguments span several lines is rewritten with one argument per line,
        // indented four spaces, and the closing parenthesis on a line of its own. This happens
        // whether or not the first argument started on a new line, and each call in an expression
        // is handled separately.
        Assert.Equal( "CALCULATE(\n    [Total Sales],\n    Sales[Amount] > 1\n)|", Editor().Type( "calculate(\n[total sales],\nsales[amount]>1)" ).TextWithCaret );
        Assert.Equal( "CALCULATE(\n    [Total Sales],\n    Sales[Amount] > 1\n)|", Editor().Type( "calculate([total sales],\nsales[amount]>1)" ).TextWithCaret );
        Assert.Equal( "IF(\n    1\n) + SUM(\n    1\n)|", Editor().Type( "if(\n1\n) + sum(\n1\n)" ).TextWithCaret );
    }

    [Theory]
    [InlineData( "SUMX(|)", "\n", "SUMX(\n    |\n)" )]
    [InlineData( "", "var x = 1\nreturn\n", "VAR x = 1\nRETURN\n    |" )]
    [InlineData( "", "var x =\n", "VAR x =\n    |" )]
    [InlineData( "", "var x =\n1\nvar ", "VAR x =\n    1\nVAR |" )]
    public void NewLinesAndDefinitionsAreIndented( string text, string typed, string expected )
    {
        // Pressing Enter between empty parentheses opens an indented line with the closing
        // parenthesis on the line below. After RETURN or a trailing '=', the next line is
        // indented, and a following VAR goes back to column zero.
        Assert.Equal( expected, Editor( text ).Type( typed ).TextWithCaret );
    }

    [Theory]
    [InlineData( "VAR x=1\n  sumx(sales,sales[amount]*2)+1", false, "VAR x=1\n  sumx(sales, sales[amount] * 2) + 1|" )]
    [InlineData( "VAR x = 1\n\tsum  (Sales[Qty])", false, "VAR x = 1\n    sum(Sales[Qty])|" )]
    [InlineData( "VAR x = 1\n\tsum  (Sales[Qty])", true, "VAR x = 1\n\tsum(Sales[Qty])|" )]
    [InlineData( "", false, "|" )]
    public void FormatLineRespacesOneLineAndKeepsItsIndent( string text, bool useTabs, string expected )
    {
        var editor = Editor( text );
        editor.Settings.UseTabs = useTabs;

        // Only the last line is reformatted, so the VAR line above keeps its spacing and the
        // casing is left as typed. The line keeps its own indent, except that a tab becomes four
        // spaces when UseTabs is off, and an empty text stays empty.
        editor.FormatLine( editor.LineCount - 1 );

        Assert.Equal( expected, editor.TextWithCaret );
    }

    [Fact]
    public void CalltipHighlightsTheCurrentParameterInsideACall()
    {
        var editor = Editor().Type( "sumx(" );
        // Each Type call continues the same editor, so the highlight moves from Table to
        // Expression after the comma and is gone once the call is closed.
        Assert.Equal( "Table", editor.CalltipHighlight );

        Assert.Equal( "Expression", editor.Type( "sales," ).CalltipHighlight );

        Assert.Null( editor.Type( "1)" ).CalltipHighlight );
    }
}
