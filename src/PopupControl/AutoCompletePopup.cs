using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DaxscillaEditor.Configuration;
using DaxscillaEditor.Contracts;
using DaxscillaEditor.Features.AutoComplete;

namespace DaxscillaEditor.PopupControl
{
    /// <summary>
    /// The auto-complete list: a list box inside the editor, under the caret, with the selected
    /// item's details beside it. It hands the focus straight back to the editor, so the keys keep
    /// going to the editor and the manager.
    /// </summary>
    public class AutoCompletePopup : IAutoCompletePopup
    {
        private readonly Daxscilla editor;
        private readonly ListBox listBox;
        private readonly Label details;
        private List<AutoCompleteItem> items = new List<AutoCompleteItem>();
        private volatile bool visible;

        public AutoCompletePopup( Daxscilla editor )
        {
            this.editor = editor;
            listBox = new ListBox
            {
                Visible = false,
                TabStop = false,
                IntegralHeight = false,
                Size = new Size( 320, 160 ),
                DisplayMember = nameof( AutoCompleteItem.DisplayText )
            };
            details = new Label
            {
                Visible = false,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = SystemColors.Info,
                ForeColor = SystemColors.InfoText,
                Padding = new Padding( 3 )
            };
            listBox.GotFocus += ( s, e ) => editor.Focus();
            listBox.SelectedIndexChanged += ( s, e ) => ShowDetails();
            listBox.DoubleClick += ( s, e ) =>
            {
                if (SelectedItem != null)
                {
                    editor.AutoComplete( SelectedItem );
                }
            };
            editor.Controls.Add( listBox );
            editor.Controls.Add( details );
        }

        /// <summary>Whether the popup is shown, whether or not the editor itself is on screen.</summary>
        public bool Visible => visible;

        public AutoCompleteItem SelectedItem => listBox.SelectedItem as AutoCompleteItem;

        /// <summary>
        /// Lists the items by priority, then order text, under the given position; stays hidden
        /// when no item survives the filter.
        /// </summary>
        public void Show( int position, IList<AutoCompleteItem> items, string filter )
        {
            this.items = items.OrderBy( i => i.Priority ).ThenBy( i => i.OrderText, StringComparer.OrdinalIgnoreCase ).ToList();
            FilterItems( filter );

            if (listBox.Items.Count == 0)
            {
                Hide();
                return;
            }

            var x = editor.PointXFromPosition( position );
            var y = editor.PointYFromPosition( position ) + editor.Font.Height + 2;

            // Above the line when there is no room below it.
            if (y + listBox.Height > editor.ClientSize.Height && y - editor.Font.Height - listBox.Height >= 0)
            {
                y -= editor.Font.Height + 2 + listBox.Height;
            }

            listBox.Location = new Point( x, y );
            listBox.Visible = true;
            listBox.BringToFront();
            visible = true;
            ShowDetails();
        }

        /// <summary>The selected item's title, data type and description, beside the list.</summary>
        private void ShowDetails()
        {
            var item = SelectedItem;
            details.Text = item == null ? "" : string.Join( "\n", new[] { item.TooltipTitle, item.AdditionalDisplayText, item.TooltipDescription }.Where( t => !string.IsNullOrEmpty( t ) ) );
            details.Size = TextRenderer.MeasureText( details.Text, details.Font, new Size( 320, 0 ), TextFormatFlags.WordBreak ) + new Size( 10, 10 );
            details.Location = new Point( listBox.Right + details.Width > editor.ClientSize.Width ? Math.Max( 0, listBox.Left - details.Width ) : listBox.Right, listBox.Top );
            details.Visible = visible && details.Text != "";
            details.BringToFront();
        }

        public void FilterItems( string filter )
        {
            var shown = items.Where( i => AutoCompletePopupHelper.FilterItem( i, filter, editor.Settings.AutoCompleteFilterMode ) ).ToArray();

            listBox.BeginUpdate();
            listBox.Items.Clear();
            listBox.Items.AddRange( shown );
            listBox.EndUpdate();
            listBox.SelectedItem = GetPreselectedItem( shown, filter );
        }

        /// <summary>
        /// The item last chosen for this filter, else the most chosen one, else the item marked
        /// DefaultSelect, else the first.
        /// </summary>
        private AutoCompleteItem GetPreselectedItem( AutoCompleteItem[] shown, string filter )
        {
            if (editor.Settings.PreselectFromPastUsage)
            {
                if (!string.IsNullOrEmpty( filter ) && AutoCompleteManager.sessionSearchItemMap.TryGetValue( filter, out var displayText ) && shown.Any( i => i.DisplayText == displayText ))
                {
                    return shown.First( i => i.DisplayText == displayText );
                }

                var scored = shown.Where( i => AutoCompleteManager.sessionItemScoreMap.ContainsKey( i.DisplayText ?? "" ) ).ToArray();

                if (scored.Length > 0)
                {
                    return scored.OrderByDescending( i => AutoCompleteManager.sessionItemScoreMap[i.DisplayText] ).First();
                }
            }

            return shown.FirstOrDefault( i => i.DefaultSelect ) ?? shown.FirstOrDefault();
        }

        /// <summary>Up and Down move the selection by one item, PageUp and PageDown by a page.</summary>
        public void HandleKey( KeyEventArgs e )
        {
            var page = Math.Max( 1, listBox.ClientSize.Height / listBox.ItemHeight );
            var step = e.KeyCode == Keys.Up ? -1 : e.KeyCode == Keys.Down ? 1 : e.KeyCode == Keys.Prior ? -page : e.KeyCode == Keys.Next ? page : 0;

            if (listBox.Items.Count > 0 && step != 0)
            {
                listBox.SelectedIndex = Math.Max( 0, Math.Min( listBox.Items.Count - 1, listBox.SelectedIndex + step ) );
            }
        }

        public void Hide()
        {
            visible = false;
            listBox.Visible = false;
            details.Visible = false;
        }
    }

    public static class AutoCompletePopupHelper
    {
        /// <summary>
        /// Matches the filter against the start (or, in Contains mode, anywhere) of the display or
        /// order text, ignoring case and single quotes, so a quoted table name matches whether the
        /// item shows it quoted or not; an empty filter keeps every item.
        /// </summary>
        public static bool FilterItem( AutoCompleteItem item, string filter, AutoCompleteFilterMode mode )
        {
            if (string.IsNullOrEmpty( filter ))
            {
                return true;
            }

            filter = filter.Replace( "'", "" );
            return new[] { item.DisplayText, item.OrderText }.Select( t => ( t ?? "" ).Replace( "'", "" ) ).Any( text =>
                mode == AutoCompleteFilterMode.Contains
                    ? text.IndexOf( filter, StringComparison.OrdinalIgnoreCase ) >= 0
                    : text.StartsWith( filter, StringComparison.OrdinalIgnoreCase ) );
        }
    }
}
