// Part of the stand-in for the DAX analyzer library (Dax.Analyzer): the semantic analysis.
using System;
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
        public SemanticAnalysis( string dax, Model model )
        {
            throw new NotImplementedException( "Semantic analysis comes with the Auto-complete issue." );
        }

        public DaxBaseNode SemanticTree { get; }
    }
}
