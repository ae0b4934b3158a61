/*
 * Exercises CalltipDeterminer on small DAX snippets in which a '|' marks the caret. Each helper
 * removes the marker, tokenizes the rest with DaxLexer and asks for the calltip at that character
 * offset. Show turns every syntax alternative into one string of syntax, highlighted slice in
 * angle brackets and description, so one equality check covers all three and the order of the
 * alternatives. The facts cover plain, repeating, paired-tail and grouped parameter lists, the
 * empty ALL form, year-end arguments and which call wins when calls nest.
 */
using System.Linq;
using Dax.Analyzer.Parser;
using Xunit;
using DaxscillaEditor.Features.Calltips;

public class CalltipTests
{
    /// <summary>The calltip with the caret where the text has its '|'.</summary>
    private static CalltipInfo At( string textWithCaret, bool parametersOnly = false )
    {
        // The marker's index equals the caret offset once the marker is removed, because every
        // character before it keeps its position; in "DIVIDE(1, |2)" the caret is 10, just before
        // the 2. Text without a '|' gives -1, which Remove rejects with an exception.
        var caret = textWithCaret.IndexOf( '|' );
        return CalltipDeterminer.GetCalltip( DaxLexer.Tokenize( textWithCaret.Remove( caret, 1 ) ), caret, parametersOnly );
    }

    private static string Highlighted( CalltipSyntaxAlternative alternative )
    {
        // HighlightUntil is inclusive, hence the +1 in the length: a highlight from 20 to 25 takes
        // six characters.
        return alternative.Syntax.Substring( alternative.HighlightFrom, alternative.HighlightUntil - alternative.HighlightFrom + 1 );
    }

    private static string[] Show( CalltipInfo info )
    {
        return info.SyntaxAlternatives.Select( a => a.Syntax + " <" + Highlighted( a ) + "> " + a.Description ).ToArray();
    }

    [Fact]
    public void PlainFunctionHighlightsTheArgumentAtTheCaret()
    {
        var info = At( "DIVIDE(1, |2)" );

        // ParameterIndex counts from zero, so the second argument is 1.
        Assert.Equal( 1, info.ParameterIndex );
        Assert.Equal( new[] { "DIVIDE ( Numerator , Denominator , [AlternateResult] ) <Denominator> Denominator: a number." }, Show( info ) );
    }

    [Fact]
    public void OnTheFunctionNameTheWholeNameIsHighlightedUnlessOnlyParametersAreAsked()
    {
        var info = At( "DIV|IDE(1, 2)" );

        // With the caret on the name itself, the index is -1 and the whole function name is
        // highlighted; asking for parameters only gives no calltip there at all.
        Assert.Equal( -1, info.ParameterIndex );
        Assert.Equal( new[] { "DIVIDE ( Numerator , Denominator , [AlternateResult] ) <DIVIDE> Divides two numbers, giving an alternate result or blank on division by zero." }, Show( info ) );
        Assert.Null( At( "DIV|IDE(1, 2)", true ) );
    }

    [Fact]
    public void ArgumentsPastTheLastParameterSayHowManyTheFunctionTakes()
    {
        // Past the last parameter, the description states the limit instead of describing a
        // parameter: DIVIDE takes three, so a fourth argument is refused, and PI takes none, with
        // HighlightUntil set to -1.
        Assert.Equal( "This function does not take more than 3 parameters.", At( "DIVIDE(1, 2, 3, 4|" ).Description );
        Assert.Equal( "This function does not take any parameters.", At( "PI(1|" ).Description );
        Assert.Equal( -1, At( "PI(1|" ).HighlightUntil );
    }

    [Fact]
    public void TailRepeatableFunctionNumbersEachRepeatedArgument()
    {
        // At the third filter argument, the repeatable tail is numbered up to that argument, so
        // the highlight is [Filter3] rather than a generic filter name.
        Assert.Equal( new[] { "CALCULATE ( Expression , [Filter1] , [Filter2] , [Filter3] , ...) <[Filter3]> Filter: a condition on columns or a filter table." },
            Show( At( "CALCULATE([m], a, b, |" ) ) );
    }

    [Fact]
    public void DoubleTailFunctionsRepeatPairsAndOfferTheTailArgument()
    {
        // After one value/result pair, SWITCH offers two readings of the next argument, in this
        // order: another pair's value or the final Else. LOOKUPVALUE's third argument is the first
        // search value of its repeating pair.
        Assert.Equal( new[]
        {
            "SWITCH ( Expression, Value1, Result1, [Value2], [Result2], ..., [Else] )  <[Value2]> A value to match",
            "SWITCH ( Expression, Value1, Result1, [Else] )  <[Else]> Else: an expression giving a scalar value."
        }, Show( At( "SWITCH(x, 1, \"a\", |" ) ) );
        Assert.Equal( new[] { "LOOKUPVALUE ( Result_ColumnName, Search_ColumnName1, Search_Value1, ..., [Alternate_Result] )  <Search_Value1> The value to find in the search column" },
            Show( At( "LOOKUPVALUE(T[r], T[s], |" ) ) );
    }

    [Fact]
    public void ParameterGroupFunctionsShowTheGroupAtTheCaret()
    {
        // After one name/type pair, DATATABLE may go on with a second column name or end with the
        // data.
        Assert.Equal( new[]
        {
            "DATATABLE ( ... , ColumnName2 , DataType2 , ... , Data) <ColumnName2> Name of a column in double quotes",
            "DATATABLE ( ... , ColumnName , DataType , ... , Data) <Data> Rows of values in nested braces"
        }, Show( At( "DATATABLE(\"A\", STRING, |" ) ) );
        Assert.Equal( new[] { "SUMMARIZE ( Table , GroupBy_ColumnName , ... , [Name1] , [Expression1] , ...) <[Expression1]> Expression: an expression giving a scalar value." },
            Show( At( "SUMMARIZE(Sales, Sales[Color], \"Total\", |" ) ) );
        // After one group-by column, SUMMARIZECOLUMNS offers three alternatives: a filter table, a
        // name or another group-by column. With the caret on the first argument, only one
        // alternative remains.
        Assert.Equal( new[]
        {
            "SUMMARIZECOLUMNS ( GroupBy_ColumnName , ... , [FilterTable1] , ... , [Name] , [Expression] , ...) <[FilterTable1]> FilterTable: a table expression.",
            "SUMMARIZECOLUMNS ( GroupBy_ColumnName , ... , [FilterTable] , ... , [Name1] , [Expression1] , ...) <[Name1]> Name: the name of the new column, in double quotes.",
            "SUMMARIZECOLUMNS ( ... , GroupBy_ColumnName2 , ... , [FilterTable] , ... , [Name] , [Expression] , ...) <GroupBy_ColumnName2> GroupBy ColumnName: a column to group by."
        }, Show( At( "SUMMARIZECOLUMNS(Sales[Color], |" ) ) );
        Assert.Single( At( "SUMMARIZECOLUMNS(|Sales[Color], \"x\", [Total Sales])" ).SyntaxAlternatives );
        Assert.Equal( new[] { "CONCATENATEX ( Table , Expression , [Delimiter] , [OrderBy_Expression1] , [Order1] , ...) <[OrderBy_Expression1]> Value to sort the rows by" },
            Show( At( "CONCATENATEX(T, T[c], \", \", |" ) ) );

        // ISONORAFTER repeats value/value/order triples; at the fifth argument the highlight spans
        // characters 29 to 34 inclusive, which is the second Value2 in the syntax string.
        var isOnOrAfter = At( "ISONORAFTER(a, b, ASC, c, |" );
        Assert.Equal( "ISONORAFTER ( ... , Value2 , Value2 , [Order2] , ...)", isOnOrAfter.Syntax );
        Assert.Equal( (29, 34), (isOnOrAfter.HighlightFrom, isOnOrAfter.HighlightUntil) );
    }

    [Fact]
    public void AllOffersItsEmptyFormOnlyInsideCalculateFilters()
    {
        // Inside a CALCULATE argument, ALL gains a third, empty form, listed last; as an argument
        // of FILTER, only the table and column forms are offered.
        Assert.Equal( new[]
        {
            "ALL ( Table ) <Table> A table or a column",
            "ALL ( Column1 , [Column2] , ... ) <Column1> A table or a column",
            "ALL ( ) <ALL> Removes all filters from the filter context."
        }, Show( At( "CALCULATE([m], ALL(|" ) ) );
        Assert.Equal( 2, At( "FILTER(ALL(|" ).SyntaxAlternatives.Count() );
    }

    [Fact]
    public void YearToDateFunctionsOfferTheYearEndAtTheFilterArgument()
    {
        // TOTALYTD's third argument may be either a filter or a year-end text, so both readings
        // are offered with the same syntax line and different highlights.
        Assert.Equal( new[]
        {
            "TOTALYTD ( Expression , Dates , [Filter] , [YearEndDate] ) <[Filter]> Filter: a condition on columns or a filter table.",
            "TOTALYTD ( Expression , Dates , [Filter] , [YearEndDate] ) <[YearEndDate]> Year end as text such as \"6/30\""
        }, Show( At( "TOTALYTD([m], 'Date'[Date], |" ) ) );
    }

    [Fact]
    public void InnermostCallWinsAndGroupingParenthesesAreSkipped()
    {
        // FunctionToken identifies the call the caret belongs to. Inside FILTER it differs from
        // the value seen after FILTER has closed, while an open grouping parenthesis inside SUMX
        // still counts as SUMX's second argument.
        Assert.Equal( (101, 1), (At( "SUMX(FILTER(T, |" ).FunctionToken, At( "SUMX(FILTER(T, |" ).ParameterIndex) );
        Assert.Equal( (254, 1), (At( "SUMX(FILTER(T, x), |" ).FunctionToken, At( "SUMX(FILTER(T, x), |" ).ParameterIndex) );
        Assert.Equal( (254, 1), (At( "SUMX(T, (1 + |" ).FunctionToken, At( "SUMX(T, (1 + |" ).ParameterIndex) );
        // Commas inside a table constructor do not advance the parameter index, so TREATAS stays
        // at its first argument.
        Assert.Equal( 0, At( "TREATAS({\"Red\", \"Blue\"|" ).ParameterIndex );
    }
}
