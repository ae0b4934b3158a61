// Stand-in for ScintillaNET's Scintilla control (the real package wraps a Windows-only native
// DLL): a multiline TextBox with only the Scintilla members that Daxscilla calls. Text keeps "\n"
// line ends; lines are computed from the text itself.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ScintillaNET
{
    public class Scintilla : TextBox
    {
        private readonly CallTip callTip = new CallTip();
        private string lastText = "";
        private int lastCaret;
        private bool caretAtSelectionStart;

        public event EventHandler<CharAddedEventArgs> CharAdded;
        public event EventHandler<UpdateUIEventArgs> UpdateUI;
        public event EventHandler<ModificationEventArgs> Delete;

        public Scintilla()
        {
            Multiline = true;
            AcceptsReturn = true;
            AcceptsTab = true;
            WordWrap = false;
            ScrollBars = ScrollBars.Both;
            MaxLength = int.MaxValue;
            Lines = new LineCollection(this);
            Controls.Add(callTip);
        }

        public new LineCollection Lines { get; }

        /// <summary>Width of a tab when measuring a line's indentation.</summary>
        public int TabWidth { get; set; } = 8;

        /// <summary>
        /// The caret: the end of the selection, or its start when SetSelection put it there. (Mono's
        /// SelectionLength miscounts line breaks, so the selected text is measured.)
        /// </summary>
        public int CurrentPosition
        {
            get { return SelectionStart + (caretAtSelectionStart ? 0 : SelectedText.Length); }
            set { SetSelection(value, value); }
        }

        public bool CallTipActive { get; private set; }

        public void SetSelection(int caret, int anchor)
        {
            caretAtSelectionStart = caret < anchor;
            Select(Math.Min(caret, anchor), Math.Abs(caret - anchor));
        }

        public int LineFromPosition(int position)
        {
            var text = Text;
            var line = 0;
            for (var i = 0; i < position && i < text.Length; i++)
            {
                if (text[i] == '\n')
                    line++;
            }
            return line;
        }

        public string GetTextRange(int position, int length)
        {
            var text = Text;
            position = Math.Max(0, Math.Min(position, text.Length));
            return text.Substring(position, Math.Max(0, Math.Min(length, text.Length - position)));
        }

        public int GetCharAt(int position)
        {
            var text = Text;
            return position >= 0 && position < text.Length ? text[position] : 0;
        }

        /// <summary>A caret after the insertion point moves with the text behind it.</summary>
        public void InsertText(int position, string text)
        {
            var caret = CurrentPosition;
            Replace(position, 0, text);
            CurrentPosition = caret > position ? caret + text.Length : caret;
        }

        public void DeleteRange(int position, int length)
        {
            var caret = CurrentPosition;
            Replace(position, length, "");
            CurrentPosition = caret >= position + length ? caret - length : Math.Min(caret, position);
        }

        private void Replace(int position, int length, string text)
        {
            Select(position, length);
            SelectedText = text;
        }

        public int PointXFromPosition(int position)
        {
            return PointFromPosition(position).X;
        }

        public int PointYFromPosition(int position)
        {
            return PointFromPosition(position).Y;
        }

        private Point PointFromPosition(int position)
        {
            return GetPositionFromCharIndex(Math.Max(0, Math.Min(position, TextLength)));
        }

        /// <summary>
        /// Shows the text in a small label above the line of the given position, or under it when
        /// there is no room above.
        /// </summary>
        public void CallTipShow(int position, string definition)
        {
            callTip.Text = definition;
            callTip.SetHighlight(0, 0);
            var y = PointYFromPosition(position);
            callTip.Location = new Point(Math.Max(0, PointXFromPosition(position)), y >= callTip.Height + 2 ? y - callTip.Height - 2 : y + Font.Height + 2);
            callTip.Visible = true;
            CallTipActive = true;
        }

        public void CallTipSetHlt(int hlStart, int hlEnd)
        {
            callTip.SetHighlight(hlStart, hlEnd);
        }

        public void CallTipCancel()
        {
            callTip.Visible = false;
            CallTipActive = false;
        }

        /// <summary>
        /// Inserts a typed character itself (Enter as "\n", replacing any selection) and raises
        /// CharAdded with the caret after it.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            var c = e.KeyChar == '\r' ? '\n' : e.KeyChar;
            if (e.Handled || (char.IsControl(c) && c != '\n' && c != '\t'))
                return;

            e.Handled = true;
            caretAtSelectionStart = false;
            SelectedText = c.ToString();
            CharAdded?.Invoke(this, new CharAddedEventArgs(c));
            RaiseUpdateUI();
        }

        /// <summary>
        /// Backspace and Delete remove the selection or one character, then raise Delete. Tab is
        /// kept from the TextBox (Mono inserts it on key down) so that OnKeyPress inserts it.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Tab && e.Modifiers == Keys.None)
                e.Handled = true;

            if (e.Handled || (e.KeyCode != Keys.Back && e.KeyCode != Keys.Delete) || e.Modifiers != Keys.None)
                return;

            e.Handled = true;
            e.SuppressKeyPress = true;
            var selected = SelectedText.Length;
            var position = selected > 0 || e.KeyCode == Keys.Delete ? SelectionStart : SelectionStart - 1;
            var length = Math.Max(1, selected);
            if (position < 0 || position + length > TextLength)
                return;

            var text = GetTextRange(position, length);
            Replace(position, length, "");
            Delete?.Invoke(this, new ModificationEventArgs(position, text));
            RaiseUpdateUI();
        }

        /// <summary>
        /// Keeps the selection when the focus comes (a TextBox selects all of a text whose
        /// selection was never set).
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            var start = SelectionStart;
            var length = SelectedText.Length;
            base.OnGotFocus(e);
            Select(start, length);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            RaiseUpdateUI();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            RaiseUpdateUI();
        }

        /// <summary>
        /// Raises UpdateUI when the text or the caret changed since it was last raised; like
        /// Scintilla, which raises it when it repaints, only after what is already queued has run.
        /// </summary>
        private void RaiseUpdateUI()
        {
            if (IsHandleCreated)
                BeginInvoke(new Action(RaiseQueuedUpdateUI));
            else
                RaiseQueuedUpdateUI();
        }

        private void RaiseQueuedUpdateUI()
        {
            var text = Text;
            var change = (text != lastText ? UpdateChange.Content : 0) | (CurrentPosition != lastCaret ? UpdateChange.Selection : 0);
            lastText = text;
            lastCaret = CurrentPosition;
            if (change != 0)
                UpdateUI?.Invoke(this, new UpdateUIEventArgs(change));
        }
    }
}
