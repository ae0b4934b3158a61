/*
 * Builds a small in-memory tabular model with three tables, one relationship and three measures,
 * then hosts a Daxscilla editor on it in a window. The first command-line argument picks the edit
 * mode. The mode decides both the editor's starting text and whether the editor gets a DaxObject
 * to edit. Model and Mode are set in the editor's initializer, before Text and Object are
 * assigned.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DaxscillaEditor;
using DaxscillaEditor.Contracts;
using Microsoft.AnalysisServices.Tabular;

namespace DaxscillaExample
{
    /// <summary>
    /// Opens a Daxscilla on a small model: in DDL mode (the default) with the model's measures
    /// scripted; "object" edits one measure's expression, "query" a query.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main( string[] args )
        {
            var model = new Model();
            // AddTable returns the table so that its columns can be looked up below for the
            // relationship. The Date table's return value is not kept because nothing in this
            // method refers to it.
            var sales = AddTable( model, "Sales", ("Amount", DataType.Decimal), ("Quantity", DataType.Int64), ("Order Date", DataType.DateTime), ("ProductKey", DataType.Int64) );
            var product = AddTable( model, "Product", ("ProductKey", DataType.Int64), ("Name", DataType.String), ("Category", DataType.String), ("Discontinued", DataType.Boolean) );
            AddTable( model, "Date", ("Date", DataType.DateTime), ("Year", DataType.Int64), ("Month", DataType.String) );
            // The from side is Sales[ProductKey] and the to side is Product[ProductKey], which
            // links each sale to a product.
            model.Relationships.Add( new SingleColumnRelationship { FromColumn = sales.Columns["ProductKey"], ToColumn = product.Columns["ProductKey"] } );

            // Kept in a local because Object mode edits this measure and starts from its
            // expression.
            var totalSales = new Measure { Name = "Total Sales", Expression = "SUM(Sales[Amount])" };
            sales.Measures.Add( totalSales );
            // This measure carries a KPI, so the model holds target and status expressions besides
            // the main ones. The status expression refers back to this measure by name.
            sales.Measures.Add( new Measure
            {
                Name = "Total Quantity",
                Expression = "SUM(Sales[Quantity])",
                KPI = new KPI { TargetExpression = "1000", StatusExpression = "IF([Total Quantity] >= 1000, 1, -1)" }
            } );
            // A hidden measure built on the two above. It also sets a description, a display
            // folder and a format string.
            sales.Measures.Add( new Measure
            {
                Name = "Average Price",
                Expression = "DIVIDE([Total Sales], [Total Quantity])",
                Description = "Sales amount per unit sold",
                DisplayFolder = "Prices",
                FormatString = "#,0.00",
                IsHidden = true
            } );

            // Enum.TryParse ignores case here, so "query" and "OBJECT" both work. With no
            // argument, or one that does not parse, the mode stays DDL. TryParse also accepts a
            // numeric string: "1" gives Query, since Object, Query and DDL are 0, 1 and 2.
            var mode = args.Length > 0 && Enum.TryParse( args[0], true, out DaxEditMode m ) ? m : DaxEditMode.DDL;
            var editor = new Daxscilla { Dock = DockStyle.Fill, Font = new Font( FontFamily.GenericMonospace, 10 ), Model = model, Mode = mode };
            // DDL mode scripts every measure of every table through DaxScripter. Query mode starts
            // from a fixed EVALUATE query. Object mode shows only the Total Sales expression.
            editor.Text = mode == DaxEditMode.DDL ? DaxScripter.Script( model.Tables.SelectMany( t => t.Measures ) )
                        : mode == DaxEditMode.Query ? "EVALUATE\nSUMMARIZECOLUMNS('Product'[Category], \"Sales\", [Total Sales])"
                        : totalSales.Expression;
            // Only Object mode ties the editor to a measure; the other modes set Object to null.
            editor.Object = mode == DaxEditMode.Object ? new DaxObject( totalSales ) : null;

            var form = new Form { Text = "Daxscilla example (" + mode + ")", Size = new Size( 800, 500 ) };
            form.Controls.Add( editor );
            // Focus is given once the form is shown, so typing goes straight to the editor.
            form.Shown += ( s, e ) => editor.Focus();
            Application.Run( form );
        }

        /// <summary>
        /// Creates a table with one data column per (name, type) pair, in the order given, adds it
        /// to the model and returns it. With no pairs the table has no columns.
        /// </summary>
        private static Table AddTable( Model model, string name, params (string Name, DataType DataType)[] columns )
        {
            var table = new Table { Name = name };
            foreach (var column in columns)
            {
                table.Columns.Add( new DataColumn { Name = column.Name, DataType = column.DataType } );
            }

            model.Tables.Add( table );
            return table;
        }
    }
}
