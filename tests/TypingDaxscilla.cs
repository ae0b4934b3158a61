using System.Linq;
using System.Windows.Forms;
using Microsoft.AnalysisServices.Tabular;
using ScintillaNET;
using DaxscillaEditor;
using DaxscillaEditor.Features.AutoComplete;

/// <summary>
/// A Daxscilla that types the way key presses do: every key goes through the protected key
/// handlers (key down, key press, key up), then what BeginInvoke queued is run.
/// </summary>
public class TypingDaxscilla : Daxscilla
{
    /// <summary>The text may mark the caret with '|'; without one the caret goes to the end.</summary>
    public TypingDaxscilla( Model model, string text = "" )
    {
        Model = model;
        CreateControl();
        Text = text.Replace( "|", "" );
        Position = text.Contains( "|" ) ? text.IndexOf( '|' ) : TextLength;
    }

    /// <summary>The text with '|' at the caret.</summary>
    public string TextWithCaret => Text.Insert( Position, "|" );

    /// <summary>Types the characters one by one; '\n' is Enter and '\t' is Tab.</summary>
    public TypingDaxscilla Type( string text )
    {
        foreach (var c in text)
        {
            Key( c == '\n' ? Keys.Enter : c == '\t' ? Keys.Tab : Keys.None, c == '\n' ? '\r' : c );
        }

        return this;
    }

    /// <summary>Presses a key such as Enter, Escape, Up, Down, Back or Keys.Control | Keys.Space.</summary>
    public TypingDaxscilla Press( Keys keys )
    {
        Key( keys, keys == Keys.Enter ? '\r' : keys == Keys.Tab ? '\t' : '\0' );
        return this;
    }

    private void Key( Keys keys, char c )
    {
        var down = new KeyEventArgs( keys );
        OnKeyDown( down );

        if (!down.SuppressKeyPress && c != '\0')
        {
            OnKeyPress( new KeyPressEventArgs( c ) );
        }

        OnKeyUp( new KeyEventArgs( keys ) );
        Application.DoEvents();
    }

    private ListBox PopupList => Controls.OfType<ListBox>().Single();

    /// <summary>The items the auto-complete popup lists now; empty while it is hidden.</summary>
    public AutoCompleteItem[] PopupItems => PopupList.Visible ? PopupList.Items.Cast<AutoCompleteItem>().ToArray() : new AutoCompleteItem[0];

    public bool PopupShown => PopupList.Visible;

    /// <summary>The details shown beside the popup's selected item; null when none are shown.</summary>
    public string PopupDetails => Controls.OfType<Label>().SingleOrDefault( l => !( l is CallTip ) && l.Visible )?.Text;

    public AutoCompleteItem PopupSelectedItem => PopupList.Visible ? PopupList.SelectedItem as AutoCompleteItem : null;

    /// <summary>The highlighted part of the calltip shown; null when none is shown.</summary>
    public string CalltipHighlight
    {
        get
        {
            var tip = Controls.OfType<CallTip>().Single();
            return CallTipActive ? tip.Text.Substring( tip.HighlightStart, tip.HighlightEnd - tip.HighlightStart ) : null;
        }
    }
}
