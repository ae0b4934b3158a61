/*
 * Defines the edit modes and the editor surface that text-changing code works through. That
 * surface covers line lookup, token lookup by position, range replacement, re-tokenizing and
 * per-line indentation.
 */
using System.Collections.Generic;
using Antlr4.Runtime;
using Microsoft.AnalysisServices.Tabular;
using DaxscillaEditor.Configuration;

namespace DaxscillaEditor.Contracts
{
    /// <summary>
    /// Program.cs falls back to DDL when no mode argument parses; Object goes with an
    /// IDaxEditorObject.
    /// </summary>
    public enum DaxEditMode
    {
        Object,
        Query,
        DDL
    }

    public interface ILine
    {
        int Position { get; }
        int Indentation { get; }
        int EndPosition { get; }
        int Index { get; }
    }

    /// <summary>
    /// The object whose DAX is edited: a measure or calculated column, or an object whose
    /// expression is a table.
    /// </summary>
    public interface IDaxEditorObject
    {
        MetadataObject TomObject { get; }
        bool ExpectsTable { get; }
    }

    public interface IDaxEditor
    {
        IReadOnlyList<IToken> Tokens { get; }
        int Position { get; set; }
        int LineCount { get; }
        Model Model { get; }
        IDaxEditorObject Object { get; }
        ILine GetLine( int lineIndex );
        int GetTokenIndexAtPos( int position );
        int LineFromPosition( int position );
        /// <summary>
        /// tokenize is true unless passed, so a plain call re-tokenizes after replacing; passing
        /// false leaves Tokenize to the caller.
        /// </summary>
        void ReplaceRange( int start, int end, string text, bool tokenize = true );
        void Tokenize();
        int GetIndent( int lineIndex );
        /// <summary>
        /// Takes the formatting options, so the indent can be written with UseTabs and IndentWidth
        /// taken into account.
        /// </summary>
        void SetIndent( int lineIndex, int indent, IDaxFormattingOptions options );
    }
}
