// Part of the stand-in for the DAX analyzer library (Dax.Analyzer): the nodes of the semantic tree
// that DaxTreeParser builds. Every node knows its parent, its character range (FromChar and ToChar,
// both inclusive), what it evaluates to (Result), the rule it is evaluated under and its context.
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;
using Dax.Analyzer.Ast.Visitor;
using Microsoft.AnalysisServices.Tabular;

namespace Dax.Analyzer.Ast
{
    public class DaxBaseNode
    {
        private readonly List<DaxBaseNode> children = new List<DaxBaseNode>();

        public DaxBaseNode Parent { get; private set; }
        public IReadOnlyList<DaxBaseNode> Children => children;
        public EvaluationRule EvaluationRule { get; internal set; } = new EvaluationRule();
        public EvaluationContext EvaluationContext { get; internal set; } = new EvaluationContext();
        public DaxResult Result { get; internal set; } = new DaxResult();
        public bool HasError { get; internal set; }
        public int FromChar { get; internal set; }
        public int ToChar { get; internal set; }

        internal T Add<T>( T child ) where T : DaxBaseNode
        {
            child.Parent = this;
            children.Add( child );
            return child;
        }

        public bool HasAncestor<T>()
        {
            return this.Ancestors().Any( n => n is T );
        }

        public bool HasAncestor( Func<DaxBaseNode, bool> predicate )
        {
            return this.Ancestors().Any( predicate );
        }

        public T GetFirstAncestor<T>() where T : DaxBaseNode
        {
            return this.Ancestors().OfType<T>().FirstOrDefault();
        }

        public FunctionNode GetFirstAncestorFunction( Func<FunctionNode, bool> predicate )
        {
            return this.Ancestors().OfType<FunctionNode>().FirstOrDefault( predicate );
        }

        /// <summary>
        /// The variables declared before this node in the VAR blocks around it and in the query's
        /// DEFINE section, outermost first.
        /// </summary>
        public IEnumerable<DaxVariable> GetVariables()
        {
            var levels = new List<IEnumerable<VariableDeclarationNode>>();
            foreach (var ancestor in this.Ancestors())
            {
                var declarations = (ancestor as VariableDeclarationBlockNode)?.Variables ?? (ancestor as QueryNode)?.VariableDeclarations;
                if (declarations != null)
                {
                    levels.Insert( 0, declarations.Where( d => d.ToChar < FromChar && d.Variable.Name.Length > 0 ) );
                }
            }

            return levels.SelectMany( l => l ).Select( d => d.Variable ).ToList();
        }

        /// <summary>
        /// The deepest node at the position: one whose range holds it, else one that ends right
        /// before it (a caret just after a word being typed is at that word); this node when no
        /// child is at it.
        /// </summary>
        public DaxBaseNode GetNodeAtPos( int position )
        {
            var child = children.FirstOrDefault( c => c.FromChar <= position && position <= c.ToChar ) ??
                children.LastOrDefault( c => c.FromChar <= position && position == c.ToChar + 1 );
            return child == null ? this : child.GetNodeAtPos( position );
        }
    }

    /// <summary>A DAX query: DEFINE declarations and EVALUATE statements.</summary>
    public class QueryNode : DaxBaseNode
    {
        public List<MeasureDeclarationNode> MeasureDeclarations { get; } = new List<MeasureDeclarationNode>();
        public TableDeclarationCollection TableDeclarations { get; } = new TableDeclarationCollection();
        public ColumnDeclarationCollection ColumnDeclarations { get; } = new ColumnDeclarationCollection();
        public List<VariableDeclarationNode> VariableDeclarations { get; } = new List<VariableDeclarationNode>();
    }

    public class MeasureDeclarationNode : DaxBaseNode
    {
        public Table Table { get; internal set; }
        public string MeasureName { get; internal set; }
    }

    public class ColumnDeclarationNode : DaxBaseNode
    {
        public Table Table { get; internal set; }
        public string ColumnName { get; internal set; }
    }

    public class TableDeclarationNode : DaxBaseNode
    {
        public string TableName { get; internal set; }
        public DaxColumnCollection Columns { get; internal set; } = new DaxColumnCollection();
    }

    public class ColumnDeclarationCollection : List<ColumnDeclarationNode>
    {
        public bool Get( Table table, string columnName, out ColumnDeclarationNode column )
        {
            column = this.FirstOrDefault( c => c.Table == table && string.Equals( c.ColumnName, columnName, StringComparison.OrdinalIgnoreCase ) );
            return column != null;
        }
    }

    public class TableDeclarationCollection : List<TableDeclarationNode>
    {
        public bool Get( string tableName, out TableDeclarationNode tableDeclaration )
        {
            tableDeclaration = this.FirstOrDefault( t => string.Equals( t.TableName, tableName, StringComparison.OrdinalIgnoreCase ) );
            return tableDeclaration != null;
        }
    }

    public class EvaluateNode : DaxBaseNode
    {
    }

    /// <summary>A DDL script: MEASURE, COLUMN and TABLE definitions with their properties.</summary>
    public class DdlScriptNode : DaxBaseNode
    {
    }

    public class DdlObjectNode : DaxBaseNode
    {
        public ObjectType ObjectType { get; internal set; }

        // Object property -> the name a DDL script gives it (the names DaxScripter writes).
        public static IReadOnlyDictionary<string, string> MeasureProperties { get; } = new Dictionary<string, string>
        {
            ["Description"] = "Description",
            ["DisplayFolder"] = "DisplayFolder",
            ["FormatString"] = "FormatString",
            ["DetailRowsDefinition"] = "DetailRows",
            ["IsHidden"] = "Visible"
        };

        public static IReadOnlyDictionary<string, string> ColumnProperties { get; } = new Dictionary<string, string>
        {
            ["Description"] = "Description",
            ["DisplayFolder"] = "DisplayFolder",
            ["FormatString"] = "FormatString",
            ["IsHidden"] = "Visible"
        };

        public static IReadOnlyDictionary<string, string> TableProperties { get; } = new Dictionary<string, string>
        {
            ["Description"] = "Description",
            ["IsHidden"] = "Visible"
        };
    }

    /// <summary>`Name = value` after a DDL object's expression; a name alone is one being typed.</summary>
    public class DdlObjectPropertyNode : DaxBaseNode
    {
    }

    public class VariableDeclarationBlockNode : DaxBaseNode
    {
        public IEnumerable<VariableDeclarationNode> Variables { get; internal set; }
        public DaxBaseNode ReturnExpression { get; internal set; }
    }

    public class VariableDeclarationNode : DaxBaseNode
    {
        public DaxVariable Variable { get; internal set; }
    }

    /// <summary>A name that is a variable in scope; Variable is null for a name nothing declares.</summary>
    public class VariableRefNode : DaxBaseNode
    {
        public DaxVariable Variable { get; internal set; }
    }

    public class FunctionNode : DaxBaseNode
    {
        public int FunctionToken { get; internal set; }
        public DaxBaseNode[] Args { get; internal set; } = new DaxBaseNode[0];
    }

    public class BinaryNode : DaxBaseNode
    {
        public IToken Operator { get; internal set; }
        public DaxBaseNode Left { get; internal set; }
        public DaxBaseNode Right { get; internal set; }
    }

    /// <summary>A prefix operator: minus, plus or NOT.</summary>
    public class UnaryNode : DaxBaseNode
    {
        public IToken Operator { get; internal set; }
        public DaxBaseNode Operand { get; internal set; }
    }

    public class LiteralNode : DaxBaseNode
    {
        /// <summary>The token's text (a string without its quotes).</summary>
        public string Value { get; internal set; }
    }

    /// <summary>A column; one followed by `.` and a variation name is one node that takes them in.</summary>
    public class ColumnRefNode : DaxBaseNode
    {
        public DaxColumn Column { get; internal set; }
    }

    public class MeasureRefNode : DaxBaseNode
    {
    }

    public class TableRefNode : DaxBaseNode
    {
    }

    /// <summary>`{ ... }`</summary>
    public class TableConstructorNode : DaxBaseNode
    {
    }

    /// <summary>`( ... )`: one expression, or a row of several in a table constructor or before IN.</summary>
    public class ParenthesesNode : DaxBaseNode
    {
    }

    /// <summary>Text that no rule fits: stray tokens, or an empty range where something is missing.</summary>
    public class UnknownNode : DaxBaseNode
    {
        public UnknownNode()
        {
            HasError = true;
        }
    }
}

namespace Dax.Analyzer.Ast.Visitor
{
    /// <summary>Walks the semantic tree.</summary>
    public static class TreeWalker
    {
        public static IEnumerable<DaxBaseNode> Ancestors( this DaxBaseNode node )
        {
            for (var ancestor = node.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                yield return ancestor;
            }
        }

        public static IEnumerable<DaxBaseNode> SelfAndDescendants( this DaxBaseNode node )
        {
            return new[] { node }.Concat( node.Children.SelectMany( SelfAndDescendants ) );
        }
    }
}
