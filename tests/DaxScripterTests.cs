/*
 * Checks that DaxScripter.Script turns measures into MEASURE definitions with escaped names and
 * properties, and that it throws NotSupportedException for any other metadata object.
 */
using System;
using Microsoft.AnalysisServices.Tabular;
using Xunit;
using DaxscillaEditor;

public class DaxScripterTests
{
    [Fact]
    public void ScriptsMeasuresWithTheirPropertiesEscaped()
    {
        // The table is added to a model before scripting. The apostrophe in its name is doubled
        // inside the single-quoted table reference.
        var table = new Table { Name = "Bob's Sales" };
        new Model().Tables.Add( table );
        var plain = new Measure { Name = "Total", Expression = "SUM('Bob''s Sales'[Amount])" };
        var hidden = new Measure
        {
            Name = "Margin [%]",
            Expression = "DIVIDE([Total], 2)",
            Description = "Say \"hi\"",
            DisplayFolder = "KPIs",
            FormatString = "0.0%",
            DetailRowsDefinition = new DetailRowsDefinition { Expression = "'Bob''s Sales'" },
            IsHidden = true
        };
        table.Measures.Add( plain );
        table.Measures.Add( hidden );

        var nl = Environment.NewLine;
        // Measures are separated by a blank line, and the ']' in a measure name is doubled. Each
        // set property follows on its own indented line, with text values in double quotes and
        // inner quotes doubled. IsHidden comes out as Visible = FALSE, and the plain measure gets
        // no property lines at all.
        Assert.Equal(
            "MEASURE 'Bob''s Sales'[Total] = SUM('Bob''s Sales'[Amount])" + nl + nl +
            "MEASURE 'Bob''s Sales'[Margin [%]]] = DIVIDE([Total], 2)" + nl +
            "    Description = \"Say \"\"hi\"\"\"" + nl +
            "    DisplayFolder = \"KPIs\"" + nl +
            "    FormatString = \"0.0%\"" + nl +
            "    DetailRows = 'Bob''s Sales'" + nl +
            "    Visible = FALSE",
            DaxScripter.Script( new MetadataObject[] { plain, hidden } ) );
    }

    [Fact]
    public void RefusesObjectsThatAreNotMeasures()
    {
        Assert.Throws<NotSupportedException>( () => DaxScripter.Script( new MetadataObject[] { new Table { Name = "T" } } ) );
    }
}
