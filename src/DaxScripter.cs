/*
 * Turns tabular model objects into DAX definition text. Only measures are handled, as MEASURE
 * statements separated by a blank line. Each statement is a header with the escaped table and
 * measure names and the expression, followed by an indented line for each property that is set.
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
using System.ComponentModel;
using System.Drawing.Text;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace DaxscillaEditor
{
    using DaxscillaEditor.Configuration;
    using DaxscillaEditor.Contracts;
    using Utilities;

    public static class DaxScripter
    {

        public static string Script( IEnumerable<MetadataObject> objects )
        {
            var sb = new StringBuilder();
            foreach (var obj in objects)
            {
                // The separator goes only between entries, so the output has no leading blank
                // lines and an empty sequence gives "".
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine();
                }

                if (obj is Measure measure)
                {
                    sb.Append( Script( measure ) );
                }
                else
                {
                    // The first object that is not a measure aborts the call, and any text built
                    // so far is discarded.
                    throw new NotSupportedException();
                }
            }

            return sb.ToString();
        }

        public static string Script( Measure measure )
        {
            // Single quotes in the table name and closing brackets in the measure name are
            // doubled, so table Q'1 becomes 'Q''1'. A null name leaves the quotes or brackets
            // empty. The expression is appended unchanged.
            var dax = "MEASURE '" + measure.Table.Name?.Replace( "'", "''" ) + "'[" + measure.Name?.Replace( "]", "]]" ) + "] = " + measure.Expression;

            if (!string.IsNullOrEmpty( measure.Description ))
            {
                // The string properties are written as DAX string literals with doubled double
                // quotes, so a"b becomes "a""b".
                dax += Environment.NewLine + "    Description = \"" + measure.Description.Replace( "\"", "\"\"" ) + "\"";
            }

            if (!string.IsNullOrEmpty( measure.DisplayFolder ))
            {
                dax += Environment.NewLine + "    DisplayFolder = \"" + measure.DisplayFolder.Replace( "\"", "\"\"" ) + "\"";
            }

            if (!string.IsNullOrEmpty( measure.FormatString ))
            {
                dax += Environment.NewLine + "    FormatString = \"" + measure.FormatString.Replace( "\"", "\"\"" ) + "\"";
            }

            if (!string.IsNullOrEmpty(measure.DetailRowsDefinition?.Expression))
            {
                // The detail rows expression is code, not a string, so it is written without
                // quotes.
                dax += Environment.NewLine + "    DetailRows = " + measure.DetailRowsDefinition.Expression;
            }

            if (measure.IsHidden)
            {
                // Only hidden measures get a Visible line; a visible measure emits nothing for it.
                dax += Environment.NewLine + "    Visible = FALSE";
            }

            return dax;
        }
    }
}
