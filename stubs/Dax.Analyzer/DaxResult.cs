// Part of the stand-in for the DAX analyzer library (Dax.Analyzer): what the semantic analysis
// finds out about an expression and the columns, variables and contexts it names.
using System.Collections.Generic;
using System.Linq;
using Dax.Analyzer.Ast;
using Dax.Analyzer.Util;
using Microsoft.AnalysisServices.Tabular;

namespace Dax.Analyzer
{
    public class DaxColumn
    {
        public DaxColumn( Column column )
        {
            TomColumn = column;
            TableName = column.Table?.Name;
            Name = column.Name;
            DataType = column.DataType;
        }

        /// <summary>
        /// A column declared in the query (DEFINE COLUMN), or an extension column when it has no
        /// table of its own.
        /// </summary>
        public DaxColumn( ColumnDeclarationNode column, bool isExtensionColumn )
        {
            TableName = column.Table?.Name;
            Name = column.ColumnName;
            DataType = column.Result.DataType;
            IsQueryScopedColumn = true;
            IsExtensionColumn = isExtensionColumn;
        }

        public DaxColumn( string tableName, string name, DataType dataType, bool isExtensionColumn )
        {
            TableName = tableName;
            Name = name;
            DataType = dataType;
            IsExtensionColumn = isExtensionColumn;
        }

        public string TableName { get; }
        public string Name { get; }
        public DataType DataType { get; }
        public Column TomColumn { get; }
        public bool IsExtensionColumn { get; }
        public bool IsQueryScopedColumn { get; }

        public string DaxReference => IsExtensionColumn ? "[" + Name.Replace( "]", "]]" ) + "]" : "'" + TableName?.Replace( "'", "''" ) + "'[" + Name.Replace( "]", "]]" ) + "]";

        /// <summary>
        /// Two columns are the same when they wrap the same model column, or else when table and
        /// name match without regard to case.
        /// </summary>
        public override bool Equals( object obj )
        {
            if (!(obj is DaxColumn other))
            {
                return false;
            }

            if (TomColumn != null && other.TomColumn != null)
            {
                return TomColumn == other.TomColumn;
            }

            return TableName.EqualsI( other.TableName ) && Name.EqualsI( other.Name );
        }

        public override int GetHashCode()
        {
            return (Name ?? "").ToUpperInvariant().GetHashCode();
        }
    }

    public class DaxColumnCollection : List<DaxColumn>
    {
        public DaxColumnCollection()
        {
        }

        public DaxColumnCollection( IEnumerable<DaxColumn> columns ) : base( columns )
        {
        }

        public DaxColumn FindFirst( string name )
        {
            return this.FirstOrDefault( c => c.Name.EqualsI( name ) );
        }
    }

    public class DaxResult
    {
        public DataType DataType { get; set; } = DataType.Variant;
        public bool IsScalar { get; set; }
        public bool IsTable { get; set; }
        public bool IsFilterArgument { get; set; }
        public IReadOnlyList<Table> LineageTables { get; set; } = new Table[0];
        public IEnumerable<DaxColumn> Columns { get; set; } = Enumerable.Empty<DaxColumn>();
    }

    public class DaxVariable
    {
        public DaxVariable( string name, DaxResult result )
        {
            Name = name;
            Result = result;
        }

        public string Name { get; }
        public DaxResult Result { get; set; }
    }

    public enum EvaluationRuleType
    {
        None,
        ScalarPredicate
    }

    public class EvaluationRule
    {
        public EvaluationRuleType Type { get; set; }
        public IReadOnlyList<Column> ScalarPredicateColumns { get; set; } = new Column[0];
        public bool AllowMultipleColumnPredicates { get; set; }
    }

    public class RowContext
    {
        public RowContext( DaxResult iterator )
        {
            Iterator = iterator;
        }

        public DaxResult Iterator { get; }
    }

    public class EvaluationContext
    {
        public IEnumerable<RowContext> ActiveRowContexts { get; set; } = Enumerable.Empty<RowContext>();
        public bool HasActiveRowContext => ActiveRowContexts.Any();
    }
}
