/*
 * Contracts that split auto-complete into three roles. The editor is what completion reads text,
 * tokens, model and semantic analysis from, and what it writes completions and selections back to.
 * The manager is fed the editor's key, character, UI-update and delete events. The popup is what
 * the manager shows, filters and hides.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Antlr4.Runtime;
using Dax.Analyzer;
using Microsoft.AnalysisServices.Tabular;
using DaxscillaEditor.Features.AutoComplete;
using DaxscillaEditor.Features.Calltips;

namespace DaxscillaEditor.Contracts
{
    /// <summary>
    /// Bit flags: Content | Selection is 3 and reports that both changed in one update.
    /// </summary>
    [Flags]
    public enum UpdateChange
    {
        Content = 1,
        Selection = 2
    }

    public interface IAutoCompleteEditor
    {
        int Position { get; }
        Model Model { get; }
        IReadOnlyList<IToken> Tokens { get; }
        DaxEditMode Mode { get; }
        IDaxEditorObject Object { get; }
        SemanticEngineFeatures SemanticEngineFeatures { get; }
        ILine GetCurrentLine();
        int GetCharAt( int position );
        string GetTextRange( int position, int length );
        void Tokenize();
        CalltipInfo GetParameterCalltipInfo();
        SemanticAnalysis GetSemanticAnalysis( string dax );
        /// <summary>
        /// Same shape as the WinForms Control.BeginInvoke(Delegate), so implementers can queue a
        /// call onto the thread that owns the control.
        /// </summary>
        IAsyncResult BeginInvoke( Delegate method );
        void PerformAutoComplete( int replaceFrom, int replaceTo, string text, int newPosition );
        void SetSelection( int caret, int anchor );
        void AutoComplete( AutoCompleteItem item );
    }

    public interface IAutoCompleteManager
    {
        /// <summary>
        /// Settable, so the popup a manager drives can be replaced after the manager is built.
        /// </summary>
        IAutoCompletePopup Popup { get; set; }
        void HandleEditorKeyDown( object sender, KeyEventArgs e );
        void HandleEditorCharAdded( char addedChar );
        void HandleUpdateUI( UpdateChange updateChange );
        void HandleDelete( int position, string text );
        void ShowAutoComplete();
    }

    public interface IAutoCompletePopup
    {
        bool Visible { get; }
        AutoCompleteItem SelectedItem { get; }
        void FilterItems( string filter );
        void Show( int position, IList<AutoCompleteItem> items, string filter );
        void HandleKey( KeyEventArgs e );
        void Hide();
    }
}
