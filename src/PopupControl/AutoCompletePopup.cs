using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DaxscillaEditor.Configuration;
using DaxscillaEditor.Contracts;
using DaxscillaEditor.Features.AutoComplete;

namespace DaxscillaEditor.PopupControl
{
    // Placeholder until the Editor issue.
    public class AutoCompletePopup : IAutoCompletePopup
    {
        public AutoCompletePopup( Daxscilla editor ) => throw new NotImplementedException();
        public bool Visible => throw new NotImplementedException();
        public AutoCompleteItem SelectedItem => throw new NotImplementedException();
        public void FilterItems( string filter ) => throw new NotImplementedException();
        public void Show( int position, IList<AutoCompleteItem> items, string filter ) => throw new NotImplementedException();
        public void HandleKey( KeyEventArgs e ) => throw new NotImplementedException();
        public void Hide() => throw new NotImplementedException();
    }

    public static class AutoCompletePopupHelper
    {
        public static bool FilterItem( AutoCompleteItem item, string filter, AutoCompleteFilterMode mode ) => throw new NotImplementedException();
    }
}
