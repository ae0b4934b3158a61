// Stand-in for the calltip window of ScintillaNET: a small borderless label that shows the
// calltip text with its highlighted range drawn in another colour.
using System.Drawing;
using System.Windows.Forms;

namespace ScintillaNET
{
    public class CallTip : Label
    {
        public CallTip()
        {
            AutoSize = true;
            Visible = false;
            BackColor = SystemColors.Info;
            ForeColor = SystemColors.InfoText;
            Padding = new Padding(3);
        }

        public int HighlightStart { get; private set; }

        /// <summary>End of the highlighted range, exclusive.</summary>
        public int HighlightEnd { get; private set; }

        internal void SetHighlight(int start, int end)
        {
            HighlightStart = start;
            HighlightEnd = end;
            Invalidate();
        }

        /// <summary>Draws the text line by line, the highlighted part in blue.</summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            const TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;
            var lineStart = 0;
            var y = Padding.Top;
            foreach (var line in Text.Split('\n'))
            {
                var from = System.Math.Min(System.Math.Max(HighlightStart - lineStart, 0), line.Length);
                var to = System.Math.Min(System.Math.Max(HighlightEnd - lineStart, from), line.Length);
                var x = Padding.Left;
                foreach (var (part, color) in new[] { (line.Substring(0, from), ForeColor), (line.Substring(from, to - from), Color.Blue), (line.Substring(to), ForeColor) })
                {
                    TextRenderer.DrawText(e.Graphics, part, Font, new Point(x, y), color, flags);
                    x += TextRenderer.MeasureText(e.Graphics, part, Font, Size.Empty, flags).Width;
                }
                lineStart += line.Length + 1;
                y += Font.Height;
            }
        }
    }
}
