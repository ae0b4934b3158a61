/*
 * Exposes a ScintillaNET line through the editor's ILine contract by forwarding its position,
 * indentation, end position and index, so the formatting code can read lines without depending on
 * ScintillaNET.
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
using System.Drawing.Text;
using System.Windows.Forms;

namespace DaxscillaEditor
{
    using DaxscillaEditor.Contracts;
    
    internal class LineWrapper : ILine
    {
        private readonly ScintillaNET.Line line;


        /// <summary>
        /// Keeps the given line and reads each property from it on demand.
        /// </summary>
        public LineWrapper( ScintillaNET.Line line )
        {
            this.line = line;
        }

        int ILine.Position
        {
            get { return line.Position; }
        }

        int ILine.Indentation
        {
            get { return line.Indentation; }
        }

        int ILine.EndPosition
        {
            get { return line.EndPosition; }
        }

        int ILine.Index
        {
            get { return line.Index; }
        }
    }
}
