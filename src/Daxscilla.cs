using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Antlr4.Runtime;
using Dax.Analyzer;
using Dax.Analyzer.Parser;
using Microsoft.AnalysisServices.Tabular;
using ScintillaNET;

namespace DaxscillaEditor
{
    using DaxscillaEditor.Configuration;
    using DaxscillaEditor.Contracts;
    using DaxscillaEditor.Features.AutoComplete;
    using DaxscillaEditor.Features.Calltips;
    using DaxscillaEditor.PopupControl;

    /// <summary>
    /// The DAX editor control: keeps the text's tokens current, formats as the user types, shows
    /// calltips and runs auto-complete.
    /// </summary>
    public class Daxscilla : Scintilla, IDaxEditor, IAutoCompleteEditor
    {
        private readonly AutoCompleteManager autoCompleteManager;

        public Daxscilla()
        {
            autoCompleteManager = new AutoCompleteManager( this, Settings, Settings, new AutoCompletePopup( this ) );

            CharAdded += ( s, e ) =>
            {
                Tokenize();
                FormattingUtil.ApplyAutoFormat( this, Settings, Settings, (char)e.Char );
                Tokenize();
                autoCompleteManager.HandleEditorCharAdded( (char)e.Char );
                UpdateCalltip();
            };
            KeyDown += autoCompleteManager.HandleEditorKeyDown;
            KeyDown += ( s, e ) =>
            {
                if (e.KeyCode == Keys.Space && e.Modifiers == Keys.Control)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    autoCompleteManager.ShowAutoComplete();
                }
            };
            UpdateUI += ( s, e ) =>
            {
                autoCompleteManager.HandleUpdateUI( (Contracts.UpdateChange)e.Change );
                UpdateCalltip();
            };
            Delete += ( s, e ) =>
            {
                Tokenize();
                autoCompleteManager.HandleDelete( e.Position, e.Text );
            };
        }

        public Model Model { get; set; } = new Model();

        public DaxEditMode Mode { get; set; }

        public DaxObject Object { get; set; }

        public DaxEditorSettings Settings { get; } = new DaxEditorSettings();

        public SemanticEngineFeatures SemanticEngineFeatures { get; set; } = new SemanticEngineFeatures();

        /// <summary>The lexer's tokens of the text as of the last <see cref="Tokenize"/>.</summary>
        public IReadOnlyList<IToken> Tokens { get; private set; } = new List<IToken>();

        IDaxEditorObject IDaxEditor.Object => Object;

        IDaxEditorObject IAutoCompleteEditor.Object => Object;

        public int Position
        {
            get { return CurrentPosition; }
            set { CurrentPosition = value; }
        }

        public int LineCount => Lines.Count;

        /// <summary>Loads the text and its tokens.</summary>
        public override string Text
        {
            get { return base.Text; }
            set
            {
                base.Text = value;
                Tokenize();
            }
        }

        public void Tokenize()
        {
            Tokens = DaxLexer.Tokenize( Text );
        }

        public ILine GetLine( int lineIndex )
        {
            return new LineWrapper( GetScintillaLine( lineIndex ) );
        }

        public ILine GetCurrentLine()
        {
            return GetLine( LineFromPosition( Position ) );
        }

        /// <summary>A tab counts as one indent step when lines are measured.</summary>
        private Line GetScintillaLine( int lineIndex )
        {
            TabWidth = Settings.IndentWidth;
            return Lines[lineIndex];
        }

        /// <summary>
        /// The index of the token holding the position; -1 before the text, the token count past
        /// the end.
        /// </summary>
        public int GetTokenIndexAtPos( int position )
        {
            return position < 0 ? -1 : Tokens.FirstOrDefault( t => t.StopIndex >= position )?.TokenIndex ?? Tokens.Count;
        }

        /// <summary>
        /// A caret before the range stays, one after it moves with the text, one inside it goes
        /// no further than the end of the new text.
        /// </summary>
        public void ReplaceRange( int start, int end, string text, bool tokenize = true )
        {
            var caret = Position;

            if (end > start)
            {
                DeleteRange( start, end - start );
            }

            if (text.Length > 0)
            {
                InsertText( start, text );
            }

            Position = caret <= start ? caret : caret >= end ? caret + text.Length - ( end - start ) : Math.Min( caret, start + text.Length );

            if (tokenize)
            {
                Tokenize();
            }
        }

        public int GetIndent( int lineIndex )
        {
            return GetScintillaLine( lineIndex ).Indentation;
        }

        /// <summary>Replaces the line's leading blanks.</summary>
        public void SetIndent( int lineIndex, int indent, IDaxFormattingOptions options )
        {
            var start = GetScintillaLine( lineIndex ).Position;
            var end = start;

            while (GetCharAt( end ) == ' ' || GetCharAt( end ) == '\t')
            {
                end++;
            }

            ReplaceRange( start, end, FormattingUtil.IndentString( indent, options ) );
        }

        public void FormatLine( int lineIndex )
        {
            FormattingUtil.FormatLine( this, Settings, lineIndex );
        }

        public void PerformAutoComplete( int replaceFrom, int replaceTo, string text, int newPosition )
        {
            ReplaceRange( replaceFrom, replaceTo, text );
            Position = newPosition;
        }

        public void AutoComplete( AutoCompleteItem item )
        {
            autoCompleteManager.Complete( item );
        }

        public SemanticAnalysis GetSemanticAnalysis( string dax )
        {
            return new SemanticAnalysis( dax, Model, Mode == DaxEditMode.Query );
        }

        public CalltipInfo GetParameterCalltipInfo()
        {
            return CalltipDeterminer.GetCalltip( Tokens, Position, true );
        }

        /// <summary>
        /// Shows the syntax lines of the call around the caret with the current parameter
        /// highlighted, then the description; hides the calltip outside a call.
        /// </summary>
        private void UpdateCalltip()
        {
            var info = CalltipDeterminer.GetCalltip( Tokens, Position, false );

            if (info == null)
            {
                CallTipCancel();
                return;
            }

            CallTipShow( info.FunctionTokenPosition, string.Join( "\n", info.SyntaxAlternatives.Select( a => a.Syntax ) ) + "\n" + info.Description );
            CallTipSetHlt( info.HighlightFrom, info.HighlightUntil + 1 );
        }
    }
}
