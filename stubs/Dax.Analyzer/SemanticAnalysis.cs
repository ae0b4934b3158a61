// Part of the stand-in for the DAX analyzer library (Dax.Analyzer): the semantic analysis, which
// parses DAX text against a model into a tree of nodes (see Ast/DaxTreeParser.cs).
using Dax.Analyzer.Ast;
using Microsoft.AnalysisServices.Tabular;

namespace Dax.Analyzer
{
    public class SemanticEngineFeatures
    {
        /// <summary>The engine's version as a year; 2021 and later know DEFINE COLUMN and TABLE.</summary>
        public int AsVersion { get; set; } = 2022;
    }

    public class SemanticAnalysis
    {
        /// <summary>
        /// Parses the text: as a query when isQuery is set or the text starts with DEFINE or
        /// EVALUATE (so the tree's root is a QueryNode), as a DDL script when it starts with MEASURE,
        /// COLUMN or TABLE, else as one expression.
        /// </summary>
        public SemanticAnalysis( string dax, Model model, bool isQuery = false )
        {
            SemanticTree = new DaxTreeParser( dax, model ).Parse( isQuery );
        }

        public DaxBaseNode SemanticTree { get; }
    }
}
