/*
 * Drives DAX auto-completion in the editor. Editor events (key down, character added, UI update,
 * delete) feed DetermineState, which reads the tokens around the caret and a three-way state taken
 * from isVisible and filterString, then decides whether to open, filter or close the popup.
 * Opening goes through StartAutoCompleteAsync, which builds a text snapshot up to the caret with
 * closing brackets appended. StartAutoComplete then runs semantic analysis, on a worker task if
 * the settings ask for it, and DetermineItemsAndShow collects candidates by edit mode, context and
 * expected parameter type. ShowAutoCompleteInternal removes duplicates and marshals the popup onto
 * the editor thread, and Complete replaces the text from replaceFrom to the caret. The fields
 * replaceFrom, filterString, items and asyncOpInProgress are shared across all these steps.
 */
using System;
using System.Windows.Forms;
using Microsoft.AnalysisServices.Tabular;
using Dax.Analyzer;
using Dax.Analyzer.Ast;
using Dax.Analyzer.Ast.Visitor;
using Dax.Analyzer.Parser;
using Dax.Analyzer.Util;
using Antlr4.Runtime;
using System.Collections.Generic;
using System.Linq;
using DaxscillaEditor.PopupControl;
using DaxscillaEditor;
using DaxscillaEditor.Contracts;
using DaxscillaEditor.Configuration;
using DaxscillaEditor.Features.Calltips;
using DaxscillaEditor.Utilities;

namespace DaxscillaEditor.Features.AutoComplete
{
	/// <summary>Provides auto-complete facilities</summary>
	public partial class AutoCompleteManager : IAutoCompleteManager
	{
		private readonly IAutoCompleteEditor editor;
		private readonly IAutoCompleteSettings settings;
		private readonly IDaxFormattingOptions formatOptions;
		/// <summary>
		/// Snapshot of the editor's model, refreshed on every DetermineState; all item builders
		/// read model objects from it.
		/// </summary>
		private Microsoft.AnalysisServices.Tabular.Model model;
		/// <summary>
		/// Caret position captured by DetermineState and HandleDelete. IsSearchToken and
		/// IsAutoCompleteOpener compare token ranges with it, so it must be refreshed before they
		/// run.
		/// </summary>
		private int pos;
		/// <summary>
		/// Text from replaceFrom to the end of the token being typed. An empty value with a visible
		/// popup means Visible, and a non-empty value means Filtering.
		/// </summary>
		private string filterString = "";
		private IAutoCompletePopup popup;
		/// <summary>
		/// Calltip for the caret, captured in StartAutoCompleteAsync before analysis may move to
		/// another thread. Close sets it back to null.
		/// </summary>
		private CalltipInfo calltipInfo;
		/// <summary>
		/// Start offset of the text Complete replaces; it is either the caret or the start of the
		/// token being typed. It is set to -1 after a completion. HandleUpdateUI keeps the popup
		/// open only while the caret stays between this offset and the end of lastNonWsToken.
		/// </summary>
		private int replaceFrom;
		/// <summary>
		/// Set from showPopup when analysis starts and cleared by Close. ShowAutoCompleteInternal
		/// shows nothing unless it is still true.
		/// </summary>
		private bool isVisible;
		/// <summary>
		/// Raised while Complete inserts text, so that the editor events the insertion raises are
		/// ignored.
		/// </summary>
		private bool suspendAutoComplete;
		/// <summary>
		/// Last token before the caret that is not whitespace. It starts as the NotFoundToken
		/// sentinel, so HandleUpdateUI can read StopIndex before the first DetermineState.
		/// </summary>
		private Antlr4.Runtime.IToken lastNonWsToken;
		/// <summary>
		/// The token before lastNonWsToken when the caret touches that token; otherwise
		/// lastNonWsToken itself. It also starts as the sentinel.
		/// </summary>
		private Antlr4.Runtime.IToken prevNonWsToken;
		private IReadOnlyList<Antlr4.Runtime.IToken> tokens = new List<Antlr4.Runtime.IToken>();
		/// <summary>
		/// Candidates rebuilt by DetermineItemsAndShow. Readers lock it, because it may be filled
		/// on a worker task.
		/// </summary>
		private List<AutoCompleteItem> items = new List<AutoCompleteItem>();
		/// <summary>
		/// Stops a second analysis from starting while one is running. It is reset in
		/// StartAutoComplete's finally block.
		/// </summary>
		private bool asyncOpInProgress;
		/// <summary>
		/// Root query node in Query mode, otherwise null. When set, table, column and measure
		/// lookups also include declarations scoped to the query.
		/// </summary>
		private QueryNode queryNode;

		/// <summary>
		/// Appended at the caret when completion opens after an opener, so the parser finds a
		/// literal there. IsOn treats a literal with exactly this value as the caret position.
		/// </summary>
		const string placeHolder = "156705679";

		/// <summary>
		/// Static and case-insensitive, so it is shared by every manager in the process. It counts
		/// how often each display text has been completed.
		/// </summary>
		internal static Dictionary<string, int> sessionItemScoreMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Maps the filter string typed before a completion to the display text of the item that
		/// was chosen.
		/// </summary>
		internal static Dictionary<string, string> sessionSearchItemMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public event EventHandler Closed;

		/// <summary>
		/// Both token fields get the sentinel so that comparisons against StopIndex work before any
		/// state has been computed.
		/// </summary>
		internal AutoCompleteManager(IAutoCompleteEditor editor, IAutoCompleteSettings settings, IDaxFormattingOptions formatOptions)
		{
			this.editor = editor;
			this.settings = settings;
			this.formatOptions = formatOptions;
			this.lastNonWsToken = DaxParserHelper.NotFoundToken.Instance;
			this.prevNonWsToken = DaxParserHelper.NotFoundToken.Instance;
		}

		/// <summary>
		/// Lets a caller inject the popup. Otherwise the Popup getter creates one on first use.
		/// </summary>
		internal AutoCompleteManager(IAutoCompleteEditor editor, IAutoCompleteSettings settings, IDaxFormattingOptions formatOptions, IAutoCompletePopup popup)
			: this(editor, settings, formatOptions)
		{
			this.popup = popup;
		}

		/// <summary><see cref="IAutoCompleteManager.HandleEditorKeyDown"/></summary>
		public void HandleEditorKeyDown(object sender, KeyEventArgs e)
		{
			// When InternalKeyDown consumes a key, both flags are set so the editor does not also
			// act on it; without them, Tab or Return would also reach the editor.
			if (InternalKeyDown(e))
			{
				e.Handled = true;
				e.SuppressKeyPress = true;
			}
		}

		/// <summary><see cref="IAutoCompleteManager.Popup"/></summary>
		public IAutoCompletePopup Popup
		{
			get
			{
				if (this.popup == null)
				{
					// Lazily created with the editor cast to Daxscilla. A popup assigned through
					// the constructor or the setter is used as is.
					this.popup = new AutoCompletePopup(this.editor as Daxscilla);
				}
				return popup;
			}
			set
			{
				this.popup = value;
			}
		}

		private State State
		{
			get
			{
				// Hidden when not visible; Visible when visible with an empty filter; Filtering
				// when visible with a non-empty filter.
				return isVisible ? filterString == "" ? State.Visible : State.Filtering : State.Hidden;
			}
		}

		/// <summary><see cref="IAutoCompleteManager.HandleEditorCharAdded"/></summary>
		public void HandleEditorCharAdded(char addedChar)
		{
			// Characters inserted by Complete itself come through here while the flag is raised
			// and are skipped.
			if (suspendAutoComplete)
				return;
			DetermineState(addedChar, false);
		}

		/// <summary><see cref="IAutoCompleteManager.HandleUpdateUI"/></summary>
		public void HandleUpdateUI(UpdateChange updateChange)
		{
			if (suspendAutoComplete)
				return;

			// The popup stays while the caret is inside [replaceFrom, lastNonWsToken.StopIndex +
			// 1]. For example, with replaceFrom = 10 and StopIndex = 14, positions 10 to 15 keep
			// it, and moving to 9 or 16 closes it.
			if (editor.Position >= replaceFrom && editor.Position <= lastNonWsToken.StopIndex + 1)
				return;

			Close();
		}

		private void DetermineState(char addedChar, bool forceShow)
		{
			Log($"DetermineState. addedChar={addedChar}, forceShow={forceShow}, orgState={State}");

			// Every state decision starts by refreshing model, caret and tokens from the editor,
			// because the item builders and token tests all read these fields.
			model = editor.Model;
			pos = editor.Position;
			tokens = editor.Tokens;
			lastNonWsToken = DaxParserHelper.GetNonWsTokenBefore(tokens, pos);
			// If the caret touches or sits inside the last token (pos <= StopIndex + 1), the
			// context is the token before it. If whitespace separates them, the last token is the
			// context. For "SUM(Sa" with the caret at 6, "Sa" ends at 5, so 6 <= 6 and the context
			// is "(".
			prevNonWsToken = pos <= lastNonWsToken.StopIndex + 1 ? DaxParserHelper.GetPrev(lastNonWsToken, tokens) : lastNonWsToken;

			// The token after the caret decides, through CanAutoCompleteBefore, whether completion
			// may open in the Hidden state.
			var nextToken = DaxParserHelper.GetNext(lastNonWsToken, tokens);

			switch (this.State)
			{
				case State.Hidden:
					// A newline never opens the popup from Hidden, and neither does a next token
					// that CanAutoCompleteBefore rejects.
					if (!CanAutoCompleteBefore(nextToken) || addedChar == '\n')
					{
						break;
					}
					// After an opener, replacement starts at the caret with an empty filter, and
					// the analysis text gets the placeholder. Unless forced, the popup shows only
					// if the settings allow it and either the mode is NewWord or the character was
					// whitespace or '.'.
					if (IsAutoCompleteOpener(lastNonWsToken))
					{
						if (addedChar == '\n' && pos == editor.GetCurrentLine().Position)
						{
							// If coming from an opener on previous line then we rely on default indentation (copy indent of previous line)
							break;
						}
						replaceFrom = pos;
						filterString = "";
						StartAutoCompleteAsync(true, lastNonWsToken, forceShow || (settings.ShowAutoComplete && (settings.AutoCompleteMode == Configuration.AutoCompleteMode.NewWord || char.IsWhiteSpace(addedChar) || addedChar == '.')));
					}
					else if (IsSearchToken(lastNonWsToken))
					{
						// A token is being typed, so replacement starts at its first character and
						// the filter is its text so far.
						replaceFrom = lastNonWsToken.StartIndex;
						if (forceShow)
						{
							// On a forced show the filter covers the whole token even when the
							// caret is mid-token, leaving out a closing delimiter. For a quoted
							// token spanning 4 to 10 that ends in its quote, pos becomes 10.
							pos = lastNonWsToken.StopIndex + (IsQuotedRight(lastNonWsToken) ? 0 : 1);
						}
						UpdateFilterStringFromToken(replaceFrom, lastNonWsToken);
						// The token being typed is not the context, so the token before it is
						// passed as the opener.
						StartAutoCompleteAsync(false, prevNonWsToken, forceShow || settings.ShowAutoComplete);
					}
					else if (!IsAutoCompleteOpener(lastNonWsToken) && lastNonWsToken.StopIndex + 1 < pos)
					{
						if (addedChar == '\n' && pos == editor.GetCurrentLine().Position)
						{
							break;
						}
						// presumably whitespace after something we should not have ac on, like literal, operator or punctuation, so start at pos
						replaceFrom = pos;
						filterString = "";
						StartAutoCompleteAsync(false, prevNonWsToken, forceShow || settings.ShowAutoComplete);
					}
					else if (forceShow)
					{
						// A forced show at a token that matched no case above still opens,
						// analysing at that token.
						replaceFrom = pos;
						filterString = "";
						StartAutoCompleteAsync(false, lastNonWsToken, forceShow);
					}
					break;

				case State.Visible:
					// Whitespace typed after a non-keyword while the list is shown is handled
					// here.
					if (char.IsWhiteSpace(addedChar) && !lastNonWsToken.IsKeyword())
					{
						lock (items)
						{
							// If the word just ended equals some item's replace text (ignoring
							// case), that item was completed by typing. The state is closed and
							// recomputed from Hidden, to check whether the word opens a new
							// context; the break leaves the switch.
							if (items.Any(i => i.ReplaceText.EqualsI(lastNonWsToken.Text)))
							{
								// If item was selected with space already we do a re-evaluation to see if this is opener
								Close();
								DetermineState(addedChar, false);
								break;
							}
						}
						// Otherwise the existing list is shown again, starting at the caret.
						replaceFrom = pos;
						ShowAutoCompleteInternal(pos, settings.ShowAutoComplete);
					}
					else if (lastNonWsToken.IsLiteral() || DaxParserHelper.IsComment(lastNonWsToken))
					{
						// Completion never continues inside a literal or a comment.
						Close();
					}
					else if (IsSearchToken(lastNonWsToken))
					{
						FilterStringUpdate();
					}
					else if (forceShow)
					{
						ShowAutoCompleteInternal(pos, true);
					}
					else
					{
						Close();
					}
					break;

				case State.Filtering:

					// Same re-check as in the Visible state: a completed word followed by
					// whitespace restarts from Hidden.
					if (char.IsWhiteSpace(addedChar) && !lastNonWsToken.IsKeyword())
					{
						lock (items)
						{
							if (items.Any(i => i.ReplaceText.EqualsI(lastNonWsToken.Text)))
							{
								// If item was selected with space already we do a re-evaluation to see if this is opener
								Close();
								DetermineState(addedChar, false);
								break;
							}
						}
					}
					// If the filter began on a breaking keyword and a space follows it, the
					// keyword is finished. The state is closed and recomputed, so the keyword can
					// act as an opener.
					if (replaceFrom == prevNonWsToken.StartIndex && IsBreakingKeyword(prevNonWsToken) && addedChar == ' ')
					{
						Close();
						DetermineState(addedChar, false);
					}
					else if (!IsSearchToken(lastNonWsToken))
					{
						Close();
						DetermineState(addedChar, false);
					}
					else
					{
						FilterStringUpdate();
					}
					break;
			}
		}

		/// <summary>
		/// True when the token is longer than one character and its last character is the closing
		/// delimiter for its type: a quote for 397, a bracket for 398, a double quote for 396.
		/// Filters and replacements use it to stop before or after that delimiter.
		/// </summary>
		public bool IsQuotedRight(IToken token)
		{
			return token.StopIndex > token.StartIndex && ((token.Type == 397 && editor.GetCharAt(token.StopIndex) == '\'') ||
					(token.Type == 398 && editor.GetCharAt(token.StopIndex) == ']') ||
					(token.Type == 396 && editor.GetCharAt(token.StopIndex) == '"'));
		}

		/// <summary>
		/// Tokens of type 180 and 360 to 362 always break; 351 to 353 and 355 break only in DDL
		/// mode. IsSearchToken rejects every one of them.
		/// </summary>
		private bool IsBreakingKeyword(IToken token)
		{
			// Token should break token e.g. signals that should start completion from position.
			switch(token.Type)
			{
				case 180:
				case 360:
				case 361:
				case 362:
					return true;
				case 351:
				case 352:
				case 353:
				case 355:
					return this.editor.Mode == DaxEditMode.DDL;
				default:
					return false;
			}
		}

		/// <summary>
		/// For a search token, the filter is the text from replaceFrom to the token's end, leaving
		/// out a closing delimiter. With replaceFrom = 4 and an unclosed token ending at 7, the
		/// length is 7 - 4 + 1 = 4. For any other token the filter is empty.
		/// </summary>
		private void UpdateFilterStringFromToken(int replaceFrom, IToken token)
		{
			if (IsSearchToken(token))
				filterString = editor.GetTextRange(replaceFrom, token.StopIndex - replaceFrom + (IsQuotedRight(token) ? 0 : 1));
			else
				filterString = "";
		}

		private bool IsSearchToken(IToken token)
		{
			// Text tokens qualify while the caret is inside them or one character past their end.
			// Keywords, type 399, 425 or 426, and types 4 to 349 qualify up to three characters
			// past. By C# precedence, the newline and breaking-keyword checks apply only to the
			// second group.
			if ((pos >= token.StartIndex && pos <= token.StopIndex + 1 && token.IsText()) ||
				(pos >= token.StartIndex && pos <= token.StopIndex + 3 && (token.IsKeyword() || token.Type == 399 || token.Type == 425 || token.Type == 426 || (token.Type >= 4 && token.Type <= 349))) &&
				!editor.GetTextRange(token.StartIndex, pos - token.StartIndex).Contains("\n") &&
				!IsBreakingKeyword(token))
			{
				return true;
			}
			return false;
		}

		/// <summary><see cref="IAutoCompleteManager.HandleDelete"/></summary>
		public void HandleDelete(int position, string text)
		{
			// Only the Filtering state reacts to a delete. Depending on the setting, it either
			// re-tokenizes and re-filters, or closes.
			pos = editor.Position;
			if (State == State.Filtering)
			{
				if (settings.AutoCompleteHandleDelete)
				{
					editor.Tokenize();
					FilterStringUpdate();
				}
				else
				{
					Close();
				}
			}
		}

		private void FilterStringUpdate()
		{
			// Using Position - 1 picks the token that ends at the caret rather than the one after
			// it. Whitespace steps back one token.
			var token = DaxParserHelper.GetTokenAtPos(editor.Tokens, editor.Position - 1); // Get token at cursor, not after cursor
			if (token.IsWhitespace())
				token = DaxParserHelper.GetPrev(token, editor.Tokens);
			UpdateFilterStringFromToken(replaceFrom, token);
			Log("FilterStringUpdate. filterString=" + filterString);
			// Items may have arrived from a worker task while the popup was still hidden, so it is
			// shown before filtering.
			if (!Popup.Visible)
				ShowAutoCompleteInternal(replaceFrom, settings.ShowAutoComplete);
			lock (items)
			{
				// The popup stays only if at least one item passes the filter under the configured
				// filter mode; otherwise it closes. The lock guards against a worker task
				// rebuilding items.
				if (items.Any(i => PopupControl.AutoCompletePopupHelper.FilterItem(i, filterString, settings.AutoCompleteFilterMode)))
					Popup.FilterItems(filterString);
				else
					Close();
			}
		}

		private void StartAutoCompleteAsync(bool insertPlaceholderAtCursor, IToken opener, bool showPopup)
		{
			Log($"ShowAutoCompleteAsync. InsertPlaceholderAtCursor={insertPlaceholderAtCursor}, opener={opener.Text}, showPopup={showPopup}");
			// A request that arrives while an analysis is running is dropped, not queued.
			if (asyncOpInProgress)
				return;
			asyncOpInProgress = true;

			// If the operation is run asynchronously the cursor can have moved before the query is returned so
			// fake the query by adding token at the caret that is empty
			var closingTokens = new Stack<char>();
			foreach (var t in tokens.TakeWhile(t => t.StartIndex < pos))
			{
				if (t.Type == 402)
				{
					closingTokens.Push(')');
				}
				else if (t.Type == 400)
				{
					closingTokens.Push('}');
				}
				else if (t.Type == 397 && t.StartIndex == t.StopIndex)
				{
					closingTokens.Push('\'');
				}
				else if (t.Type == 403 && closingTokens.Count > 0 && closingTokens.Peek() == ')')
				{
					closingTokens.Pop();
				}
				else if (t.Type == 401 && closingTokens.Count > 0 && closingTokens.Peek() == '}')
				{
					closingTokens.Pop();
				}
			}
			// Stack.ToArray returns pop order, so the innermost closer comes first. An open '{'
			// followed by an open '(' yields ")}", and the parser sees a balanced expression
			// ending at the caret.
			var daxToAnalyze = editor.GetTextRange(0, pos) + (insertPlaceholderAtCursor ? placeHolder : "") + new string(closingTokens.ToArray());
			// The caret is copied into a local so that the possibly asynchronous analysis uses
			// this exact position even if pos changes later.
			var position = pos;

			// Read on the calling thread, before any Task.Run, because it asks the editor.
			calltipInfo = editor.GetParameterCalltipInfo();

			// On the worker path, the items and the fields are written off the UI thread. The
			// popup is later shown through BeginInvoke.
			if (settings.AsyncAutoCompleteParsing)
				System.Threading.Tasks.Task.Run(() => StartAutoComplete(daxToAnalyze, opener, position, showPopup));
			else
				StartAutoComplete(daxToAnalyze, opener, position, showPopup);
		}

		private void StartAutoComplete(string dax, IToken opener, int position, bool showPopup)
		{
			// Set before analysis, so ShowAutoCompleteInternal and the state checks see it as
			// open. When showPopup is false, no analysis runs at all.
			isVisible = showPopup;
			try
			{
				if (showPopup)
				{
					var semanticTree = editor.GetSemanticAnalysis(dax);
					// For an opener of type 422, or for a non-opener context token, the node is
					// taken at the token's end. For any other opener it is taken at the caret,
					// where the placeholder sits.
					var analyzePos = (opener.Type == 422 || !IsAutoCompleteOpener(opener)) ? opener.StopIndex : position;
					var node = semanticTree.SemanticTree.GetNodeAtPos(analyzePos);

					// A resolved variable reference at that node restarts replacement at the caret
					// with an empty filter.
					if (node is VariableRefNode vrn && vrn.Variable != null)
					{
						replaceFrom = position;
						filterString = "";
					}

					lock (items)
					{
						// Set under the lock before items are built, because the lookups for
						// query-scoped tables and columns read it.
						queryNode = editor.Mode == DaxEditMode.Query ? semanticTree.SemanticTree as QueryNode : null;
						DetermineItemsAndShow(node, opener, position, showPopup);
					}
				}
			}
			finally { asyncOpInProgress = false; }
		}

		/// <summary>
		/// The middle test is true for any token whose type is not 355 or 361. Those two block
		/// completion only when they start at or before the caret; EOF (-1), operators and tokens
		/// after the caret never block.
		/// </summary>
		private bool CanAutoCompleteBefore(IToken token)
		{
			return token.Type == -1 || token.IsOperator() || (token.Type != 355 && token.Type != 361) || token.StartIndex > pos;
		}

		private bool IsAutoCompleteOpener(IToken token)
		{
			// EOF (-1) and operators always open completion, as do types 400, 402, 404 and 422.
			if (token.Type == -1 || token.IsOperator())
				return true;

			switch (token.Type)
			{
				case 400:
				case 402:
				case 404:
				case 422:
					return true;
				case 351:
				case 352:
				case 353:
				case 354:
				case 355:
				case 360:
					// These keywords open completion only once at least one character, such as a
					// typed space, separates them from the caret. With StopIndex = 5, pos 6 is not
					// an opener and pos 7 is.
					return token.StopIndex + 1 < pos;
				default:
					return false;
			}
		}

		private bool HasBefore(Func<IToken, bool> criteria)
		{
			// True if any non-ignored token starting before replaceFrom matches. It is used to
			// learn which keywords already occur earlier in the text.
			return tokens.Where(t => !t.IsIgnored()).TakeWhile(t => t.StartIndex < replaceFrom).Any(criteria);
		}

		/// <summary><see cref="IAutoCompleteManager.ShowAutoComplete"/></summary>
		public void ShowAutoComplete()
		{
			Log("ShowAutoComplete()");
			DetermineState('a', true);
		}

		private ParamType DetermineExpectedParamTypesFromCalltip(CalltipInfo calltip)
		{
			// Without a current parameter there is nothing to suggest.
			if (calltip.Parameter == null || calltip.ParameterIndex < 0)
				return ParamType.None;

			ParamType combinedParameterTypes = ParamType.None;
			foreach (var alt in calltip.SyntaxAlternatives)
			{
				// The types of every syntax alternative are combined with OR. Each alternative's
				// own parameter name is used when present, otherwise the calltip's. A (function,
				// parameter) pair missing from the map throws NotImplementedException.
				if (!DaxMetadata.ParameterNameToTypeMap.TryGetValue((calltip.Function.Name, alt.Parameter?.Name ?? calltip.Parameter.Name), out var parameterTypes))
					throw new NotImplementedException($"Unknown parameter '{alt.Parameter?.Name ?? calltip.Parameter.Name}' on function '{calltip.Function.Name}'");
				combinedParameterTypes = combinedParameterTypes | parameterTypes;
			}
			return combinedParameterTypes;
		}

		private ParamType ExpressionType()
		{
			// Object mode expects a table or a plain expression, depending on the edited object.
			// Query mode expects a table, and other modes accept Any.
			return editor.Mode == DaxEditMode.Object 
				? (editor.Object?.ExpectsTable == true ? ParamType.Table : ParamType.Expression)
				: editor.Mode == DaxEditMode.Query ? ParamType.Table : ParamType.Any;
		}

		/// <summary>
		/// True when the node or any of its ancestors is a T.
		/// </summary>
		private static bool IsIn<T>(DaxBaseNode node) => (node is T) || node.HasAncestor<T>();
		/// <summary>
		/// True when the node is a T, or when it is the placeholder literal or an error node other
		/// than a function and its direct parent is a T.
		/// </summary>
		private static bool IsOn<T>(DaxBaseNode node) => (node is T) || (((node is LiteralNode ln && ln.Value == placeHolder) || (node.HasError && !(node is FunctionNode))) && node.Parent is T);

		private ParamType DetermineExpectedParamTypes(DaxBaseNode node, Antlr4.Runtime.IToken openerToken, CalltipInfo calltip = null)
		{
			// Checks run in order and the first match wins. An opener of type 362 always expects a
			// table.
			if (openerToken.Type == 362)
				return ParamType.Table;

			if (openerToken.IsOneOf(-1, 360, 355))
			{
				// Show expression types for the context.
				if (calltip == null)
				{
					// With no calltip, a 360 opener inside a table constructor expects an
					// expression; otherwise the edit mode decides.
					if (openerToken.Type == 360 && node.HasAncestor<TableConstructorNode>())
						return ParamType.Expression;
					return ExpressionType();
				}

				if (calltip.ParameterIndex >= 0)
					return DetermineExpectedParamTypesFromCalltip(calltip);
				return ParamType.None;
			}

			if (openerToken.Type == 413)
			{
				// For a 413 opener, the code looks back at the name before it. If that name is 399
				// preceded by 361, the result is ExpressionWithTableOrColumn. If it is 399 or 397
				// preceded by 353, the result is Table. Otherwise 413 falls into the 405 to 421
				// range below and yields Expression.
				var nameToken = DaxParserHelper.GetPrev(openerToken, this.tokens);
				if (nameToken.Type == 399 && DaxParserHelper.GetPrev(nameToken, this.tokens).Type == 361)
				{
					return ParamType.ExpressionWithTableOrColumn;
				}

				if (nameToken.Type == 399 || nameToken.Type == 397)
				{
					if (DaxParserHelper.GetPrev(nameToken, this.tokens).Type == 353)
						return ParamType.Table;
				}
			}

			if ((openerToken.Type >= 405 && openerToken.Type <= 421) || openerToken.Type == 180)
				return ParamType.Expression;

			if (openerToken.Type == 422 || openerToken.Type == 404 || openerToken.Type == 402)
			{
				// Types 422, 404 and 402 take the calltip's parameter types when a parameter is
				// known, and Expression otherwise.
				if (calltip == null || calltip.ParameterIndex == -1)
					return ParamType.Expression;
				return DetermineExpectedParamTypesFromCalltip(calltip);
			}

			return ParamType.None;
		}

		#region Autocomplete item creation
		private IEnumerable<AutoCompleteItem> GetACItemsForFilter(DaxBaseNode node)
		{
			// Column candidates come first. With no predicate columns, every model column is
			// offered. If several predicate columns are allowed, the columns of the first
			// predicate column's table are offered. Otherwise only that single column is offered.
			if (node.EvaluationRule.ScalarPredicateColumns.Count == 0)
				foreach (var i in GetACItemsForColumns(model.Columns(), -2)) yield return i;
			else if (node.EvaluationRule.AllowMultipleColumnPredicates)
				foreach (var i in GetACItemsForColumns(node.EvaluationRule.ScalarPredicateColumns[0].Table.Columns, -2)) yield return i;
			else
				yield return GetACItemForColumn(node.EvaluationRule.ScalarPredicateColumns[0], 2);

			// Filter arguments offering also variables and functions
			if (node.Result.IsFilterArgument && node.Parent.EvaluationRule.Type != EvaluationRuleType.ScalarPredicate)
			{
				foreach (var i in GetACItemsForVariables(node, ResultType.Table, 0)) yield return i;
				foreach (var i in GetACItemsForFunctions(4, DaxMetadata.Functions.Values.Where(DaxMetadata.IsFilterFunction))) yield return i;
				foreach (var i in GetACItemsForTables(5)) yield return i;
			}

			var parentBinary = node.Parent as BinaryNode;
			if (parentBinary != null && parentBinary.Operator.IsComparison())
			{
				// Compare scalar predicate filters based on type of scalar value
				if ((parentBinary.Left == node ? parentBinary.Right : parentBinary.Left).Result.DataType.IsDateOrNumeric())
				{
					foreach (var i in GetACItemsForVariables(node, ResultType.DateOrNumeric, 0)) yield return i;
					foreach (var i in GetACItemsForFunctions(10, DaxMetadata.Functions.Values.Where(DaxMetadata.AllowedInScalarPredicate).Where(f => f.ReturnsNumeric() || f.ReturnsDate()))) yield return i;
				}
				else
				{
					foreach (var i in GetACItemsForVariables(node, ResultType.String, 0)) yield return i;
					foreach (var i in GetACItemsForFunctions(10, DaxMetadata.Functions.Values.Where(DaxMetadata.AllowedInScalarPredicate).Where(f => f.ReturnsText()))) yield return i;
				}
			}
			else
			{
				foreach (var i in GetACItemsForFunctions(10, DaxMetadata.Functions.Values.Where(DaxMetadata.AllowedInScalarPredicate))) yield return i;
			}
		}

		private IEnumerable<AutoCompleteItem> GetACItemsBySingleParamType(ParamType paramTypes, CalltipInfo calltipInfo, DaxBaseNode node)
		{
			switch (paramTypes)
			{
				case ParamType.MeasureRefWOSelf:
					// Names already given as string tokens (type 396) in this call's parameters
					// are collected, ignoring case. They are compared with each measure's
					// OrderText, which holds the bare measure name.
					HashSet<string> prevParams = new HashSet<string>(calltipInfo.ParameterTokens.Where(t => t.Type == 396).Select(t => t.Text), StringComparer.OrdinalIgnoreCase);
					switch (calltipInfo.FunctionToken)
					{
						case 10:
						case 116:
						case 227:
						case 232:
						case 252:
						case 253:
							// Offered only for the listed function tokens, in named-parameter
							// form. For any other function this case breaks and yields an empty
							// list.
							return GetACItemsForMeasures(10, false, true).Where(i => !prevParams.Contains(i.OrderText));
					}
					break;
				case ParamType.Filter:
					return GetACItemsForFilter(node);
				case ParamType.Numeric:
					return GetACItemsForFunctions(ResultType.Numeric, 50).Concat(GetACItemsForVariables(node, ResultType.Numeric, 0));
				case ParamType.String:
					return GetACItemsForFunctions(ResultType.String, 50).Concat(GetACItemsForVariables(node, ResultType.String, 0));
				case ParamType.Date:
					return GetACItemsForFunctions(ResultType.Date, 50).Concat(GetACItemsForVariables(node, ResultType.Date, 0));
				case ParamType.Region:
					// No autocomplete support
					return Enumerable.Empty<AutoCompleteItem>();
				case ParamType.MeasureReference:
					// This case offers DateTime columns and functions returning Integer.
					return GetACItemsForColumns(model.Columns().Where(c => c.DataType == DataType.DateTime), 10).Concat(GetACItemsForFunctions(50, DaxMetadata.Functions.Values.Where(f => f.Returns == ReturnValue.Integer)));
				case ParamType.Table:
					return GetACItemsForTables(11).Concat(GetACItemsForFunctions(ResultType.Table, 50)).Concat(GetACItemsForVariables(node, ResultType.Table, 1));
				case ParamType.AnyScalar:
					return GetACItemsForColumns(model.NumericColumns(), 10);
				case ParamType.ColumnReference:
					return GetValidColumnRefs(calltipInfo, node, 10);
				case ParamType.TableReference:
					return GetValidTableRefs(calltipInfo, node, 20);
				case ParamType.Measure:
					return GetACItemsForMeasures(30);
				case ParamType.Order:
					return AutoCompleteItem.OrderKeywords;
				case ParamType.Ties:
					return AutoCompleteItem.TiesKeywords;
				case ParamType.Interval:
					return AutoCompleteItem.TimeIntervalKeywords;
				case ParamType.DataType:
					return AutoCompleteItem.DataTypeKeywords;
				case ParamType.PathType:
					return AutoCompleteItem.PathTypeKeywords;
				case ParamType.CrossFilterDirection:
					return AutoCompleteItem.CrossFilterDirectionKeywords;
				case ParamType.Logical:
					return AutoCompleteItem.LogicalKeywords;
				case ParamType.Frequency:
					return AutoCompleteItem.FrequencyKeywords;
				case ParamType.Basis:
					return AutoCompleteItem.Basis;
				case ParamType.Name:
					// The suggestions depend on the function token. Types 252 and 253 also offer
					// two specific functions, looked up by token number; any other function yields
					// nothing.
					switch (calltipInfo.FunctionToken)
					{
						case 220:
						case 222:
							return GetValidColumnRefs(calltipInfo, node, 10);
						case 116:
							return GetValidColumnRefs(calltipInfo, node, 10);
						case 252:
							return GetValidColumnRefs(calltipInfo, node, 10).Concat(GetACItemsForFunctions(50, 220, 222));
						case 253:
							return GetValidColumnRefs(calltipInfo, node, 10).Concat(GetACItemsForFunctions(50, 221, 222));
					}
					break;
			}
			return Enumerable.Empty<AutoCompleteItem>();
		}

		private IEnumerable<AutoCompleteItem> GetValidTableRefs(CalltipInfo calltipInfo, DaxBaseNode node, int priority)
		{
			// Without a calltip, every table is offered.
			if (calltipInfo == null)
				return GetACItemsForTables(priority);

			switch (calltipInfo.FunctionToken)
			{
				case 14:
					// The first argument of function 14 may be any table, offered at priority 5.
					if (calltipInfo.ParameterIndex == 0)
						return GetACItemsForTables(5);
					// Later arguments offer the tables reachable from the first argument's table
					// through active relationships. Tables already named in earlier arguments, the
					// first one included, are left out.
					var prevTables = Enumerable.Range(0, calltipInfo.ParameterIndex).Select(n => GetTableFromParameter(calltipInfo, n, out _)).ToList();
					GetTableFromParameter(calltipInfo, 0, out var firstTableRef);
					if (firstTableRef == null)
						return GetACItemsForTables(priority);

					// If the first argument is not a model table (for example a query-declared
					// one), this point is never reached and all tables are offered instead.
					var validTables = GetExpandedTables(firstTableRef).Where(t => !prevTables.Contains(t.Name));
					return GetACItemsForTables(validTables, priority);

				case 12:
				case 13:
				case 15:
				case 16:
				case 216:
					if (calltipInfo.ParameterIndex == 0)
						return GetACItemsForTables(5);
					break;
			}
			return GetACItemsForTables(priority);
		}

		private IEnumerable<DaxColumn> GetColumnsForTable(string tableName)
		{
			// A null name gives no columns. A name that is not a model table falls back to a
			// query-declared table, and an unknown name gives none.
			if (tableName == null)
			{
				return Enumerable.Empty<DaxColumn>();
			}
			var table = model.Tables.Find(tableName);
			if (table == null)
			{
				//try query scope
				if (queryNode != null && queryNode.TableDeclarations.Get(tableName, out var tableDecl))
				{
					return tableDecl.Columns;
				}
				return Enumerable.Empty<DaxColumn>();
			}

			// When the query declares columns, row-number columns are dropped and the
			// query-declared columns for this table are added.
			if (queryNode == null || queryNode.ColumnDeclarations.Count == 0)
				return table.Columns.Select(c => new DaxColumn(c));

			return table.Columns.Where(c => c.Type != ColumnType.RowNumber).Select(c => new DaxColumn(c)).Concat(queryNode.ColumnDeclarations.Where(cd => cd.Table == table).Select(cd => new DaxColumn(cd, false)));
		}

		private IEnumerable<DaxColumn> GetModelColumns()
		{
			if (queryNode == null)
			{
				// Without a query, all model columns; with one, each model table's columns
				// including declared ones, plus the columns of query-declared tables.
				return model.Columns().Select(c => new DaxColumn(c));
			}

			return model.Tables.SelectMany(t => GetColumnsForTable(t.Name)).Concat(queryNode.TableDeclarations.SelectMany(tdn => GetColumnsForTable(tdn.TableName)));
		}

		private IEnumerable<AutoCompleteItem> GetValidColumnRefs(CalltipInfo calltipInfo, DaxBaseNode node, int priority)
		{
			// The function token and the parameter index decide which columns are valid.
			switch (calltipInfo.FunctionToken)
			{
				case 12:
				case 15:
				case 16:
					//single table
					if (calltipInfo.ParameterIndex == 0)
						return GetACItemsForColumns(model.Columns(), priority);
					// For 12, 15 and 16, after the first argument, only columns of the first
					// earlier column's table are offered, minus the columns already used. An
					// unresolved earlier column gives a null table name, so no columns are
					// offered.
					var prevColumns = Enumerable.Range(0, calltipInfo.ParameterIndex).Select(n => GetBaseColumnFromParameter(calltipInfo, n)).ToList();
					var firstColumn = GetColumnsForTable(prevColumns.FirstOrDefault()?.TableName);
					return GetACItemsForColumns(firstColumn.Where(c => !prevColumns.Contains(c)), priority);

				case 14:
					// For 14, argument 0 names the table, and columns from arguments 1 to
					// ParameterIndex - 1 are excluded.
					var priorColumns = Enumerable.Range(1, calltipInfo.ParameterIndex - 1).Select(n => GetBaseColumnFromParameter(calltipInfo, n)).ToList();

					var tableName = GetTableFromParameter(calltipInfo, 0, out var table);
					if (tableName == null)
						return Enumerable.Empty<AutoCompleteItem>();
					// A model table is expanded through active relationships. A query-declared
					// table gives only its own columns.
					var columns = table != null
						? GetExpandedTableColumns(new List<Table>() { table })
									.Select(c => new DaxColumn(c))
						: GetColumnsForTable(tableName);
					var allColumns = columns.Where(c => !priorColumns.Contains(c));
					// Columns of the named table keep the given priority, and related-table
					// columns get priority + 15; with priority 10, they get 25.
					return GetACItemsForColumns(allColumns.Where(c => c.TableName == tableName), priority)
						.Concat(GetACItemsForColumns(allColumns.Where(c => c.TableName != tableName), priority + 15));

				case 253:
					var previousColumns = Enumerable.Range(0, calltipInfo.ParameterIndex).Select(n => GetBaseColumnFromParameter(calltipInfo, n)).ToList();
					return GetACItemsForColumns(GetModelColumns().Where(c => !previousColumns.Contains(c)), priority);

				case 220:
				case 222:
				case 252:
					// For 220, 222 and 252, the columns already used in this call are read from
					// the parsed arguments, and candidates come from the nearest function-252
					// ancestor's first argument.
					var usedColumns = Enumerable.Range(0, calltipInfo.ParameterIndex).Select(n => GetColumnFromParameter(node, n)).Where(c => c != null).ToList();
					var function = node.GetFirstAncestorFunction(fn => fn.FunctionToken == 252);
					if (function == null || function.Args.Length == 0)
						return Enumerable.Empty<AutoCompleteItem>();

					// Columns of the first argument's lineage tables, expanded through
					// relationships, are offered together with its query-scoped columns, minus any
					// already used.
					var lineageColumns = GetExpandedTableColumns(function.Args[0].Result.LineageTables);
					var queryColumns = function.Args[0].Result.Columns.Where(c => c.TomColumn == null || c.IsQueryScopedColumn);
					return GetACItemsForColumns(lineageColumns.Where(c => !usedColumns.Any(pc => pc.TomColumn == c)), 10)
						.Concat(GetACItemsForColumns(queryColumns.Where(c => !usedColumns.Contains(c)), 10));

				case 154:
					// For 154's Search_ColumnName parameter, the columns of the table in the first
					// parameter token are offered. If a type 398 token directly follows that
					// token, the column it names is left out.
					if (calltipInfo.Parameter.Name == "Search_ColumnName" && calltipInfo.ParameterTokens.Count > 0)
					{
						var tableNameToken = calltipInfo.ParameterTokens[0];
						if (tableNameToken.Type == 397 ||
							tableNameToken.Type == 399)
						{
							var tableColumns = GetColumnsForTable(tableNameToken.Text).ToList();

							if (tableColumns.Count > 0)
							{
								DaxColumn resultColumn = null;
								var colIx = tableNameToken.TokenIndex + 1;
								if (colIx + 1 < this.tokens.Count && this.tokens[colIx].Type == 398)
								{
									// Get the column name
									resultColumn = tableColumns.Find(c => c.Name.EqualsI(this.tokens[colIx].Text));
								}

								return GetACItemsForColumns(tableColumns.Where(c => c != resultColumn), priority);
							}
						}
					}
					break;
			}
			// Any case not handled above falls back to every model column.
			return GetACItemsForColumns(this.model.Columns(), priority);
		}
		#endregion


		/// <summary>Get expanded list of columns for a table. Including lineage tables</summary>
		private IEnumerable<Column> GetExpandedTableColumns(IReadOnlyList<Table> lineageTables)
		{
			// An empty input gives no columns.
			if (lineageTables.Count == 0)
				return Enumerable.Empty<Column>();

			// Active single-column relationships are grouped by their From table. A depth-first
			// walk then follows each From→To edge from the starting tables.
			var relationshipsFrom = lineageTables.First().Model.Relationships.OfType<SingleColumnRelationship>().Where(r => r.IsActive).GroupBy(r => r.FromTable).ToDictionary(r => r.Key, r => r.ToList());
			// SQLBI recursive table approach as we need all 'lineage /metadata' tables that we can use
			var expanded = new HashSet<Table>();
			var toVisit = new Stack<Table>();
			foreach (var table in lineageTables)
			{
				toVisit.Push(table);
			}
			while (toVisit.Count > 0)
			{
				var table = toVisit.Pop();
				// HashSet.Add returns false for a table already visited, so cycles in
				// relationships cannot loop.
				if (expanded.Add(table) && relationshipsFrom.TryGetValue(table, out var rs))
				{
					foreach (var r in rs)
					{
						toVisit.Push(r.ToTable);
					}
				}
			}
			// The columns of every table reached, starting tables included, minus row-number
			// columns.
			return expanded.SelectMany(t => t.Columns).Where(c => c.Type != ColumnType.RowNumber);
		}
		private IEnumerable<Table> GetExpandedTables(Table table)
		{
			// The same walk as GetExpandedTableColumns from a single table. The result includes
			// the start table.
			var relationshipsFrom = table.Model.Relationships.OfType<SingleColumnRelationship>().Where(r => r.IsActive).GroupBy(r => r.FromTable).ToDictionary(r => r.Key, r => r.ToList());
			// SQLBI recursive table approach as we need all 'lineage /metadata' tables that we can use
			var expanded = new HashSet<Table>();
			var toVisit = new Stack<Table>();
			toVisit.Push(table);
			while (toVisit.Count > 0)
			{
				table = toVisit.Pop();
				if (expanded.Add(table) && relationshipsFrom.TryGetValue(table, out var rs))
				{
					foreach (var r in rs)
					{
						toVisit.Push(r.ToTable);
					}
				}
			}
			return expanded;
		}

		private string GetTableFromParameter(CalltipInfo calltipInfo, int parameterIndex, out Table tomTable)
		{
			tomTable = null;
			var tableToken = calltipInfo.GetParam(parameterIndex);
			// A parameter counts as a table only if it may be a table reference and the next token
			// is 404. The name is returned even when it is not a model table, and in that case
			// tomTable stays null.
			if (tableToken.IsMaybeTableRef() && tableToken.GetNext(tokens).Type == 404)
			{
				var tableName = tableToken.Text;
				tomTable = model.Tables.Find(tableName);
				return tableName;
			}

			return null;
		}
		private DaxColumn GetBaseColumnFromParameter(CalltipInfo calltipInfo, int parameterIndex)
		{
			var tableToken = calltipInfo.GetParam(parameterIndex);
			var nextToken = tableToken.GetNext(tokens);
			var nextNextToken = nextToken.GetNext(tokens);
			// This matches the pattern table token, 398 token, 404 token.
			if (tableToken.IsMaybeTableRef() && (nextToken.Type == 398) && nextNextToken.Type == 404)
			{
				var tableName = tableToken.Text;
				var table = model.Tables.Find(tableName);
				// It resolves to a model column first, then to a query-declared column on that
				// model table, then to a column of a query-declared table. Anything else gives
				// null.
				if (table != null)
				{
					var modelColumn = table.Columns.Find(nextToken.Text);
					if (modelColumn != null)
					{
						return new DaxColumn(modelColumn);
					}
				}
				if (table != null && queryNode != null && queryNode.ColumnDeclarations.Get(table, nextToken.Text, out var queryColumn))
				{
					return new DaxColumn(queryColumn, false);
				}
				if (table == null && queryNode != null && queryNode.TableDeclarations.Get(tableName, out var tableDeclNode))
				{
					return tableDeclNode.Columns.FindFirst(nextToken.Text);
				}
			}

			return null;
		}
		private DaxColumn GetColumnFromParameter(DaxBaseNode node, int parameterIndex)
		{
			// Reads the argument from the nearest function ancestor. It gives null if there is
			// none, if the index is past the arguments, or if the argument is not a column
			// reference.
			var function = node.GetFirstAncestor<FunctionNode>();
			if (function == null)
				return null;
			if (parameterIndex >= function.Args.Length)
				return null;
			return (function.Args[parameterIndex] as ColumnRefNode)?.Column;
		}

		private IEnumerable<AutoCompleteItem> GetACItemsByParamTypes(ParamType paramTypes, CalltipInfo calltipInfo, DaxBaseNode node)
		{
			// Filter context overrides every other flag.
			if (paramTypes.HasFlag(ParamType.Filter))
			{
				foreach (var i in GetACItemsForFilter(node)) yield return i;
				yield break;
			}

			// Where an expression is expected and measures are not already a flag of their own,
			// measures and KPIs are offered up front.
			if (paramTypes.HasAnyFlag(ParamType.Expression) && !paramTypes.HasFlag(ParamType.Measure))
			{
				// We're at the top or in a Calculate like function
				foreach (var i in GetACItemsForMeasures(9, false, false)) yield return i;
				foreach (var i in GetACItemsForKpis(11)) yield return i;
			}

			// Each enum value whose bits are all set is visited, so a composite value whose bits
			// are covered contributes as well.
			foreach (ParamType paramType in Enum.GetValues(typeof(ParamType)))
			{
				if (paramTypes.HasFlag(paramType) && paramType != ParamType.None)
				{
					foreach (var i in GetACItemsBySingleParamType(paramType, calltipInfo, node))
						yield return i;
				}
			}
		}

		private bool IsVariableDeclaration()
		{
			if (lastNonWsToken != null)
			{
				// The caret sits after a 361 token with a gap, or the token before the last is
				// 361. In either case a new variable name is being typed, and
				// DetermineItemsAndShow closes instead of suggesting.
				if (lastNonWsToken.Type == 361 && lastNonWsToken.StopIndex < pos)
					return true;
				var prev = DaxParserHelper.GetPrev(lastNonWsToken, tokens);
				if (prev != null && prev.Type == 361)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Result kinds used to filter variables and functions. The composite values combine the
		/// single bits.
		/// </summary>
		[Flags]
		private enum ResultType
		{
			Numeric = 1,
			String = 2,
			Date = 4,
			Table = 8,
			DateOrNumeric = Numeric | Date,
			AnyScalar = Numeric | String | Date,
			Any = Table | Numeric | String | Date,
		}

		private void AddDdlObjectProps(IToken opener, DaxBaseNode node)
		{
			// Unless the opener is type 404, each property is inserted as ", Name = ", and keyword
			// items 351 to 353 are also offered.
			var needPrefixComma = opener.Type != 404;
			if (needPrefixComma)
			{
				items.Add(FixedAutoCompleteItems.GetKeywordItem(351, 1));
				items.Add(FixedAutoCompleteItems.GetKeywordItem(352, 1));
				items.Add(FixedAutoCompleteItems.GetKeywordItem(353, 1));
			}

			// Property lists are added for each kind of DDL object (measure, column, table) that
			// contains the node.
			if (this.IsIn<DdlObjectNode>(node, (n) => n.ObjectType == ObjectType.Measure))
			{
				foreach (var measureProp in DdlObjectNode.MeasureProperties)
				{
					items.Add(FixedAutoCompleteItems.GetKeywordItem(measureProp.Value, (needPrefixComma ? ", " : "") + measureProp.Value + " = ", 2));
				}
			}

			if (this.IsIn<DdlObjectNode>(node, (n) => n.ObjectType == ObjectType.Column))
			{
				foreach (var columnProp in DdlObjectNode.ColumnProperties)
				{
					items.Add(FixedAutoCompleteItems.GetKeywordItem(columnProp.Value, (needPrefixComma ? ", " : "") + columnProp.Value + " = ", 2));
				}
			}
			if (this.IsIn<DdlObjectNode>(node, (n) => n.ObjectType == ObjectType.Table))
			{
				foreach (var tableProp in DdlObjectNode.TableProperties)
				{
					items.Add(FixedAutoCompleteItems.GetKeywordItem(tableProp.Value, (needPrefixComma ? ", " : "") + tableProp.Value + " = ", 2));
				}
			}
		}


		private void DetermineItemsAndShow(DaxBaseNode node, Antlr4.Runtime.IToken opener, int position, bool showPopup)
		{
			Log("DetermineItemsAndShow");
			// The list is rebuilt from scratch on every analysis. The branches below are mutually
			// exclusive and are checked in order.
			items.Clear();
			ParamType expectedParamTypes = ParamType.None;

			if (IsVariableDeclaration())
			{
				// Completion is not offered while a variable name is being declared.
				Close();
				return;
			}

			if (editor.Mode != DaxEditMode.Query && opener.Type == 351)
			{
				// Each table item gets "[New Measure] = ". In Complete, with "Sales", the text is
				// 21 characters long; anchor -15 lands at 6 and caret -4 at 17, which selects "New
				// Measure".
				items.AddRange(GetACItemsForTables(10).Select(aci =>
				{
					aci.ReplaceText += "[New Measure] = ";
					aci.AfterInsertionAnchor = -15;
					aci.AfterInsertionCaret = -4;
					return aci;
				}));
				items.AddRange(GetACItemsForMeasures(11, true).Select(aci =>
				{
					var measureObj = aci.Tag as Measure;
					if (measureObj != null)
					{
						// For an existing measure, the insertion appends " = " and the measure's
						// expression, with the anchor at the expression's start. Complete then
						// selects from there to the end of the inserted text.
						aci.Insertion = (i) => new AutoCompleteInsertionDetails()
						{
							ReplaceText = i.ReplaceText + " = " + measureObj.Expression,
							AfterInsertionAnchor = i.ReplaceText.Length + 3
						};
					}
					return aci;
				}));
			}
			else if (editor.Mode != DaxEditMode.Query && opener.Type == 352)
			{
				items.AddRange(GetACItemsForTables(10).Select(aci =>
				{
					// "[New Column] = " is 15 characters long, so anchor -14 lands just after '['
					// and caret -4 just before ']', which selects "New Column".
					aci.ReplaceText += "[New Column] = ";
					aci.AfterInsertionAnchor = -14;
					aci.AfterInsertionCaret = -4;

					return aci;
				}));
			}
			else if (editor.Mode != DaxEditMode.Query && opener.Type == 353)
			{
				// Returns with an empty list and without calling ShowAutoCompleteInternal, so
				// nothing is shown or closed here.
				return;
			}
			else if (editor.Mode == DaxEditMode.DDL && (opener.Type == -1 || !IsAutoCompleteOpener(opener)))
			{
				AddDdlObjectProps(opener, node);
			}
			else if (editor.Mode == DaxEditMode.DDL && node is DdlObjectPropertyNode)
			{
				AddDdlObjectProps(opener, node);
			}
			else if (editor.Mode == DaxEditMode.Object || HasBefore(t => t.Type == 355 || t.Type == 351 || t.Type == 352 || t.Type == 353 || t.Type == 361))
			{
				// Inside a variable declaration, with no opener, only keyword items 361 and 360
				// are offered.
				if (!IsAutoCompleteOpener(opener) &&
						(IsIn<VariableDeclarationNode>(node) || (node is VariableDeclarationBlockNode vcdn && vcdn.ReturnExpression is UnknownNode)))
				{
					items.Add(FixedAutoCompleteItems.GetKeywordItem(361, 1));
					items.Add(FixedAutoCompleteItems.GetKeywordItem(360, 1));
					ShowAutoCompleteInternal(position, showPopup);
					return;
				}

				if (IsAutoCompleteOpener(opener))
				{
					// The node's context decides first: under EVALUATE a table, in a table
					// constructor an expression, in a variable an expression with table or column,
					// in a table declaration a table. Otherwise the opener and calltip decide.
					expectedParamTypes = IsOn<EvaluateNode>(node) ? ParamType.Table
						: IsOn<TableConstructorNode>(node) ? ParamType.Expression
						: IsOn<VariableDeclarationNode>(node) ? ParamType.ExpressionWithTableOrColumn
						: IsOn<TableDeclarationNode>(node) ? ParamType.Table
						: DetermineExpectedParamTypes(node, opener, calltipInfo);

					// After a 422 opener, column variations are offered, and all other candidates
					// are suppressed by clearing the expected types.
					if (opener.Type == 422)
					{
						if (node is ColumnRefNode cr && cr.Column?.TomColumn != null)
						{
							var variations = ColumnHelper.GetVariations(cr.Column.TomColumn);
							if (variations != null && variations.Count > 0)
								items.AddRange(GetACItemsForVariations(variations, 0));
						}

						expectedParamTypes = ParamType.None;
					}
					// A node evaluated as a scalar predicate also gets filter candidates, except
					// when a MeasureReference is expected.
					if (node.EvaluationRule?.Type == EvaluationRuleType.ScalarPredicate && expectedParamTypes != ParamType.MeasureReference)
						expectedParamTypes |= ParamType.Filter;

					items.AddRange(GetACItemsByParamTypes(expectedParamTypes, calltipInfo, node));

					if (editor.Mode == DaxEditMode.Query && expectedParamTypes.HasAnyFlag(ParamType.Expression))
					{
						// In Query mode, measures declared in the query are offered wherever an
						// expression fits.
						var mdns = node.GetFirstAncestor<QueryNode>().MeasureDeclarations;
						items.AddRange(GetACItemsForMeasures(mdns, 9, false, false));
					}

					// The 361 keyword is offered only where a plain scalar is expected and none of
					// the specialised parameter kinds applies.
					if (expectedParamTypes.HasAnyFlag(ParamType.BasicScalar) && IsAutoCompleteOpener(opener) && !expectedParamTypes.HasAnyFlagX(ParamType.AnyScalar | ParamType.ColumnReference | ParamType.TableReference | ParamType.MeasureRefWOSelf | ParamType.Logical | ParamType.CrossFilterDirection | ParamType.DataType | ParamType.Interval | ParamType.Order | ParamType.Ties | ParamType.PathType))
						items.Add(FixedAutoCompleteItems.GetKeywordItem(361, 10));

					// Inside an active row context, the iterated columns are offered at priority
					// 1. They are limited by type unless every expression flag is set.
					if (expectedParamTypes.HasAnyFlag(ParamType.Expression) && node != null && node.EvaluationContext != null && node.EvaluationContext.HasActiveRowContext)
					{
						if (expectedParamTypes.HasAllFlags(ParamType.Expression))
						{
							items.AddRange(GetACItemsForColumns(node.EvaluationContext.ActiveRowContexts.SelectMany(sm => sm.Iterator.Columns), 1));
						}
						else
						{
							if (expectedParamTypes.HasFlag(ParamType.Numeric))
							{
								items.AddRange(GetACItemsForColumns(node.EvaluationContext.ActiveRowContexts.SelectMany(sm => sm.Iterator.Columns).Where(c => c.DataType.IsDateOrNumeric()), 1));
							}
							if (expectedParamTypes.HasFlag(ParamType.Date))
							{
								items.AddRange(GetACItemsForColumns(node.EvaluationContext.ActiveRowContexts.SelectMany(sm => sm.Iterator.Columns).Where(c => c.DataType == DataType.DateTime), 1));
							}
							if (expectedParamTypes.HasFlag(ParamType.String))
							{
								items.AddRange(GetACItemsForColumns(node.EvaluationContext.ActiveRowContexts.SelectMany(sm => sm.Iterator.Columns).Where(c => c.DataType == DataType.String), 1));
							}
						}
					}
				}
			}

			// At the top level of a query, where no parameter type applies, query keywords are
			// offered.
			if (editor.Mode == DaxEditMode.Query && queryNode != null && expectedParamTypes == ParamType.None)
			{

				bool evaluatedBefore = HasBefore(t => t.Type == 355);
				bool defBefore = HasBefore(t => t.Type == 354);
				// This local shadows the field: it is always the token before lastNonWsToken,
				// wherever the caret is.
				var prevNonWsToken = DaxParserHelper.GetPrev(lastNonWsToken, tokens);
				if (!lastNonWsToken.IsOpener() &&
					prevNonWsToken.Type != 361 && prevNonWsToken.Type != 354 &&
					!node.HasAncestor(n => n is TableConstructorNode && n.ToChar >= pos))
				{
					// Nothing before replaceFrom means the start of the query, so keyword 354 is
					// offered.
					if (!HasBefore(n => true))
					{
						items.Add(FixedAutoCompleteItems.GetKeywordItem(354, 50));
					}
					items.Add(FixedAutoCompleteItems.GetKeywordItem(355, 50));

					if (!evaluatedBefore)
					{
						if (defBefore)
						{
							items.Add(FixedAutoCompleteItems.GetKeywordItem(351, 50));
							// Keywords 352 and 353 are offered only for semantic engines reporting
							// version 2021 or later.
							if (editor.SemanticEngineFeatures.AsVersion >= 2021)
							{
								items.Add(FixedAutoCompleteItems.GetKeywordItem(352, 50));
								items.Add(FixedAutoCompleteItems.GetKeywordItem(353, 50));
							}
							if (!items.Any(acItem => acItem.DisplayText == "VAR"))
								items.Add(FixedAutoCompleteItems.GetKeywordItem(361, 1));
						}
					}
					else
					{
						// Keyword 355 may be added twice. ShowAutoCompleteInternal removes such
						// duplicates by text before showing.
						items.Add(FixedAutoCompleteItems.GetKeywordItem(355, 50));
					}
				}
			}
			ShowAutoCompleteInternal(position, showPopup);
		}

		private void Log(string message)
		{
		}

		private void ShowAutoCompleteInternal(int position, bool showPopup)
		{
			Log($"ShowAutoCompleteInternal: {items.Count} items, filter: {filterString}. Position: {position} ShowPopup: {showPopup}");
			// An empty list closes the popup, unless an analysis is still running and may fill it.
			if (items.Count > 0)
			{
				if (showPopup && isVisible)
				{
					IList<AutoCompleteItem> copiedItems;
					lock (items)
					{
						// Duplicates are removed by text under the lock, and the result is copied
						// into an array. The popup then gets a stable snapshot while items may be
						// rebuilt.
						copiedItems = items.Distinct(AutoCompleteItemTextComparer.Instance).ToArray();
					}

					if (copiedItems.Any())
					{
						// The filter is captured now, because BeginInvoke runs the show later on
						// the editor thread.
						var filter = filterString;
						editor.BeginInvoke(new Action(() => Popup.Show(position, copiedItems, filter)));
					}
				}
			}
			else if (!asyncOpInProgress)
			{
				Close();
			}
		}

		private IEnumerable<AutoCompleteItem> GetACItemsForColumns(IEnumerable<DaxColumn> columns, int priority)
		{
			// OrderText combines table and column names, as in "Sales|Amount". The tooltip title
			// marks extension columns.
			return columns.Select(c => new AutoCompleteItem()
			{
				DisplayText = FormattingUtil.GetRef(c, formatOptions),
				AdditionalDisplayText = c.DataType.ToString(),
				ReplaceText = FormattingUtil.GetRef(c, formatOptions),
				OrderText = c.TableName + "|" + c.Name,
				ItemType = AutoCompleteItemType.Column,
				Priority = priority,
				TooltipTitle = c.IsExtensionColumn ? "Extension Column" : "Column",
				Tag = c
			});
		}

		private IEnumerable<AutoCompleteItem> GetACItemsForColumns(IEnumerable<Column> columns, int priority)
		{
			// Row-number columns are never offered.
			return columns.Where(c => c.Type != ColumnType.RowNumber).Select(c => GetACItemForColumn(c, priority));
		}

		private AutoCompleteItem GetACItemForColumn(Column column, int priority)
		{
			return new AutoCompleteItem()
			{
				DisplayText = column.Table.Name + "[" + column.Name + "]",
				AdditionalDisplayText = column.DataType.ToString(),
				ReplaceText = FormattingUtil.GetRef(column, formatOptions),
				OrderText = column.Table.Name + "|" + column.Name,
				ItemType = AutoCompleteItemType.Column,
				Priority = priority,
				TooltipTitle = "Column",
				Tag = column
			};
		}

		private IEnumerable<AutoCompleteItem> GetACItemsForMeasures(int priority, bool fullyQualified = false, bool namedParameter = false)
		{
			// Model measures come first, followed by the query's measure declarations that have no
			// errors.
			if (queryNode != null && queryNode.MeasureDeclarations.Count > 0)
			{
				return GetACItemsForMeasures(model.Tables.SelectMany(t => t.Measures), priority, fullyQualified, namedParameter)
						.Concat(GetACItemsForMeasures(queryNode.MeasureDeclarations.Where(mdn => !mdn.HasError), priority, fullyQualified, namedParameter));
			}

			return GetACItemsForMeasures(model.Tables.SelectMany(t => t.Measures), priority, fullyQualified, namedParameter);
		}

		private IEnumerable<AutoCompleteItem> GetACItemsForMeasures(IEnumerable<Measure> measures, int priority, bool fullyQualified = false, bool namedParameter = false)
		{
			return measures.Select(m => new AutoCompleteItem()
			{
				DisplayText = fullyQualified ? m.Table.Name + "[" + m.Name + "]" : "[" + m.Name + "]",
				ReplaceText = (namedParameter ? "\"" + m.Name + "\", " : "") + (fullyQualified ? FormattingUtil.GetRef(m.Table, formatOptions) + "[" + m.Name + "]" : "[" + m.Name + "]"),
				OrderText = m.Name,
				ItemType = AutoCompleteItemType.Measure,
				Priority = priority,
				TooltipTitle = "Measure",
				Tag = m
			});
		}

		private IEnumerable<AutoCompleteItem> GetACItemsForMeasures(IEnumerable<MeasureDeclarationNode> measures, int priority, bool fullyQualified = false, bool namedParameter = false)
		{
			return measures.Select(m => new AutoCompleteItem()
			{
				DisplayText = fullyQualified ? m.Table.Name + "[" + m.MeasureName + "]" : "[" + m.MeasureName + "]",
				ReplaceText = (namedParameter ? "\"" + m.MeasureName + "\", " : "") + (fullyQualified ? FormattingUtil.GetRef(m.Table, formatOptions) + "[" + m.MeasureName + "]" : "[" + m.MeasureName + "]"),
				OrderText = m.MeasureName,
				ItemType = AutoCompleteItemType.Measure,
				Priority = priority,
				TooltipTitle = "Measure",
				Tag = m
			});
		}

		private IEnumerable<AutoCompleteItem> GetACItemsForVariations(IEnumerable<Column> columnVariations, int priority)
		{
			// The display text shows the variation with a leading dot; the inserted text omits the
			// dot.
			return columnVariations.Select(c => new AutoCompleteItem()
			{
				DisplayText = ".[" + c.Name + "]",
				ReplaceText = "[" + c.Name + "]",
				OrderText = c.Name,
				ItemType = AutoCompleteItemType.Column,
				Priority = priority,
				TooltipTitle = "Column",
				Tag = c
			});
		}

		private AutoCompleteItem GetACItemForKpi(Measure measure, string name, int priority)
		{
			return new AutoCompleteItem()
			{
				DisplayText = "[" + name + "]",
				ReplaceText = "[" + name + "]",
				OrderText = name,
				ItemType = AutoCompleteItemType.KPI,
				Priority = priority,
				TooltipTitle = "KPI Expression",
				Tag = (object)measure.KPI ?? measure
			};
		}

		private IEnumerable<AutoCompleteItem> GetACItemsForKpis(int priority)
		{
			switch (settings.KpiAutoCompleteMode)
			{
				// Only non-empty status, trend and target expressions become items, named
				// "_<measure> Status", "_<measure> Trend" and "_<measure> Goal".
				case KpiAutoCompleteMode.AllDefinedExpressions:
					foreach (var kpi in model.Measures().Where(n => n.KPI != null).Select(r => r.KPI))
					{
						if (!string.IsNullOrEmpty(kpi.StatusExpression))
						{
							yield return GetACItemForKpi(kpi.Measure, "_" + kpi.Measure.Name + " Status", priority);
						}
						if (!string.IsNullOrEmpty(kpi.TrendExpression))
						{
							yield return GetACItemForKpi(kpi.Measure, "_" + kpi.Measure.Name + " Trend", priority);
						}
						if (!string.IsNullOrEmpty(kpi.TargetExpression))
						{
							yield return GetACItemForKpi(kpi.Measure, "_" + kpi.Measure.Name + " Goal", priority);
						}
					}
					break;
				case KpiAutoCompleteMode.AllKpis:
					// All three items are offered for every measure that has a KPI, whether or not
					// its expressions are set.
					foreach (var measure in model.Measures().Where(s => s.KPI != null))
					{
						yield return GetACItemForKpi(measure, "_" + measure.Name + " Status", priority);
						yield return GetACItemForKpi(measure, "_" + measure.Name + " Trend", priority);
						yield return GetACItemForKpi(measure, "_" + measure.Name + " Goal", priority);
					}
					break;
				case KpiAutoCompleteMode.AllMeasures:
					// All three items are offered for every measure, KPI or not.
					foreach (var measure in model.Measures())
					{
						yield return GetACItemForKpi(measure, "_" + measure.Name + " Status", priority);
						yield return GetACItemForKpi(measure, "_" + measure.Name + " Trend", priority);
						yield return GetACItemForKpi(measure, "_" + measure.Name + " Goal", priority);
					}
					break;
			}
		}

		private IEnumerable<AutoCompleteItem> GetACItemsForTables(IEnumerable<Table> tables, int priority)
		{
			return tables.Select(t => new AutoCompleteItem()
			{
				DisplayText = t.Name ?? "",
				ReplaceText = FormattingUtil.GetRef(t, formatOptions),
				OrderText = t.Name,
				ItemType = AutoCompleteItemType.Table,
				Priority = priority,
				TooltipTitle = "Table",
				Tag = t
			});
		}

		private IEnumerable<AutoCompleteItem> GetACItemsForQueryScopedTables(int priority)
		{
			// Without a query there are no query-scoped tables.
			if (queryNode == null)
				return Enumerable.Empty<AutoCompleteItem>();

			return queryNode.TableDeclarations.Select(t => new AutoCompleteItem()
			{
				DisplayText = t.TableName ?? "",
				ReplaceText = FormattingUtil.GetTableRef(t.TableName, formatOptions),
				OrderText = t.TableName,
				ItemType = AutoCompleteItemType.Table,
				Priority = priority,
				TooltipTitle = "Table",
				Tag = t
			});
		}

		private IEnumerable<AutoCompleteItem> GetACItemsForTables(int priority)
		{
			return GetACItemsForTables(model.Tables, priority).Concat(GetACItemsForQueryScopedTables(priority));
		}

		private IEnumerable<AutoCompleteItem> GetACItemsForVariables(DaxBaseNode node, ResultType resultType, int priority)
		{
			var decl = node as VariableDeclarationBlockNode;

			// Variables come from the node itself when it is a declaration block, plus those in
			// scope when it has an evaluation context. Only variables matching a requested result
			// kind are kept.
			var variables = ((decl?.Variables.Select(vdn => vdn.Variable) ?? Enumerable.Empty<DaxVariable>()).Concat(node.EvaluationContext != null ? node.GetVariables() : Enumerable.Empty<DaxVariable>()))
				.Where(v => (resultType.HasFlag(ResultType.Numeric) && v.Result.IsScalar && v.Result.DataType.IsNumeric()) ||
							(resultType.HasFlag(ResultType.String) && v.Result.IsScalar && v.Result.DataType == DataType.String) ||
							(resultType.HasFlag(ResultType.Date) && v.Result.IsScalar && v.Result.DataType == DataType.DateTime) ||
							(resultType.HasFlag(ResultType.Table) && v.Result.IsTable)).ToList();

			// The last matching variable is marked for default selection.
			var lastVar = variables.LastOrDefault();
			return variables.Select(v => new AutoCompleteItem()
			{
				DisplayText = v.Name,
				AdditionalDisplayText = v.Result.DataType.ToString(),
				ReplaceText = v.Name,
				OrderText = v.Name,
				ItemType = AutoCompleteItemType.Variable,
				Priority = priority,
				TooltipTitle = "Variable",
				Tag = v,
				DefaultSelect = v == lastVar
			});
		}

		private IEnumerable<AutoCompleteItem> GetACItemsForFunctions(ResultType resultType, int priority)
		{
			// Keeps functions returning any requested result kind. Deprecated and not-recommended
			// functions are hidden unless the settings show them.
			return GetACItemsForFunctions(priority, DaxMetadata.Functions.Values.Where(f => ((resultType.HasFlag(ResultType.Table) && f.ReturnsTable()) || (resultType.HasFlag(ResultType.Numeric) && f.ReturnsNumeric()) || (resultType.HasFlag(ResultType.String) && f.ReturnsText()) || resultType.HasFlag(ResultType.Date) && f.ReturnsDate()) && (settings.ShowNotRecommendedFunctions || (!f.NotRecommended && !f.Deprecated))));
		}

		private IEnumerable<AutoCompleteItem> GetACItemsForFunctions(int priority, IEnumerable<FunctionMetadata> functions)
		{
			return functions.Select(f => new AutoCompleteItem()
			{
				DisplayText = f.Name,
				ReplaceText = f.Name,
				OrderText = f.Name,
				ItemType = AutoCompleteItemType.Function,
				Priority = priority,
				TooltipTitle = f.Name,
				TooltipDescription = f.Description,
				Tag = f
			});
		}

		private IEnumerable<AutoCompleteItem> GetACItemsForFunctions(int priority, params int[] functions)
		{
			// Looks functions up by token number in the metadata dictionary.
			return GetACItemsForFunctions(priority, functions.Select(f => DaxMetadata.Functions[f]));
		}

		/// <summary>
		/// Formats and inserts autocompleted text at the current caret position
		/// </summary>
		public void Complete(AutoCompleteItem item)
		{
			// A completion that arrives while the state is Hidden is ignored.
			if (State == State.Hidden)
				return;

			// Record usage for future use if the preselct setting is set
			if (settings.PreselectFromPastUsage)
			{
				// Usage is recorded only when preselection from past usage is enabled. The filter
				// typed is mapped to the chosen item, and the item's count is raised.
				if (!string.IsNullOrEmpty(filterString))
					AutoCompleteManager.sessionSearchItemMap[filterString] = item.DisplayText;

				if (AutoCompleteManager.sessionItemScoreMap.ContainsKey(item.DisplayText))
					++AutoCompleteManager.sessionItemScoreMap[item.DisplayText];
				else
					AutoCompleteManager.sessionItemScoreMap[item.DisplayText] = 1;
			}

			// Insert the replace text
			Close();
			// Close runs first. The suspend flag then keeps the editor events raised by the
			// insertion from reopening the popup.
			suspendAutoComplete = true;

			// A custom insertion callback on the item overrides its replace text, anchor and
			// caret.
			var insertion = item.Insertion?.Invoke(item);
			var replaceText = insertion?.ReplaceText ?? item.ReplaceText;
			var insertionAnchor = insertion?.AfterInsertionAnchor ?? item.AfterInsertionAnchor;
			var insertionCaret = insertion?.AfterInsertionCaret ?? item.AfterInsertionCaret;
			var shouldMovePosition = false;
			var tokenAtPos = DaxParserHelper.GetTokenAtPos(editor.Tokens, editor.Position);
			// If the caret sits on a token closed by its delimiter, the replacement extends past
			// that delimiter, so the token is not left with a duplicate closer.
			var replaceTo = IsQuotedRight(tokenAtPos) ? tokenAtPos.StopIndex + 1 : editor.Position;

			if (item.ItemType == AutoCompleteItemType.Function)
			{
				// Functions get parentheses, and the caret lands between them. For "SUM" with
				// replaceFrom 10, "SUM()" is 5 characters long and the caret ends at 14.
				replaceText += formatOptions.SpaceAfterFunction ? " ()" : "()";
				shouldMovePosition = true;
			}
			var posAfterInserting = replaceText.Length - (shouldMovePosition ? 1 : 0);

			editor.PerformAutoComplete(replaceFrom, replaceTo, replaceText, replaceFrom + posAfterInserting);

			// A negative offset counts from the end of the inserted text, and a positive one from
			// replaceFrom. A zero caret with a positive anchor puts the caret at the end, which
			// selects from the anchor to the end.
			if (insertionAnchor != 0 || insertionCaret != 0)
				editor.SetSelection(((insertionCaret < 0 || (insertionAnchor > insertionCaret && insertionCaret == 0)) ? posAfterInserting : 0) + replaceFrom + insertionCaret, ((insertionAnchor < 0) ? posAfterInserting : 0) + replaceFrom + insertionAnchor);

			// Catchup on events
			suspendAutoComplete = false;
			// Resetting replaceFrom to -1 means the next DetermineState has to set a new start.
			replaceFrom = -1;

			// In NewWord mode after a function, the text is re-tokenized and the character at pos
			// - 1 is replayed, so state detection runs again. Here pos still holds the value
			// captured before the insertion.
			if (pos > 0 && item.ItemType == AutoCompleteItemType.Function && settings.AutoCompleteMode == Configuration.AutoCompleteMode.NewWord)
			{
				var lastCharacter = this.editor.GetTextRange(this.pos - 1, 1);
				this.editor.Tokenize();
				HandleEditorCharAdded(lastCharacter[0]);
			}
		}

		internal void DoEscape()
		{
			Close();
		}

		private bool InternalKeyDown(KeyEventArgs e)
		{
			// Keys are intercepted only while the popup is visible; otherwise the editor handles
			// them.
			if (Popup.Visible)
			{
				// Handle special keys
				switch (e.KeyCode)
				{
					case Keys.Tab:
					case Keys.Return:
						// Tab or Return completes the selected item. With no selection, the key
						// falls through to the editor.
						if (Popup.SelectedItem != null)
						{
							editor.AutoComplete(Popup.SelectedItem);
							return true;
						}
						break;
					case Keys.Escape:
						DoEscape();
						return true;

					// Handle P/D keys and arrows, but only if acPopup is visible and direction is up or down
					case Keys.Prior:
					case Keys.Next:
					case Keys.Up:
					case Keys.Down:
						// Navigation keys with any modifier close the popup and go to the editor.
						// Without modifiers they move the popup's selection.
						if (e.Modifiers != Keys.None)
						{
							Close();
							return false;
						}
						Popup.HandleKey(e);
						return true;
				}
			}
			return false;
		}

		public void Close()
		{
			Log("Close");
			// Clearing these resets State to Hidden and drops the calltip. The Closed event fires
			// only if the popup was actually visible.
			isVisible = false;
			filterString = "";
			calltipInfo = null;
			if (Popup.Visible)
			{
				Popup.Hide();
				Closed?.Invoke(this, new EventArgs());
			}
		}
	}
}
