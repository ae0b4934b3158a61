using Microsoft.AnalysisServices.Tabular;

namespace DaxscillaEditor
{
    using DaxscillaEditor.Contracts;

    /// <summary>
    /// What the host edits: the model object whose expression is in the editor, and whether that
    /// expression must be a table.
    /// </summary>
    public class DaxObject : IDaxEditorObject
    {
        public DaxObject( MetadataObject tomObject, bool expectsTable = false )
        {
            TomObject = tomObject;
            ExpectsTable = expectsTable;
        }

        public MetadataObject TomObject { get; }
        public bool ExpectsTable { get; }
    }
}
