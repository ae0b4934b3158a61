/*
 * Extension helpers that flatten a tabular model's tables into sequences of all columns, numeric
 * columns or measures. A further helper gathers the columns reachable through a column's
 * variations.
 */
using System.Collections.Generic;
using System.Linq;
using Dax.Analyzer.Util;
using Microsoft.AnalysisServices.Tabular;

namespace DaxscillaEditor.Utilities
{
    public static class ModelExtensions
    {
        /// <summary>
        /// Lazy: each enumeration walks the model's tables again, so tables and columns added later
        /// are included.
        /// </summary>
        public static IEnumerable<Column> Columns( this Model model )
        {
            return model.Tables.SelectMany( t => t.Columns );
        }

        public static IEnumerable<Column> NumericColumns( this Model model )
        {
            // IsNumeric, from Dax.Analyzer.Util, decides which data types count as numeric.
            return model.Columns().Where( c => c.DataType.IsNumeric() );
        }

        public static IEnumerable<Measure> Measures( this Model model )
        {
            return model.Tables.SelectMany( t => t.Measures );
        }
    }

    public static class ColumnHelper
    {
        /// <summary>
        /// The columns of the tables that the column's variations relate to; empty when it has
        /// none.
        /// </summary>
        public static IReadOnlyList<Column> GetVariations( Column column )
        {
            // Variations whose relationship is not a SingleColumnRelationship are dropped. Every
            // column of each remaining target table is listed, and a table reached by two
            // variations has its columns listed twice.
            return column.Variations
                .Select( v => (v.Relationship as SingleColumnRelationship)?.ToTable )
                .Where( t => t != null )
                .SelectMany( t => t.Columns )
                .ToList();
        }
    }
}
