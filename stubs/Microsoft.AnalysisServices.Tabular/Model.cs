// Stand-in for Microsoft's Tabular Object Model (Microsoft.AnalysisServices.Tabular), which the
// package registry does not serve: an in-memory model with only the members this project uses.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.AnalysisServices.Tabular
{
    public enum ObjectType { Model, Table, Column, Measure }

    /// <summary>
    /// Members here take consecutive values from 0, so default(DataType) is Automatic; in TOM the
    /// members carry fixed, non-consecutive numbers and 0 names none of them.
    /// </summary>
    public enum DataType { Automatic, String, Int64, Double, DateTime, Decimal, Boolean, Binary, Unknown, Variant }

    /// <summary>
    /// Data is 0 here, while TOM numbers ColumnType from 1 and also has CalculatedTableColumn.
    /// </summary>
    public enum ColumnType { Data, Calculated, RowNumber }

    public abstract class MetadataObject
    {
    }

    /// <summary>
    /// Named objects kept in insertion order; Add sets the parent, and names compare
    /// case-insensitively as DAX names do.
    /// </summary>
    public class NamedCollection<T> : IEnumerable<T> where T : MetadataObject
    {
        private readonly List<T> items = new List<T>();
        private readonly Func<T, string> getName;
        private readonly Action<T> setParent;

        internal NamedCollection( Func<T, string> getName, Action<T> setParent )
        {
            this.getName = getName;
            this.setParent = setParent;
        }

        public void Add( T item )
        {
            setParent( item );
            items.Add( item );
        }

        public T Find( string name )
        {
            return items.Find( i => string.Equals( getName( i ), name, StringComparison.OrdinalIgnoreCase ) );
        }

        public bool ContainsName( string name )
        {
            return Find( name ) != null;
        }

        public T this[string name]
        {
            get { return Find( name ) ?? throw new KeyNotFoundException( name ); }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class TableCollection : NamedCollection<Table>
    {
        internal TableCollection( Model model ) : base( t => t.Name, t => t.Model = model ) { }
    }

    public class ColumnCollection : NamedCollection<Column>
    {
        internal ColumnCollection( Table table ) : base( c => c.Name, c => c.Table = table ) { }
    }

    public class MeasureCollection : NamedCollection<Measure>
    {
        internal MeasureCollection( Table table ) : base( m => m.Name, m => m.Table = table ) { }
    }

    public class RelationshipCollection : List<Relationship>
    {
    }

    public class Model : MetadataObject
    {
        public Model()
        {
            Tables = new TableCollection( this );
            Relationships = new RelationshipCollection();
        }

        public TableCollection Tables { get; }
        public RelationshipCollection Relationships { get; }
    }

    public class Table : MetadataObject
    {
        public Table()
        {
            Columns = new ColumnCollection( this );
            Measures = new MeasureCollection( this );
        }

        public string Name { get; set; }
        public Model Model { get; internal set; }
        public ColumnCollection Columns { get; }
        public MeasureCollection Measures { get; }
    }

    public abstract class Column : MetadataObject
    {
        public string Name { get; set; }
        public Table Table { get; internal set; }
        public DataType DataType { get; set; }
        public abstract ColumnType Type { get; }
        /// <summary>
        /// A plain list here, so adding a variation sets nothing on it; TOM uses a
        /// VariationCollection that makes the column the variation's parent.
        /// </summary>
        public List<Variation> Variations { get; } = new List<Variation>();
    }

    public class DataColumn : Column
    {
        public override ColumnType Type => ColumnType.Data;
    }

    public class CalculatedColumn : Column
    {
        public override ColumnType Type => ColumnType.Calculated;
        public string Expression { get; set; }
    }

    public class Measure : MetadataObject
    {
        public string Name { get; set; }
        public Table Table { get; internal set; }
        public string Expression { get; set; }
        public string Description { get; set; }
        public string DisplayFolder { get; set; }
        public string FormatString { get; set; }
        public bool IsHidden { get; set; }
        public DetailRowsDefinition DetailRowsDefinition { get; set; }

        private KPI kpi;

        public KPI KPI
        {
            get { return kpi; }
            set
            {
                kpi = value;
                if (value != null)
                {
                    value.Measure = this;
                }
            }
        }
    }

    public class DetailRowsDefinition
    {
        public string Expression { get; set; }
    }

    public class KPI
    {
        public Measure Measure { get; internal set; }
        public string StatusExpression { get; set; }
        public string TrendExpression { get; set; }
        public string TargetExpression { get; set; }
    }

    public abstract class Relationship : MetadataObject
    {
        public bool IsActive { get; set; } = true;
    }

    public class SingleColumnRelationship : Relationship
    {
        public Column FromColumn { get; set; }
        public Column ToColumn { get; set; }
        public Table FromTable => FromColumn?.Table;
        public Table ToTable => ToColumn?.Table;
    }

    public class Variation
    {
        public string Name { get; set; }
        public Relationship Relationship { get; set; }
    }
}
