// Part of the stand-in for the DAX analyzer library (Dax.Analyzer): a small recursive-descent parser
// over the lexer's tokens. It builds the semantic tree of a query, a DDL script or an expression,
// working out results, filter arguments and row contexts as it goes. Text that fits no rule becomes
// an UnknownNode; it never throws for any input.
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;
using Dax.Analyzer.Ast.Visitor;
using Dax.Analyzer.Parser;
using Dax.Analyzer.Util;
using Microsoft.AnalysisServices.Tabular;

namespace Dax.Analyzer.Ast
{
    internal class DaxTreeParser
    {
        private const int MeasureKeyword = 351, ColumnKeyword = 352, TableKeyword = 353, Define = 354, Evaluate = 355;
        private const int Return = 360, Var = 361, Comma = 404, Assign = 413, NotLevel = 2;

        // Binary operators from the loosest to the tightest; null marks the prefix levels (NOT, sign).
        private static readonly int[][] levels =
        {
            new[] { 412 },
            new[] { 411 },
            null,
            new[] { 413, 414, 415, 416, 417, 418, 419, 362 },
            new[] { 410 },
            new[] { 405, 406 },
            new[] { 407, 408 },
            null,
            new[] { 409 }
        };

        private static readonly Dictionary<ReturnValue, DataType> returnTypes = new Dictionary<ReturnValue, DataType>
        {
            [ReturnValue.Numeric] = DataType.Double,
            [ReturnValue.Integer] = DataType.Int64,
            [ReturnValue.Currency] = DataType.Decimal,
            [ReturnValue.Boolean] = DataType.Boolean,
            [ReturnValue.Text] = DataType.String,
            [ReturnValue.DateTime] = DataType.DateTime
        };

        private readonly IToken[] tokens;
        private readonly int textLength;
        private readonly Model model;
        private readonly Dictionary<Measure, DataType> measureTypes;
        private readonly List<DaxVariable> scope = new List<DaxVariable>();
        private EvaluationContext context = new EvaluationContext();
        private QueryNode query;
        private int index;

        public DaxTreeParser( string dax, Model model ) : this( dax ?? "", model, new Dictionary<Measure, DataType>() )
        {
        }

        private DaxTreeParser( string dax, Model model, Dictionary<Measure, DataType> measureTypes )
        {
            tokens = DaxLexer.Tokenize( dax ).Where( t => !t.IsIgnored() ).ToArray();
            textLength = dax.Length;
            this.model = model;
            this.measureTypes = measureTypes;
        }

        private IToken Current => Peek( 0 );

        private bool AtEnd => index >= tokens.Length;

        private IToken Peek( int offset )
        {
            return index + offset < tokens.Length ? tokens[index + offset] : DaxParserHelper.NotFoundToken.Instance;
        }

        private bool Accept( int type )
        {
            if (Current.Type != type)
            {
                return false;
            }

            index++;
            return true;
        }

        private static bool IsStatementStart( IToken token )
        {
            return token.Type >= MeasureKeyword && token.Type <= Evaluate;
        }

        /// <summary>A token that may name a table or variable: not MEASURE ... IN, which shape the text.</summary>
        private static bool IsName( IToken token )
        {
            return token.IsMaybeTableRef() && (token.Type < MeasureKeyword || token.Type > 362);
        }

        /// <summary>
        /// A query when asked for or when the text starts with DEFINE or EVALUATE; a DDL script when
        /// it starts with MEASURE, COLUMN or TABLE; else one expression.
        /// </summary>
        public DaxBaseNode Parse( bool asQuery )
        {
            var first = Current.Type;
            var root = asQuery || first == Define || first == Evaluate ? ParseQuery()
                : first >= MeasureKeyword && first <= TableKeyword ? ParseScript()
                : ParseExpressionRoot();

            root.FromChar = 0;
            root.ToChar = textLength;
            return root;
        }

        private T Start<T>( T node ) where T : DaxBaseNode
        {
            node.FromChar = AtEnd ? textLength : Current.StartIndex;
            node.EvaluationContext = context;
            return node;
        }

        private T Finish<T>( T node ) where T : DaxBaseNode
        {
            // A node that read no token is empty: it sits right after the last token read.
            var last = index > 0 ? tokens[index - 1].StopIndex : -1;
            node.FromChar = Math.Min( node.FromChar, last + 1 );
            node.ToChar = last;
            return node;
        }

        /// <summary>An empty node where something is missing.</summary>
        private UnknownNode Missing()
        {
            return Finish( Start( new UnknownNode() ) );
        }

        /// <summary>An expression, or at least one stray token, that does not belong where it stands.</summary>
        private UnknownNode ParseUnknown()
        {
            var unknown = Start( new UnknownNode() );
            var start = index;
            var expression = ParseExpression();
            if (index > start)
            {
                unknown.Add( expression );
            }
            else
            {
                index++;
            }

            return Finish( unknown );
        }

        /// <summary>Skips to the next comma or closer at this level (not past a statement keyword).</summary>
        private UnknownNode SkipTo( int closer )
        {
            var unknown = Start( new UnknownNode() );
            var depth = 0;
            while (!AtEnd && !IsStatementStart( Current ) && !(depth == 0 && (Current.Type == Comma || Current.Type == closer)))
            {
                if (Current.Type == 400 || Current.Type == 402)
                {
                    depth++;
                }
                else if ((Current.Type == 401 || Current.Type == 403) && --depth < 0)
                {
                    break;
                }

                index++;
            }

            return Finish( unknown );
        }

        internal DaxBaseNode ParseExpressionRoot()
        {
            var nodes = new List<DaxBaseNode> { ParseExpression() };
            while (!AtEnd)
            {
                nodes.Add( ParseUnknown() );
            }

            if (nodes.Count == 1)
            {
                return nodes[0];
            }

            var root = new UnknownNode();
            nodes.ForEach( n => root.Add( n ) );
            return root;
        }

        #region Query and DDL script

        private QueryNode ParseQuery()
        {
            query = Start( new QueryNode() );
            while (!AtEnd)
            {
                switch (Current.Type)
                {
                    case Define:
                        index++;
                        break;
                    case MeasureKeyword:
                        query.MeasureDeclarations.Add( query.Add( ParseMeasureDeclaration() ) );
                        break;
                    case ColumnKeyword:
                        query.ColumnDeclarations.Add( query.Add( ParseColumnDeclaration() ) );
                        break;
                    case TableKeyword:
                        query.TableDeclarations.Add( query.Add( ParseTableDeclaration() ) );
                        break;
                    case Var:
                        query.VariableDeclarations.Add( query.Add( ParseVariableDeclaration() ) );
                        break;
                    case Evaluate:
                        query.Add( ParseEvaluate() );
                        break;
                    default:
                        query.Add( ParseUnknown() );
                        break;
                }
            }

            return query;
        }

        /// <summary>After MEASURE or COLUMN: table[name]; after TABLE: name. Null for a missing part.</summary>
        private void ParseObjectName( bool withColumn, out string tableName, out string name )
        {
            tableName = null;
            name = null;
            if (withColumn && IsName( Current ) && Peek( 1 ).Type == 398)
            {
                tableName = Current.Text;
                index++;
            }

            if (withColumn ? Current.Type == 398 : IsName( Current ))
            {
                name = Current.Text;
                index++;
            }
        }

        private MeasureDeclarationNode ParseMeasureDeclaration()
        {
            var declaration = Start( new MeasureDeclarationNode() );
            index++;
            ParseObjectName( true, out var tableName, out var name );
            declaration.Table = FindTable( tableName );
            declaration.MeasureName = name;
            declaration.HasError = !Accept( Assign ) || declaration.Table == null || name == null;
            declaration.Result = Copy( declaration.Add( ParseExpression() ).Result );
            return Finish( declaration );
        }

        private ColumnDeclarationNode ParseColumnDeclaration()
        {
            var declaration = Start( new ColumnDeclarationNode() );
            index++;
            ParseObjectName( true, out var tableName, out var name );
            declaration.Table = FindTable( tableName );
            declaration.ColumnName = name;
            declaration.HasError = !Accept( Assign ) || declaration.Table == null || name == null;
            declaration.Result = Copy( ParseInTable( declaration, declaration.Table ).Result );
            return Finish( declaration );
        }

        private TableDeclarationNode ParseTableDeclaration()
        {
            var declaration = Start( new TableDeclarationNode() );
            index++;
            ParseObjectName( false, out _, out var name );
            declaration.TableName = name;
            declaration.HasError = !Accept( Assign ) || name == null;
            var result = declaration.Add( ParseExpression() ).Result;
            declaration.Columns = new DaxColumnCollection( result.Columns.Select( c => new DaxColumn( name, c.Name, c.DataType, false ) ) );
            declaration.Result = new DaxResult { IsTable = true, LineageTables = result.LineageTables, Columns = declaration.Columns };
            return Finish( declaration );
        }

        /// <summary>A calculated column's expression: evaluated row by row over its table.</summary>
        private DaxBaseNode ParseInTable( DaxBaseNode owner, Table table )
        {
            var outer = context;
            if (table != null)
            {
                context = WithRowContext( TableResult( table ) );
            }

            var expression = owner.Add( ParseExpression() );
            context = outer;
            return expression;
        }

        private EvaluateNode ParseEvaluate()
        {
            var evaluate = Start( new EvaluateNode() );
            index++;
            evaluate.Add( ParseExpression() );
            if (Current.Type == 356 && Peek( 1 ).Type == 357)
            {
                index++;
                do
                {
                    index++;
                    evaluate.Add( ParseExpression() );
                    if (Current.Type == 363 || Current.Type == 364)
                    {
                        index++;
                    }
                }
                while (Current.Type == Comma);
            }

            return Finish( evaluate );
        }

        private DdlScriptNode ParseScript()
        {
            var script = Start( new DdlScriptNode() );
            while (!AtEnd)
            {
                script.Add( Current.Type >= MeasureKeyword && Current.Type <= TableKeyword ? (DaxBaseNode)ParseDdlObject() : ParseUnknown() );
            }

            return script;
        }

        private DdlObjectNode ParseDdlObject()
        {
            var keyword = Current.Type;
            var ddl = Start( new DdlObjectNode() );
            ddl.ObjectType = keyword == MeasureKeyword ? ObjectType.Measure : keyword == ColumnKeyword ? ObjectType.Column : ObjectType.Table;
            index++;
            ParseObjectName( keyword != TableKeyword, out var tableName, out var name );
            ddl.HasError = !Accept( Assign ) || name == null;
            ParseInTable( ddl, keyword == ColumnKeyword ? FindTable( tableName ) : null );

            // Properties follow, one a line or each after a comma.
            while (!AtEnd && !IsStatementStart( Current ))
            {
                var property = Start( new DdlObjectPropertyNode() );
                Accept( Comma );
                property.HasError = Current.Type != 399 || Peek( 1 ).Type != Assign;
                if (!AtEnd && !IsStatementStart( Current ))
                {
                    index++;
                }

                if (Accept( Assign ))
                {
                    property.Add( ParseExpression() );
                }

                ddl.Add( Finish( property ) );
            }

            return Finish( ddl );
        }

        #endregion

        #region Expressions

        private DaxBaseNode ParseExpression()
        {
            return ParseLevel( 0 );
        }

        private DaxBaseNode ParseLevel( int level )
        {
            if (level == levels.Length)
            {
                return ParsePrimary();
            }

            if (levels[level] == null)
            {
                var op = Current;
                var isPrefix = level == NotLevel ? op.Type == 180 && Peek( 1 ).Type != 402 : op.Type == 405 || op.Type == 406;
                if (!isPrefix)
                {
                    return ParseLevel( level + 1 );
                }

                var unary = Start( new UnaryNode { Operator = op } );
                index++;
                unary.Operand = unary.Add( ParseLevel( level ) );
                unary.Result = Scalar( op.Type == 180 ? DataType.Boolean : unary.Operand.Result.DataType );
                return Finish( unary );
            }

            var left = ParseLevel( level + 1 );
            while (levels[level].Contains( Current.Type ))
            {
                var binary = new BinaryNode { Operator = Current, FromChar = left.FromChar, EvaluationContext = context };
                index++;
                binary.Left = binary.Add( left );
                binary.Right = binary.Add( ParseLevel( level + 1 ) );
                binary.Result = Scalar( BinaryType( binary ) );
                left = Finish( binary );
            }

            return left;
        }

        private static DataType BinaryType( BinaryNode binary )
        {
            var op = binary.Operator.Type;
            var left = binary.Left.Result.DataType;
            var right = binary.Right.Result.DataType;
            if (op == 410)
            {
                return DataType.String;
            }

            if (op >= 411 || op == 362)
            {
                return DataType.Boolean;
            }

            if (op <= 406 && (left == DataType.DateTime || right == DataType.DateTime))
            {
                return DataType.DateTime;
            }

            var integers = new[] { DataType.Int64, DataType.Decimal };
            if (op >= 408 || !integers.Contains( left ) || !integers.Contains( right ))
            {
                return DataType.Double;
            }

            return left == DataType.Int64 && right == DataType.Int64 ? DataType.Int64 : DataType.Decimal;
        }

        private DaxBaseNode ParsePrimary()
        {
            var token = Current;
            switch (token.Type)
            {
                case 423:
                    return Literal( DataType.Int64 );
                case 424:
                    return Literal( DataType.Double );
                case 396:
                    return Literal( DataType.String );
                case 400:
                    return ParseTableConstructor();
                case 402:
                    return ParseParentheses();
                case Var:
                    return ParseVariableBlock();
                case 398:
                    return ParseColumnRef( null );
            }

            if (IsName( token ) && Peek( 1 ).Type == 398)
            {
                return ParseColumnRef( token );
            }

            if (DaxParserHelper.IsFunction( token ) && Peek( 1 ).Type == 402)
            {
                return ParseFunction();
            }

            return IsName( token ) ? ParseName() : Missing();
        }

        private LiteralNode Literal( DataType dataType )
        {
            var literal = Start( new LiteralNode { Value = Current.Text, Result = Scalar( dataType ) } );
            index++;
            return Finish( literal );
        }

        /// <summary>A name on its own: a variable, a table, TRUE / FALSE, an argument keyword, or a function without its parentheses.</summary>
        private DaxBaseNode ParseName()
        {
            var token = Current;
            var variable = token.Type == 399 ? scope.LastOrDefault( v => v.Name.EqualsI( token.Text ) ) : null;
            var table = FindTable( token.Text );
            TableDeclarationNode declaration = null;
            DaxBaseNode node;
            if (variable != null)
            {
                node = new VariableRefNode { Variable = variable, Result = Copy( variable.Result ) };
            }
            else if (table != null || (query != null && query.TableDeclarations.Get( token.Text, out declaration )))
            {
                node = new TableRefNode { Result = table != null ? TableResult( table ) : Copy( declaration.Result ) };
            }
            else if (token.Type == 399)
            {
                node = new VariableRefNode { HasError = true };
            }
            else if (token.Type == 397)
            {
                node = new TableRefNode { HasError = true };
            }
            else if (token.Type == 274 || token.Type == 100)
            {
                return Literal( DataType.Boolean );
            }
            else if (token.IsKeyword())
            {
                return Literal( DataType.Variant );
            }
            else
            {
                node = new FunctionNode { FunctionToken = token.Type, HasError = true };
            }

            Start( node );
            index++;
            return Finish( node );
        }

        private DaxBaseNode ParseColumnRef( IToken tableToken )
        {
            var first = index;
            index += tableToken == null ? 1 : 2;
            var name = tokens[index - 1].Text;
            var table = FindTable( tableToken?.Text );
            DaxColumn column = null;
            var measureType = (DataType?)null;

            if (tableToken == null)
            {
                var measure = model?.Tables.SelectMany( t => t.Measures ).FirstOrDefault( m => m.Name.EqualsI( name ) );
                measureType = measure != null ? MeasureType( measure ) : DeclaredMeasureType( null, name );
                column = context.ActiveRowContexts.Reverse().Select( r => r.Iterator.Columns.FirstOrDefault( c => c.Name.EqualsI( name ) ) ).FirstOrDefault( c => c != null );
            }
            else if (table != null)
            {
                var tomColumn = table.Columns.Find( name );
                var measure = table.Measures.Find( name );
                column = tomColumn != null ? new DaxColumn( tomColumn )
                    : query != null && query.ColumnDeclarations.Get( table, name, out var declared ) ? new DaxColumn( declared, false ) : null;
                measureType = measure != null ? MeasureType( measure ) : DeclaredMeasureType( table, name );
            }
            else if (query != null && query.TableDeclarations.Get( tableToken.Text, out var declaration ))
            {
                column = declaration.Columns.FindFirst( name );
            }

            DaxBaseNode node;
            if (measureType != null && (column == null || tableToken != null))
            {
                node = new MeasureRefNode { Result = Scalar( measureType.Value ) };
            }
            else
            {
                node = new ColumnRefNode { Column = column, HasError = column == null };
                node.Result = new DaxResult
                {
                    IsScalar = true,
                    DataType = column?.DataType ?? DataType.Variant,
                    LineageTables = column?.TomColumn != null ? new[] { column.TomColumn.Table } : new Table[0],
                    Columns = column != null ? new[] { column } : new DaxColumn[0]
                };

                // A variation: `.` and what is written right after it belong to the column.
                if (Current.StartIndex == tokens[index - 1].StopIndex + 1 && Current.Text.StartsWith( "." ))
                {
                    var dot = Current.Type == 422;
                    index++;
                    if (dot && Current.StartIndex == tokens[index - 1].StopIndex + 1 && (Current.Type == 398 || Current.Type == 399))
                    {
                        index++;
                    }
                }
            }

            node.FromChar = tokens[first].StartIndex;
            node.EvaluationContext = context;
            return Finish( node );
        }

        private DaxBaseNode ParseFunction()
        {
            var function = Start( new FunctionNode { FunctionToken = Current.Type } );
            DaxMetadata.Functions.TryGetValue( function.FunctionToken, out var metadata );
            index += 2;
            DaxResult iterator = null;
            var args = ParseItems( function, 403, i =>
            {
                var outer = context;
                var type = ParameterType( metadata, i, out var parameter );
                if (iterator != null && (type & (ParamType.Expression | ParamType.Logical)) != 0)
                {
                    context = WithRowContext( iterator );
                }

                var arg = ParseArgument( 403 );
                context = outer;
                if ((type & ParamType.Filter) != 0)
                {
                    arg.Result.IsFilterArgument = true;
                    MarkPredicate( arg );
                }
                else if (iterator == null && arg.Result.IsTable && (type & ParamType.Table) != 0 && !parameter.Repeatable)
                {
                    iterator = arg.Result;
                }

                return arg;
            } );

            function.Args = args.ToArray();
            function.Result = FunctionResult( metadata, function.Args );
            return Finish( function );
        }

        /// <summary>
        /// Items up to the closer, separated by commas; the opener is already read. Text that does
        /// not fit an item is skipped into an UnknownNode.
        /// </summary>
        private List<DaxBaseNode> ParseItems( DaxBaseNode owner, int closer, Func<int, DaxBaseNode> parseItem )
        {
            var items = new List<DaxBaseNode>();
            while (!Accept( closer ))
            {
                if (AtEnd || IsStatementStart( Current ))
                {
                    owner.HasError = true;
                    break;
                }

                items.Add( owner.Add( parseItem( items.Count ) ) );
                if (!Accept( Comma ) && Current.Type != closer)
                {
                    owner.Add( SkipTo( closer ) );
                    if (!Accept( Comma ) && Current.Type != closer)
                    {
                        owner.HasError = true;
                        break;
                    }
                }
            }

            return items;
        }

        private DaxBaseNode ParseArgument( int closer )
        {
            return Current.Type == Comma || Current.Type == closer ? Missing() : ParseExpression();
        }

        private DaxBaseNode ParseTableConstructor()
        {
            var constructor = Start( new TableConstructorNode() );
            index++;
            var rows = ParseItems( constructor, 401, i => ParseArgument( 401 ) );
            var values = (rows.FirstOrDefault() as ParenthesesNode)?.Children ?? rows.Take( 1 ).ToList();
            var columns = values.Select( ( v, i ) => new DaxColumn( null, values.Count == 1 ? "Value" : "Value" + (i + 1), v.Result.DataType, true ) );
            constructor.Result = new DaxResult { IsTable = true, Columns = columns.ToList() };
            return Finish( constructor );
        }

        private DaxBaseNode ParseParentheses()
        {
            var parentheses = Start( new ParenthesesNode() );
            index++;
            var items = ParseItems( parentheses, 403, i => ParseArgument( 403 ) );
            parentheses.Result = items.Count == 1 ? Copy( items[0].Result ) : new DaxResult { IsScalar = true };
            return Finish( parentheses );
        }

        private VariableDeclarationBlockNode ParseVariableBlock()
        {
            var block = Start( new VariableDeclarationBlockNode() );
            var outer = scope.Count;
            var variables = new List<VariableDeclarationNode>();
            while (Current.Type == Var)
            {
                variables.Add( block.Add( ParseVariableDeclaration() ) );
            }

            block.Variables = variables;
            block.ReturnExpression = block.Add( Accept( Return ) ? ParseExpression() : Missing() );
            block.Result = Copy( block.ReturnExpression.Result );
            scope.RemoveRange( outer, scope.Count - outer );
            return Finish( block );
        }

        private VariableDeclarationNode ParseVariableDeclaration()
        {
            var declaration = Start( new VariableDeclarationNode() );
            index++;
            var name = "";
            if (IsName( Current ))
            {
                name = Current.Text;
                declaration.HasError = Current.Type != 399;
                index++;
            }

            declaration.HasError = !Accept( Assign ) || declaration.HasError || name.Length == 0;
            var expression = declaration.Add( ParseExpression() );
            declaration.Variable = new DaxVariable( name, Copy( expression.Result ) );
            declaration.Result = Copy( expression.Result );
            if (name.Length > 0)
            {
                scope.Add( declaration.Variable );
            }

            return Finish( declaration );
        }

        #endregion

        #region Results

        private Table FindTable( string name )
        {
            return name == null ? null : model?.Tables.Find( name );
        }

        private static DaxResult Scalar( DataType dataType )
        {
            return new DaxResult { IsScalar = true, DataType = dataType };
        }

        private static DaxResult Copy( DaxResult result )
        {
            return new DaxResult { DataType = result.DataType, IsScalar = result.IsScalar, IsTable = result.IsTable, LineageTables = result.LineageTables, Columns = result.Columns };
        }

        private DaxResult TableResult( Table table )
        {
            var columns = table.Columns.Where( c => c.Type != ColumnType.RowNumber ).Select( c => new DaxColumn( c ) );
            var declared = query?.ColumnDeclarations.Where( c => c.Table == table ).Select( c => new DaxColumn( c, false ) );
            return new DaxResult { IsTable = true, LineageTables = new[] { table }, Columns = columns.Concat( declared ?? Enumerable.Empty<DaxColumn>() ).ToList() };
        }

        private EvaluationContext WithRowContext( DaxResult iterator )
        {
            return new EvaluationContext { ActiveRowContexts = context.ActiveRowContexts.Concat( new[] { new RowContext( iterator ) } ).ToList() };
        }

        /// <summary>A model measure's type: that of its expression (Variant while it is being worked out).</summary>
        private DataType MeasureType( Measure measure )
        {
            if (!measureTypes.TryGetValue( measure, out var type ))
            {
                measureTypes[measure] = DataType.Variant;
                type = new DaxTreeParser( measure.Expression ?? "", model, measureTypes ).ParseExpressionRoot().Result.DataType;
                measureTypes[measure] = type;
            }

            return type;
        }

        private DataType? DeclaredMeasureType( Table table, string name )
        {
            var declaration = query?.MeasureDeclarations.FirstOrDefault( m => m.MeasureName.EqualsI( name ) && (table == null || m.Table == table) );
            return declaration?.Result.DataType;
        }

        /// <summary>The parameter an argument stands at; past the last one the repeatable ones repeat.</summary>
        private static ParamType ParameterType( FunctionMetadata metadata, int argIndex, out ParameterMetadata parameter )
        {
            parameter = null;
            var parameters = metadata?.Parameters ?? new ParameterMetadata[0];
            var firstRepeatable = Array.FindIndex( parameters, p => p.Repeatable );
            if (argIndex >= parameters.Length && firstRepeatable >= 0)
            {
                var count = Array.FindLastIndex( parameters, p => p.Repeatable ) - firstRepeatable + 1;
                argIndex = firstRepeatable + (argIndex - firstRepeatable) % count;
            }

            if (argIndex >= parameters.Length)
            {
                return ParamType.None;
            }

            parameter = parameters[argIndex];
            return DaxMetadata.ParameterNameToTypeMap.TryGetValue( (metadata.Name, parameter.Name), out var type ) ? type : ParamType.None;
        }

        /// <summary>
        /// A scalar function gives its return type (a Variant one that of its first column). A table
        /// function gives the lineage and columns of its table and column arguments, and an
        /// extension column for each name given in quotes before an expression.
        /// </summary>
        private static DaxResult FunctionResult( FunctionMetadata metadata, DaxBaseNode[] args )
        {
            if (metadata == null)
            {
                return new DaxResult();
            }

            if (!metadata.ReturnsTable())
            {
                return Scalar( returnTypes.TryGetValue( metadata.Returns, out var type ) ? type
                    : args.OfType<ColumnRefNode>().FirstOrDefault()?.Result.DataType ?? DataType.Variant );
            }

            var lineage = new List<Table>();
            var columns = new List<DaxColumn>();
            for (var i = 0; i < args.Length; i++)
            {
                var type = ParameterType( metadata, i, out _ );
                if ((type & ParamType.Filter) != 0)
                {
                    continue;
                }

                if ((args[i].Result.IsTable && (type & (ParamType.Table | ParamType.TableReference)) != 0) ||
                    (args[i] is ColumnRefNode && (type & (ParamType.ColumnReference | ParamType.Name)) != 0))
                {
                    lineage.AddRange( args[i].Result.LineageTables );
                    columns.AddRange( args[i].Result.Columns );
                }
                else if (args[i] is LiteralNode name && name.Result.DataType == DataType.String && i + 1 < args.Length)
                {
                    columns.Add( new DaxColumn( null, name.Value, args[i + 1].Result.DataType, true ) );
                }
            }

            return new DaxResult { IsTable = true, LineageTables = lineage.Distinct().ToList(), Columns = columns.Distinct().ToList() };
        }

        /// <summary>
        /// A comparison in a filter argument that names model columns is a scalar predicate on them:
        /// it and every node under it get that rule. Both sides of && and || are looked at.
        /// </summary>
        private static void MarkPredicate( DaxBaseNode node )
        {
            if (node is ParenthesesNode && node.Children.Count == 1)
            {
                MarkPredicate( node.Children[0] );
            }

            if (!(node is BinaryNode binary))
            {
                return;
            }

            if (binary.Operator.Type == 411 || binary.Operator.Type == 412)
            {
                MarkPredicate( binary.Left );
                MarkPredicate( binary.Right );
                return;
            }

            var nodes = binary.SelfAndDescendants().ToList();
            var columns = nodes.OfType<ColumnRefNode>().Select( c => c.Column?.TomColumn ).Where( c => c != null ).Distinct().ToList();
            if ((binary.Operator.IsComparison() || binary.Operator.Type == 362) && columns.Count > 0)
            {
                var rule = new EvaluationRule { Type = EvaluationRuleType.ScalarPredicate, ScalarPredicateColumns = columns };
                nodes.ForEach( n => n.EvaluationRule = rule );
            }
        }

        #endregion
    }
}
