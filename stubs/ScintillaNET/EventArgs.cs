// Stand-in for the event arguments and flags of ScintillaNET's CharAdded, UpdateUI and Delete
// events, as the Scintilla stand-in raises them.
using System;

namespace ScintillaNET
{
    [Flags]
    public enum UpdateChange
    {
        Content = 1,
        Selection = 2
    }

    public class CharAddedEventArgs : EventArgs
    {
        public CharAddedEventArgs(int ch)
        {
            Char = ch;
        }

        public int Char { get; }
    }

    public class UpdateUIEventArgs : EventArgs
    {
        public UpdateUIEventArgs(UpdateChange change)
        {
            Change = change;
        }

        public UpdateChange Change { get; }
    }

    public class ModificationEventArgs : EventArgs
    {
        public ModificationEventArgs(int position, string text)
        {
            Position = position;
            Text = text;
        }

        public int Position { get; }

        public string Text { get; }
    }
}
