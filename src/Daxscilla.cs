namespace DaxscillaEditor
{
    // Placeholder until the Editor issue.
    public class Daxscilla : ScintillaNET.Scintilla
    {
    }
}
