/*
 * Defines the auto-complete item and its kinds, a text-based equality comparer for items, and
 * helpers that build keyword items from lexer token types or literal strings. The static keyword
 * lists on AutoCompleteItem all go through FixedAutoCompleteItems. Each list therefore yields
 * Keyword items at priority 1 whose display, replace and order texts are the same.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dax.Analyzer.Parser;

namespace DaxscillaEditor.Features.AutoComplete
{
    public enum AutoCompleteItemType
    {
        Keyword,
        Function,
        Table,
        Column,
        Measure,
        KPI,
        Variable
    }

    internal enum State
    {
        Hidden,
        Visible,
        Filtering
    }

    /// <summary>
    /// What an item inserts when it decides that at completion time; anchor and caret are offsets
    /// from where the replacement starts.
    /// </summary>
    public class AutoCompleteInsertionDetails
    {
        public string ReplaceText { get; set; }
        public int AfterInsertionAnchor { get; set; }
        public int AfterInsertionCaret { get; set; }
    }

    public class AutoCompleteItem
    {
        public string DisplayText { get; set; }
        public string AdditionalDisplayText { get; set; }
        public string ReplaceText { get; set; }
        /// <summary>
        /// FixedAutoCompleteItems sets this equal to DisplayText.
        /// </summary>
        public string OrderText { get; set; }
        public AutoCompleteItemType ItemType { get; set; }
        public int Priority { get; set; }
        public string TooltipTitle { get; set; }
        public string TooltipDescription { get; set; }
        public object Tag { get; set; }
        public bool DefaultSelect { get; set; }

        /// <summary>
        /// Selection after insertion, counted from the replacement start; a negative value counts
        /// back from the end of the inserted text.
        /// </summary>
        public int AfterInsertionAnchor { get; set; }
        public int AfterInsertionCaret { get; set; }
        public Func<AutoCompleteItem, AutoCompleteInsertionDetails> Insertion { get; set; }

        /// <summary>
        /// The numbers are lexer token types. Every read of these properties builds new item
        /// objects, so changing an item taken from one read leaves later reads untouched.
        /// </summary>
        public static IEnumerable<AutoCompleteItem> OrderKeywords => Keywords( 363, 364 );
        public static IEnumerable<AutoCompleteItem> TiesKeywords => Keywords( 365, 366 );
        public static IEnumerable<AutoCompleteItem> TimeIntervalKeywords => Keywords( 79, 167, 207, 296 );
        public static IEnumerable<AutoCompleteItem> DataTypeKeywords => Keywords( 367, 368, 369, 370, 66, 371 );
        public static IEnumerable<AutoCompleteItem> PathTypeKeywords => Keywords( 367, 377 );
        public static IEnumerable<AutoCompleteItem> CrossFilterDirectionKeywords => Keywords( 372, 373, 374, 375, 376 );
        public static IEnumerable<AutoCompleteItem> LogicalKeywords => Keywords( 274, 100 );
        /// <summary>
        /// Values items display and insert the literal text itself: "4" shows 4 and inserts 4. They
        /// are still typed as Keyword.
        /// </summary>
        public static IEnumerable<AutoCompleteItem> FrequencyKeywords => Values( "1", "2", "4" );
        public static IEnumerable<AutoCompleteItem> Basis => Values( "0", "1", "2", "3", "4" );

        private static IEnumerable<AutoCompleteItem> Keywords( params int[] tokenTypes )
        {
            // ToList runs the selection at once, so every item exists before the list is returned.
            return tokenTypes.Select( t => FixedAutoCompleteItems.GetKeywordItem( t, 1 ) ).ToList();
        }

        private static IEnumerable<AutoCompleteItem> Values( params string[] values )
        {
            return values.Select( v => FixedAutoCompleteItems.GetKeywordItem( v, v, 1 ) ).ToList();
        }
    }

    public class AutoCompleteItemTextComparer : IEqualityComparer<AutoCompleteItem>
    {
        public static AutoCompleteItemTextComparer Instance { get; } = new AutoCompleteItemTextComparer();

        /// <summary>
        /// Items are equal when both DisplayText and ReplaceText match, whatever their type,
        /// priority or tag. A keyword and a function with the same texts therefore count as one. A
        /// null x throws when its DisplayText is read.
        /// </summary>
        public bool Equals( AutoCompleteItem x, AutoCompleteItem y )
        {
            return x.DisplayText == y.DisplayText && x.ReplaceText == y.ReplaceText;
        }

        /// <summary>
        /// Hashes DisplayText only. This agrees with Equals, since equal items share it. A null
        /// DisplayText hashes as the empty string instead of throwing.
        /// </summary>
        public int GetHashCode( AutoCompleteItem obj )
        {
            return (obj.DisplayText ?? "").GetHashCode();
        }
    }

    public static class FixedAutoCompleteItems
    {
        /// <summary>An item for a keyword or function token, with the lexer's text for it.</summary>
        public static AutoCompleteItem GetKeywordItem( int tokenType, int priority )
        {
            // DaxLexer.GetKeywordText supplies the text, which is used for both display and
            // insertion.
            var text = DaxLexer.GetKeywordText( tokenType );
            return GetKeywordItem( text, text, priority );
        }

        /// <summary>
        /// Copies displayText into OrderText and TooltipTitle, so keyword items sort by what they
        /// show and carry no tooltip description.
        /// </summary>
        public static AutoCompleteItem GetKeywordItem( string displayText, string replaceText, int priority )
        {
            return new AutoCompleteItem
            {
                DisplayText = displayText,
                ReplaceText = replaceText,
                OrderText = displayText,
                ItemType = AutoCompleteItemType.Keyword,
                Priority = priority,
                TooltipTitle = displayText
            };
        }
    }
}
