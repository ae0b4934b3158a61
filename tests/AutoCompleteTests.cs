/*
 * Drives a TypingDaxscilla editor through typed text and key presses over a small in-memory
 * tabular model, and checks the auto-complete popup. It covers the items offered in Object, Query
 * and DDL modes, their order, what Enter inserts, and how typing, whitespace and Escape filter or
 * close the list. Each test builds its own model with Model() and its own editor with Editor(),
 * and reads the result through Items, PopupSelectedItem, PopupDetails or TextWithCaret. The
 * constructor clears AutoCompleteManager's static session maps, because choices made in one test
 * would otherwise change the preselection in the next.
 */
using System.Linq;
using System.Windows.Forms;
using Microsoft.AnalysisServices.Tabular;
using Xunit;
using DaxscillaEditor.Configuration;
using DaxscillaEditor.Contracts;
using DaxscillaEditor.Features.AutoComplete;

public class AutoCompleteTests
{
    /// <summary>
    /// Keys is a flags enum, so the Control modifier and the Space key combine into one chord; it
    /// opens the list where typing alone would not.
    /// </summary>
    private const Keys CtrlSpace = Keys.Control | Keys.Space;

    /// <summary>
    /// Sales's columns in the order the popup shows them, which is by name: they are added as
    /// Amount, Quantity, OrderDate, ProductKey but are expected as Amount, OrderDate, ProductKey,
    /// Quantity.
    /// </summary>
    private static readonly string[] SalesColumns = { "Sales[Amount]", "Sales[OrderDate]", "Sales[ProductKey]", "Sales[Quantity]" };

    public AutoCompleteTests()
    {
        // Past choices steer the preselection for the whole session; each test starts without them.
        AutoCompleteManager.sessionItemScoreMap.Clear();
        AutoCompleteManager.sessionSearchItemMap.Clear();
    }

    /// <summary>
    /// Sales relates to Product; its OrderDate has a variation through an inactive relationship to
    /// Date. Total Sales has a KPI with a status and a goal.
    /// </summary>
    private static Model Model()
    {
        var sales = new Table { Name = "Sales" };
        var product = new Table { Name = "Product" };
        var date = new Table { Name = "Date" };
        var orderDate = new DataColumn { Name = "OrderDate", DataType = DataType.DateTime };
        var salesProductKey = new DataColumn { Name = "ProductKey", DataType = DataType.Int64 };
        // Product gets its own ProductKey with the same name as the one in Sales; the two are
        // offered as Product[ProductKey] and Sales[ProductKey].
        var productKey = new DataColumn { Name = "ProductKey", DataType = DataType.Int64 };
        // The key column of Date is itself named Date, which is why "Date[Date]" appears among the
        // offered columns.
        var dateKey = new DataColumn { Name = "Date", DataType = DataType.DateTime };

        sales.Columns.Add( new DataColumn { Name = "Amount", DataType = DataType.Decimal } );
        sales.Columns.Add( new DataColumn { Name = "Quantity", DataType = DataType.Int64 } );
        sales.Columns.Add( orderDate );
        sales.Columns.Add( salesProductKey );
        product.Columns.Add( productKey );
        product.Columns.Add( new DataColumn { Name = "Color", DataType = DataType.String } );
        // Price is a calculated column, yet it is still offered with the data columns, as
        // AColumnArgumentOffersEveryColumn expects Product[Price].
        product.Columns.Add( new CalculatedColumn { Name = "Price", DataType = DataType.Double, Expression = "1" } );
        date.Columns.Add( dateKey );
        date.Columns.Add( new DataColumn { Name = "Year", DataType = DataType.Int64 } );
        // This KPI sets status and target but no trend, so the AllDefinedExpressions mode offers
        // only "[_Total Sales Goal]" and "[_Total Sales Status]".
        sales.Measures.Add( new Measure { Name = "Total Sales", Expression = "SUM(Sales[Amount])", KPI = new KPI { StatusExpression = "1", TargetExpression = "2" } } );
        // Order Count has no KPI; only the AllMeasures mode offers KPI items such as "[_Order
        // Count Goal]" for it.
        sales.Measures.Add( new Measure { Name = "Order Count", Expression = "COUNTROWS(Sales)" } );

        var model = new Model();
        model.Tables.Add( sales );
        model.Tables.Add( product );
        model.Tables.Add( date );
        model.Relationships.Add( new SingleColumnRelationship { FromColumn = salesProductKey, ToColumn = productKey } );
        // Inactive, so Date is not counted as related to Sales: the SUMMARIZE test expects no Date
        // columns.
        var byOrderDate = new SingleColumnRelationship { FromColumn = orderDate, ToColumn = dateKey, IsActive = false };
        model.Relationships.Add( byOrderDate );
        // The variation reaches the Date table, whose columns appear after a dot as ".[Date]" and
        // ".[Year]".
        orderDate.Variations.Add( new Variation { Name = "Order Date", Relationship = byOrderDate } );
        return model;
    }

    private static TypingDaxscilla Editor( DaxEditMode mode, string text = "" )
    {
        var editor = new TypingDaxscilla( Model(), text ) { Mode = mode };
        // Tests read PopupItems right after Type or Press, so the list is built with async parsing
        // switched off rather than racing a background parse.
        editor.Settings.AsyncAutoCompleteParsing = false;
        return editor;
    }

    private static string[] Items( TypingDaxscilla editor, AutoCompleteItemType? type = null )
    {
        // With no type given, every item is kept; the result keeps the popup's order, which the
        // Assert.Equal checks below depend on.
        return editor.PopupItems.Where( i => type == null || i.ItemType == type ).Select( i => i.DisplayText ).ToArray();
    }

    [Theory]
    [InlineData( KpiAutoCompleteMode.AllDefinedExpressions, "[_Total Sales Goal]", "[_Total Sales Status]" )]
    [InlineData( KpiAutoCompleteMode.AllKpis, "[_Total Sales Goal]", "[_Total Sales Status]", "[_Total Sales Trend]" )]
    [InlineData( KpiAutoCompleteMode.AllMeasures, "[_Order Count Goal]", "[_Order Count Status]", "[_Order Count Trend]", "[_Total Sales Goal]", "[_Total Sales Status]", "[_Total Sales Trend]" )]
    public void ObjectModeStartsWithMeasuresKpisScalarFunctionsAndVar( KpiAutoCompleteMode kpiMode, params string[] kpis )
    {
        var editor = Editor( DaxEditMode.Object );
        editor.Settings.KpiAutoCompleteMode = kpiMode;
        editor.Press( CtrlSpace );

        Assert.Equal( new[] { "[Order Count]", "[Total Sales]" }, Items( editor, AutoCompleteItemType.Measure ) );
        Assert.Equal( kpis, Items( editor, AutoCompleteItemType.KPI ) );
        Assert.Contains( "SUMX", Items( editor ) );
        Assert.Contains( "VAR", Items( editor ) );
        // FILTER returns a table, and it is missing here while the scalar SUMX is offered.
        Assert.DoesNotContain( "FILTER", Items( editor ) );
    }

    [Fact]
    public void AColumnArgumentOffersEveryColumn()
    {
        var editor = Editor( DaxEditMode.Object ).Type( "SUM(" );

        // A column argument gets every column of every table and nothing else, sorted by table and
        // then by column: Date, Product, then Sales.
        Assert.Equal( new[] { "Date[Date]", "Date[Year]", "Product[Color]", "Product[Price]", "Product[ProductKey]" }.Concat( SalesColumns ), Items( editor ) );
    }

    [Fact]
    public void AFilterArgumentOffersColumnsFilterFunctionsAndTables()
    {
        // After the first CALCULATE argument the list mixes columns, filter modifiers such as
        // KEEPFILTERS, table functions such as FILTER and tables, but measures are left out.
        var items = Items( Editor( DaxEditMode.Object ).Type( "CALCULATE([Total Sales]," ) );

        Assert.Contains( "Product[Color]", items );
        Assert.Contains( "KEEPFILTERS", items );
        Assert.Contains( "FILTER", items );
        Assert.Contains( "Sales", items );
        Assert.DoesNotContain( "[Total Sales]", items );
    }

    [Theory]
    [InlineData( "'prod", "Product Info", "Product Info[Size]" )]
    [InlineData( "'Product Info'[", "Product Info[Size]" )]
    [InlineData( "'Sales'[", "Sales[Amount]", "Sales[Quantity]" )]
    public void AQuotedNameInAFilterOffersWhatItNames( string typed, params string[] offered )
    {
        var editor = Editor( DaxEditMode.Object );
        var productInfo = new Table { Name = "Product Info" };
        productInfo.Columns.Add( new DataColumn { Name = "Size", DataType = DataType.String } );
        // The table is added to the editor's model after the editor is built, and it must still be
        // offered.
        editor.Model.Tables.Add( productInfo );

        // In the first row the quoted prefix 'prod matches Product Info regardless of case and
        // brings its column along; in the others a quoted table followed by "[" offers that
        // table's columns, shown without quotes.
        var items = Items( editor.Type( "CALCULATE([Total Sales], " + typed ) );
        Assert.All( offered, o => Assert.Contains( o, items ) );
    }

    [Theory]
    [InlineData( "'Product'[Color] =", "Product[Color]", "UPPER", "ABS" )]
    [InlineData( "Sales[Quantity] >", "Sales[Quantity]", "ABS", "UPPER" )]
    public void AComparisonInAFilterOffersItsColumnAndFunctionsOfItsType( string predicate, string column, string offered, string notOffered )
    {
        var editor = Editor( DaxEditMode.Object ).Type( "CALCULATE([Total Sales], " + predicate );

        // Only the column on the left of the comparison is offered as a column; for the text
        // column Product[Color] UPPER is offered and ABS is not, and for the whole-number
        // Sales[Quantity] it is the other way round.
        Assert.Equal( new[] { column }, Items( editor, AutoCompleteItemType.Column ) );
        Assert.Contains( offered, Items( editor ) );
        Assert.DoesNotContain( notOffered, Items( editor ) );
    }

    [Fact]
    public void AnIteratorsExpressionOffersTheColumnsOfItsRowContext()
    {
        var editor = Editor( DaxEditMode.Object ).Type( "SUMX(Sales," );

        // In SUMX's second argument the row context is Sales, so only its four columns are offered
        // as columns, while measures stay available.
        Assert.Equal( SalesColumns, Items( editor, AutoCompleteItemType.Column ) );
        Assert.Contains( "[Total Sales]", Items( editor ) );
    }

    [Theory]
    [InlineData( "VAR x = 1 RETURN x", "x" )]
    [InlineData( "VAR x = 1\nVAR y = x", "x" )]
    [InlineData( "VAR x = 1\nVAR t = FILTER(Sales, TRUE())\nRETURN COUNTROWS(", "t" )]
    public void VariablesDeclaredBeforeAreOffered( string typed, string variable )
    {
        var editor = Editor( DaxEditMode.Object ).Type( typed );

        // In the third row COUNTROWS( takes a table, so only the table variable t is offered and
        // the scalar x is not.
        Assert.Equal( new[] { variable }, Items( editor, AutoCompleteItemType.Variable ) );
    }

    [Fact]
    public void AQueryStartsWithDefineOrEvaluate()
    {
        Assert.Equal( new[] { "DEFINE", "EVALUATE" }, Items( Editor( DaxEditMode.Query ).Press( CtrlSpace ) ) );
    }

    [Theory]
    [InlineData( 2019, "VAR", "EVALUATE", "MEASURE" )]
    [InlineData( 2021, "VAR", "COLUMN", "EVALUATE", "MEASURE", "TABLE" )]
    public void DefineOffersTheDeclarationsTheEngineKnows( int asVersion, params string[] keywords )
    {
        var editor = Editor( DaxEditMode.Query );
        // With the lower engine version, DEFINE offers VAR, EVALUATE and MEASURE; with the higher
        // one, COLUMN and TABLE are added, all in name order.
        editor.SemanticEngineFeatures.AsVersion = asVersion;

        Assert.Equal( keywords, Items( editor.Type( "DEFINE " ).Press( CtrlSpace ) ) );
    }

    [Fact]
    public void EvaluateOffersTablesAndTableFunctions()
    {
        var items = Items( Editor( DaxEditMode.Query ).Type( "EVALUATE " ).Press( CtrlSpace ) );

        // The model's tables come first in name order, followed by table functions; the scalar SUM
        // and the measures are not offered.
        Assert.Equal( new[] { "Date", "Product", "Sales" }, items.Take( 3 ) );
        Assert.Contains( "SUMMARIZECOLUMNS", items );
        Assert.DoesNotContain( "SUM", items );
        Assert.DoesNotContain( "[Total Sales]", items );
    }

    [Fact]
    public void ADdlMeasureOffersTablesForANewOneAndTheMeasuresWithTheirExpressions()
    {
        var editor = Editor( DaxEditMode.DDL ).Type( "MEASURE " ).Press( CtrlSpace );

        // A new measure is placed on a table; the existing measures are offered by their qualified
        // names after the tables.
        Assert.Equal( new[] { "Date", "Product", "Sales", "Sales[Order Count]", "Sales[Total Sales]" }, Items( editor ) );
        // From the first item, Date, two Downs reach Sales, so Enter writes a new measure on Sales
        // with its placeholder name selected for overtyping.
        editor.Press( Keys.Down ).Press( Keys.Down ).Press( Keys.Enter );
        Assert.Equal( "MEASURE Sales[New Measure] = ", editor.Text );
        Assert.Equal( "New Measure", editor.SelectedText );

        // Page Down (Keys.Next) lands on the last item, Sales[Total Sales], and choosing an
        // existing measure copies its expression after the equals sign.
        editor = Editor( DaxEditMode.DDL ).Type( "MEASURE " ).Press( CtrlSpace ).Press( Keys.Next ).Press( Keys.Enter );
        Assert.Equal( "MEASURE Sales[Total Sales] = SUM(Sales[Amount])", editor.Text );
    }

    [Theory]
    [InlineData( "MEASURE Sales[X] = SUM(Sales[Amount]) ", "COLUMN|MEASURE|TABLE|, Description = |, DetailRows = |, DisplayFolder = |, FormatString = |, Visible = " )]
    [InlineData( "MEASURE Sales[X] = 1,", "Description = |DetailRows = |DisplayFolder = |FormatString = |Visible = " )]
    public void AfterAMeasuresExpressionItsPropertiesAreOffered( string typed, string insertions )
    {
        var editor = Editor( DaxEditMode.DDL ).Type( typed ).Press( CtrlSpace );

        // ReplaceText is the text an item inserts, which differs from its display text, and "|"
        // only separates the expected items.
        Assert.Equal( insertions.Split( '|' ), editor.PopupItems.Select( i => i.ReplaceText ) );
    }

    [Fact]
    public void TypingFiltersTheListAndClosesItWhenNothingMatches()
    {
        var editor = Editor( DaxEditMode.Object ).Type( "SUMX(Sales, Sales[q" );

        // The typed "q" matches Quantity regardless of case; adding "x" makes "qx", which matches
        // nothing, so the list empties.
        Assert.Equal( new[] { "Sales[Quantity]" }, Items( editor ) );
        Assert.Empty( Items( editor.Type( "x" ) ) );
    }

    [Theory]
    [InlineData( "zz" )]
    [InlineData( "zzzz" )]
    [InlineData( "IF(1 = 1, \"" )]
    [InlineData( "IF(1 = 1, \"yes\", \"no\")" )]
    public void AfterAWordThatMatchesNothingOrInAStringNoListIsShownAndEnterMakesANewLine( string typed )
    {
        var editor = Editor( DaxEditMode.Object ).Type( typed );

        Assert.False( editor.PopupShown );
        // StartsWith rather than Equals, so whatever the editor adds after the new line does not
        // matter here.
        Assert.StartsWith( typed + "\n", editor.Press( Keys.Enter ).Text );
    }

    [Theory]
    [InlineData( "sumx", "SUMX(|)" )]
    [InlineData( "SUMX(Sales, Sales[am", "SUMX(Sales, Sales[Amount]|" )]
    public void EnterInsertsTheSelectedItem( string typed, string expected )
    {
        // In TextWithCaret, "|" marks the caret: a function name is written in capitals with its
        // parentheses and the caret between them, and a partial column name is replaced by the
        // whole reference.
        Assert.Equal( expected, Editor( DaxEditMode.Object ).Type( typed ).Press( Keys.Enter ).TextWithCaret );
    }

    [Fact]
    public void WhitespaceAfterAnOpenerClosesTheListSoEnterBreaksTheLine()
    {
        var editor = Editor( DaxEditMode.Object ).Type( "SUMX(Sales, " );

        Assert.Empty( editor.PopupItems );
        // Enter after an opening parenthesis breaks the line and indents the next one by four
        // spaces.
        Assert.Equal( "SUMX(Sales, \n    |", editor.Press( Keys.Enter ).TextWithCaret );
    }

    [Fact]
    public void TheSelectedItemsDetailsFollowTheSelectionAndCloseWithTheList()
    {
        var editor = Editor( DaxEditMode.Object ).Type( "SUMX(Sales, Sales[" );

        // The details show the kind and data type of the selected item: first Sales[Amount], a
        // Decimal, then after Down, Sales[OrderDate], a DateTime.
        Assert.Equal( "Column\nDecimal", editor.PopupDetails );
        Assert.Equal( "Column\nDateTime", editor.Press( Keys.Down ).PopupDetails );
        Assert.Null( editor.Press( Keys.Escape ).PopupDetails );
    }

    [Fact]
    public void EscapeCloses()
    {
        var editor = Editor( DaxEditMode.Object ).Type( "SUM(" ).Press( Keys.Escape );

        Assert.Empty( editor.PopupItems );
        Assert.Equal( "SUM(|", editor.TextWithCaret );
    }

    [Fact]
    public void TheItemChosenBeforeForAFilterIsPreselected()
    {
        var editor = Editor( DaxEditMode.Object ).Type( "sum" );
        // The preselected item is read first, so the test can check that Down really chose a
        // different one.
        var first = editor.PopupSelectedItem.DisplayText;
        var chosen = editor.Press( Keys.Down ).PopupSelectedItem.DisplayText;
        editor.Press( Keys.Enter );

        Assert.NotEqual( first, chosen );
        // The second editor shares the static session maps, which are cleared only when the test
        // class is constructed, so it remembers the choice made for "sum".
        Assert.Equal( chosen, Editor( DaxEditMode.Object ).Type( "sum" ).PopupSelectedItem.DisplayText );
    }

    [Theory]
    [InlineData( "Sales[OrderDate].", ".[Date]", ".[Year]" )]
    [InlineData( "Sales[Amount]." )]
    public void ADotAfterAColumnOffersItsVariations( string typed, params string[] variations )
    {
        Assert.Equal( variations, Items( Editor( DaxEditMode.Object ).Type( typed ) ) );
    }

    [Fact]
    public void SummarizeGroupsByColumnsOfItsTableAndTheTablesItRelatesTo()
    {
        var editor = Editor( DaxEditMode.Query ).Type( "EVALUATE SUMMARIZE(Sales, 'Product'[Color]," );

        // Sales is related to Product through ProductKey and to Date only inactively, so Sales's
        // and Product's columns are offered, apart from Product[Color], which is already grouped
        // by.
        Assert.Equal( new[] { "Product[Price]", "Product[ProductKey]" }.Concat( SalesColumns ), Items( editor, AutoCompleteItemType.Column ) );
    }
}
