// Stand-in for ScintillaNET (placeholder until the Editor issue).
using System;
using System.Windows.Forms;

namespace ScintillaNET
{
    public class Scintilla : TextBox
    {
    }

    public class Line
    {
        public int Position => throw new NotImplementedException();
        public int Indentation => throw new NotImplementedException();
        public int EndPosition => throw new NotImplementedException();
        public int Index => throw new NotImplementedException();
    }
}
