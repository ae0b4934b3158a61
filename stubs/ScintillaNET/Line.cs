// Stand-in for ScintillaNET's Line and LineCollection: a line of the Scintilla stand-in's text,
// read from the text on each access.
namespace ScintillaNET
{
    public class Line
    {
        private readonly Scintilla scintilla;

        public Line(Scintilla scintilla, int index)
        {
            this.scintilla = scintilla;
            Index = index;
        }

        public int Index { get; }

        public int Position
        {
            get { return LineStart(scintilla.Text, Index); }
        }

        /// <summary>The start of the next line (past the "\n"), or the text length on the last line.</summary>
        public int EndPosition
        {
            get { return LineStart(scintilla.Text, Index + 1); }
        }

        /// <summary>Width of the leading blanks; a tab goes to the next multiple of TabWidth.</summary>
        public int Indentation
        {
            get
            {
                var text = scintilla.Text;
                var width = 0;
                for (var i = LineStart(text, Index); i < text.Length && (text[i] == ' ' || text[i] == '\t'); i++)
                    width = text[i] == ' ' ? width + 1 : (width / scintilla.TabWidth + 1) * scintilla.TabWidth;
                return width;
            }
        }

        private static int LineStart(string text, int index)
        {
            var position = 0;
            for (var i = 0; i < index; i++)
            {
                var next = text.IndexOf('\n', position);
                if (next < 0)
                    return text.Length;
                position = next + 1;
            }
            return position;
        }
    }

    public class LineCollection
    {
        private readonly Scintilla scintilla;

        public LineCollection(Scintilla scintilla)
        {
            this.scintilla = scintilla;
        }

        public int Count
        {
            get { return scintilla.LineFromPosition(scintilla.TextLength) + 1; }
        }

        public Line this[int index]
        {
            get { return new Line(scintilla, index); }
        }
    }
}
