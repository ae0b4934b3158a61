// Part of the stand-in for the DAX analyzer library (Dax.Analyzer): the syntax tree's nodes.
using System;
using System.Collections.Generic;
using Antlr4.Runtime;
using Microsoft.AnalysisServices.Tabular;

namespace Dax.Analyzer.Ast
{
    public class DaxBaseNode
    {
        public DaxBaseNode Parent { get; set; }
        public EvaluationRule EvaluationRule { get; set; } = new EvaluationRule();
        public EvaluationContext EvaluationContext { get; set; } = new EvaluationContext();
        public DaxResult Result { get; set; } = new DaxResult();
        public bool HasError { get; set; }
        public int FromChar { get; set; }
        public int ToChar { get; set; }

        public bool HasAncestor<T>() => throw new NotImplementedException();
        public bool HasAncestor( Func<DaxBaseNode, bool> predicate ) => throw new NotImplementedException();
        public T GetFirstAncestor<T>() where T : DaxBaseNode => throw new NotImplementedException();
        public FunctionNode GetFirstAncestorFunction( Func<FunctionNode, bool> predicate ) => throw new NotImplementedException();
        public IEnumerable<DaxVariable> GetVariables() => throw new NotImplementedException();
        public DaxBaseNode GetNodeAtPos( int position ) => throw new NotImplementedException();
    }

    public class BinaryNode : DaxBaseNode
    {
        public IToken Operator { get; set; }
        public DaxBaseNode Left { get; set; }
        public DaxBaseNode Right { get; set; }
    }

    public class ColumnRefNode : DaxBaseNode
    {
        public DaxColumn Column { get; set; }
    }

    public class DdlObjectNode : DaxBaseNode
    {
        public ObjectType ObjectType { get; set; }
        public static IReadOnlyDictionary<string, string> MeasureProperties { get; } = new Dictionary<string, string>();
        public static IReadOnlyDictionary<string, string> ColumnProperties { get; } = new Dictionary<string, string>();
        public static IReadOnlyDictionary<string, string> TableProperties { get; } = new Dictionary<string, string>();
    }

    public class DdlObjectPropertyNode : DaxBaseNode
    {
    }

    public class EvaluateNode : DaxBaseNode
    {
    }

    public class FunctionNode : DaxBaseNode
    {
        public DaxBaseNode[] Args { get; set; }
        public int FunctionToken { get; set; }
    }

    public class LiteralNode : DaxBaseNode
    {
        public string Value { get; set; }
    }

    public class MeasureDeclarationNode : DaxBaseNode
    {
        public string MeasureName { get; set; }
        public Table Table { get; set; }
    }

    public class ColumnDeclarationNode : DaxBaseNode
    {
        public Table Table { get; set; }
        public string ColumnName { get; set; }
    }

    public class TableDeclarationNode : DaxBaseNode
    {
        public string TableName { get; set; }
        public DaxColumnCollection Columns { get; set; } = new DaxColumnCollection();
    }

    public class ColumnDeclarationCollection : List<ColumnDeclarationNode>
    {
        public bool Get( Table table, string columnName, out ColumnDeclarationNode column ) => throw new NotImplementedException();
    }

    public class TableDeclarationCollection : List<TableDeclarationNode>
    {
        public bool Get( string tableName, out TableDeclarationNode tableDeclaration ) => throw new NotImplementedException();
    }

    public class QueryNode : DaxBaseNode
    {
        public List<MeasureDeclarationNode> MeasureDeclarations { get; } = new List<MeasureDeclarationNode>();
        public TableDeclarationCollection TableDeclarations { get; } = new TableDeclarationCollection();
        public ColumnDeclarationCollection ColumnDeclarations { get; } = new ColumnDeclarationCollection();
    }

    public class TableConstructorNode : DaxBaseNode
    {
    }

    public class UnknownNode : DaxBaseNode
    {
    }

    public class VariableDeclarationBlockNode : DaxBaseNode
    {
        public IEnumerable<VariableDeclarationNode> Variables { get; set; }
        public DaxBaseNode ReturnExpression { get; set; }
    }

    public class VariableDeclarationNode : DaxBaseNode
    {
        public DaxVariable Variable { get; set; }
    }

    public class VariableRefNode : DaxBaseNode
    {
        public DaxVariable Variable { get; set; }
    }
}

namespace Dax.Analyzer.Ast.Visitor
{
    // Placeholder until the Auto-complete issue brings the tree walker that lives here.
    internal static class TreeWalker
    {
    }
}
