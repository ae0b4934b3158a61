/*
 * Declares the options that drive formatting, auto-format and auto-complete. They appear as three
 * read-only interfaces plus one class with setters that implements all three and supplies
 * defaults. A consumer can take just the interface for its own area, while a single
 * DaxEditorSettings instance serves all three.
 */
namespace DaxscillaEditor.Configuration
{
    public enum AutoCompleteMode
    {
        /// <summary>The popup opens as soon as a new word can start.</summary>
        NewWord,
        /// <summary>After an opener the popup waits for whitespace or a '.'.</summary>
        AfterWhitespace
    }

    public enum AutoCompleteFilterMode
    {
        StartsWith,
        Contains
    }

    public enum KpiAutoCompleteMode
    {
        AllDefinedExpressions,
        AllKpis,
        AllMeasures
    }

    /// <summary>
    /// Getters only: DaxEditorSettings is the one implementation shown, so values change through
    /// its setters while readers see this narrower view.
    /// </summary>
    public interface IDaxFormattingOptions
    {
        bool UseTabs { get; }
        int IndentWidth { get; }
        bool SpaceAfterFunction { get; }
        bool ParenthesisSpacing { get; }
        bool AutoQuoteTables { get; }
    }

    public interface IAutoFormatSettings
    {
        bool CorrectKeywordFunctionCasing { get; }
        bool CorrectObjectCasing { get; }
        bool FixQualifiers { get; }
        bool AutoFormatOnClose { get; }
        bool AutoIndentNewline { get; }
    }

    public interface IAutoCompleteSettings
    {
        bool ShowAutoComplete { get; }
        AutoCompleteMode AutoCompleteMode { get; }
        bool AutoCompleteHandleDelete { get; }
        AutoCompleteFilterMode AutoCompleteFilterMode { get; }
        bool AsyncAutoCompleteParsing { get; }
        KpiAutoCompleteMode KpiAutoCompleteMode { get; }
        bool ShowNotRecommendedFunctions { get; }
        bool PreselectFromPastUsage { get; }
    }

    /// <summary>
    /// The editor's settings: every feature on, four-space indents, no spaces added around
    /// parentheses.
    /// </summary>
    public class DaxEditorSettings : IDaxFormattingOptions, IAutoFormatSettings, IAutoCompleteSettings
    {
        /// <summary>
        /// Formatting defaults leave UseTabs, SpaceAfterFunction, ParenthesisSpacing and
        /// AutoQuoteTables all false, so indents use spaces.
        /// </summary>
        public bool UseTabs { get; set; }
        /// <summary>
        /// Defaults to 4. There is no range check, so a zero or negative value is passed on
        /// unchanged to whatever reads it.
        /// </summary>
        public int IndentWidth { get; set; } = 4;
        public bool SpaceAfterFunction { get; set; }
        public bool ParenthesisSpacing { get; set; }
        public bool AutoQuoteTables { get; set; }

        /// <summary>
        /// All five auto-format switches default to true.
        /// </summary>
        public bool CorrectKeywordFunctionCasing { get; set; } = true;
        public bool CorrectObjectCasing { get; set; } = true;
        public bool FixQualifiers { get; set; } = true;
        public bool AutoFormatOnClose { get; set; } = true;
        public bool AutoIndentNewline { get; set; } = true;

        /// <summary>
        /// Every boolean auto-complete switch in this group defaults to true.
        /// </summary>
        public bool ShowAutoComplete { get; set; } = true;
        /// <summary>
        /// The popup mode defaults to NewWord, filtering to StartsWith, and KPI suggestions to
        /// AllDefinedExpressions.
        /// </summary>
        public AutoCompleteMode AutoCompleteMode { get; set; } = AutoCompleteMode.NewWord;
        public bool AutoCompleteHandleDelete { get; set; } = true;
        public AutoCompleteFilterMode AutoCompleteFilterMode { get; set; } = AutoCompleteFilterMode.StartsWith;
        public bool AsyncAutoCompleteParsing { get; set; } = true;
        public KpiAutoCompleteMode KpiAutoCompleteMode { get; set; } = KpiAutoCompleteMode.AllDefinedExpressions;
        public bool ShowNotRecommendedFunctions { get; set; } = true;
        public bool PreselectFromPastUsage { get; set; } = true;
    }
}
