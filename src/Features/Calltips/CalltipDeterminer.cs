/*
 * Works out the call tip to show for a cursor position in a token stream of function-call
 * expressions. GetCalltip scans left from the cursor to find the function token that owns the
 * cursor and the index of the argument being typed. It balances bracket token types and counts
 * commas as it goes, then scans right to collect the start tokens of later arguments. The
 * resulting CalltipRequest goes to GetCalltipInfoInternal, which looks up the function's metadata
 * by token type and hands it to a builder suited to that function's parameter layout. Each builder
 * returns a syntax string, an inclusive highlight range and a description, and some builders add
 * alternative signatures when the arguments so far fit more than one form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;
using Dax.Analyzer.Parser;
using Dax.Analyzer.Util;
using static Dax.Analyzer.Parser.DaxParserHelper;

namespace DaxscillaEditor.Features.Calltips
{
    public class CalltipDeterminer
    {
        /// <summary>
        /// Description used by GetSimpleCalltip when the cursor is past the end of a function that
        /// declares no parameters.
        /// </summary>
        static readonly string NoParams = "This function does not take any parameters.";
        /// <summary>
        /// Format string whose {0} is the declared parameter count and whose {1} is the plural
        /// suffix, so a count of 1 gives "parameter" and 2 gives "parameters".
        /// </summary>
        static readonly string TooManyParams = "This function does not take more than {0} parameter{1}.";

       
        /// <summary>
        /// Returns null when no usable token is near the position or no enclosing function is
        /// found. With parametersOnly set, a function name under the cursor is not answered on its
        /// own, and only the enclosing call is looked for; GetAllCalltip relies on this to find a
        /// call's parent.
        /// </summary>
        public static CalltipInfo GetCalltip(IReadOnlyList<IToken> tokens, int position, bool parametersOnly)
        {
            // A negative result is read as the bitwise complement of an index, so it is handled by
            // the next two checks.
            var baseIndex = GetTextTokenIndexNear(tokens, position);

            // When the complemented index lies past the end of the list, the cursor is after every
            // token, so the last token is used as the base.
            if (~baseIndex >= tokens.Count)
                baseIndex = tokens.Count - 1;

            // Any other negative result means no base token, so there is no call tip.
            if (baseIndex < 0)
                return null;

            var token = tokens[baseIndex];

            // The first non-ignored token after the base is found so that a keyword can be told
            // apart from a keyword used as a function call.
            IToken nextToken = null;
            for (var i = baseIndex + 1; i < tokens.Count; i++)
            {
                if (!IsIgnored(tokens[i]))
                {
                    nextToken = tokens[i];
                    break;
                }
            }

            // A keyword counts as a function name only when the next real token is type 402, one
            // of the types the scan below treats as opening. The tip then describes the function
            // itself and carries no parameter tokens.
            if (IsFunction(token) &&
                (!IsKeyword(token) || (nextToken != null && nextToken.Type == 402)) &&
                !parametersOnly)
            {
                return GetCalltipInfo(new CalltipRequest(tokens, token));
            }
            
            // nestLevel counts closing tokens passed that are still unmatched, and paramIndex
            // counts top-level commas, which gives the zero-based argument index. groupLevel
            // counts unmatched openers that turned out not to be calls.
            var nestLevel = 0;
            var paramIndex = 0;
            var groupLevel = 0;
            var parameterTokens = new List<IToken>();

            // The backward scan starts at the base token and moves toward the start of the stream.
            for (int pos = baseIndex; pos >= 0; pos--)
            {
                var tk = tokens[pos];
                // Tokens starting at or after the cursor are skipped, so a comma directly at the
                // cursor does not yet count as a separator.
                if (IsIgnored(tk) || tk.StartIndex >= position)
                    continue;

                switch (tk.Type)
                {
                    case 404:
                        // Only commas at the current level belong to the call being sought; commas
                        // inside a balanced inner pair are ignored.
                        if (nestLevel == 0)
                        {
                            // The token after the comma marks the start of that argument.
                            nextToken = GetNext(tk, tokens);

                            // When GetNext yields a token with index -1, the comma itself stands
                            // in as the argument's start token.
                            if (nextToken.TokenIndex == -1)
                                nextToken = tk;

                            parameterTokens.Add(nextToken);
                            paramIndex++;
                        }
                        break;

                    case 401:
                    case 403:
                        // A closer seen while scanning left must be matched by an opener further
                        // left before commas count again.
                        nestLevel++;
                        break;

                    case 400:
                    case 402:
                        if (nestLevel == 0)
                        {
                            // Open paren means found an unbalanced, which is a param
                            parameterTokens.Add(GetNext(tk, tokens));

                            // The token just before the unmatched opener is the candidate function
                            // name.
                            var functionToken = GetPrevNonIgnoredToken(tokens, pos, 1, out _);

                            // The unmatched parenthesis may belong to a grouping rather than a
                            // call; the scan then continues outward to the next enclosing level,
                            // counting arguments afresh, as the commas passed were inside it.
                            if (IsFunction(functionToken))
                            {
                                // groupLevel is passed as the starting depth so that the forward
                                // scan first consumes the closers of any grouping pairs the cursor
                                // sits inside before it reaches the call's own closer.
                                AddParamsOnRight(baseIndex + 1, groupLevel, tokens, ref parameterTokens);

                                // Tokens gathered backward and forward arrive out of order, so
                                // they are sorted by source position before use.
                                parameterTokens.Sort((t1, t2) => t1.StartIndex.CompareTo(t2.StartIndex));

                                return GetCalltipInfo(new CalltipRequest(tokens, functionToken, parameterTokens, paramIndex));
                            }

                            // The opener was only a grouping, so the arguments collected so far
                            // belong to it and are discarded.
                            paramIndex = 0;
                            parameterTokens.Clear();
                            groupLevel++;
                        }
                        else
                        {
                            // This opener matches a closer passed earlier, so one level of nesting
                            // is closed.
                            nestLevel--;
                        }
                        break;
                }
            }

            return null;
        }

        /// <summary>
        /// Scans right from the cursor, inside nestLevel groupings of the current call, to its
        /// closing parenthesis, adding the start token of each argument after a top-level comma.
        /// </summary>
        static void AddParamsOnRight(int tokenIndex, int nestLevel, IReadOnlyList<IToken> tokens, ref List<IToken> parameterTokens)
        {
            // Counts opener types up and closer types down. It stops at the first closer reached
            // at depth zero, or at the end of the stream when the call is unclosed.
            for (var i = tokenIndex; i < tokens.Count; i++)
            {
                var tk = tokens[i];
                switch (tk.Type)
                {
                    // Comma means a param
                    case 404:
                        if (nestLevel == 0)
                        {
                            // A comma that is the final token has no next token to add.
                            if (i < tokens.Count - 1)
                                parameterTokens.Add(GetNext(tokens[i], tokens));
                        }
                        break;

                    case 400:
                    case 402:
                        // Openers start an inner pair whose commas are not arguments of this call.
                        nestLevel++;
                        break;

                    case 401:
                    case 403:
                        if (nestLevel == 0)
                        {
                            // Close paren & nestLevel == 0, end found
                            return;
                        }
                        else
                        {
                            // This closer only ends an inner pair, so the scan continues.
                            nestLevel--;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Steps back over delta non-ignored tokens, stopping at index 0. It also reports the index
        /// reached through functionTokenIndex.
        /// </summary>
        static IToken GetPrevNonIgnoredToken(IReadOnlyList<IToken> tokens, int pos, int delta, out int functionTokenIndex)
        {
            while (delta > 0 && pos > 0)
            {
                pos--;
                if (!IsIgnored(tokens[pos]))
                    delta--;
            }

            functionTokenIndex = pos;
            return pos < 0 ? tokens[tokens.Count - 1] : tokens[pos];
        }

        /// <summary>
        /// Builds a tip from the flat parameter list. A negative index highlights the function
        /// name. An index inside the list highlights that parameter. An index past the list yields
        /// an empty highlight and a too-many-parameters message.
        /// </summary>
        static CalltipInfo GetSimpleCalltip(FunctionMetadata function, int paramIndex)
        {
            var info = new CalltipInfo();

            // Determine parameter
            info.Function = function;
            info.ParameterIndex = paramIndex;

            var sh = GetSyntaxHighlightSimple(function, paramIndex);

            info.Syntax = sh.Syntax;

            if (paramIndex < 0)
            {
                // Highlight full function
                info.Description = function.Description;
                info.HighlightFrom = 0;
                // The highlight end is inclusive, so a name of length 3 gives the range 0 to 2.
                info.HighlightUntil = info.Function.Name.Length - 1;
            }
            else if (paramIndex < function.Parameters.Length)
            {
                info.Parameter = function.Parameters[paramIndex];
                info.Description = info.Parameter.Description;
                info.HighlightFrom = sh.HighlightFrom;
                info.HighlightUntil = sh.HighlightTo;
            }
            else
            {
                info.HighlightFrom = 0;
                // A HighlightUntil below HighlightFrom leaves nothing highlighted.
                info.HighlightUntil = -1;
                info.Description = function.Parameters.Length == 0
                    ? NoParams
                    : string.Format(TooManyParams, function.Parameters.Length, function.Parameters.Length == 1 ? "" : "s");
            }

            return info;
        }

        static CalltipInfo GetAllCalltip(FunctionMetadata function, CalltipRequest request)
        {
            // For these three token types, while the cursor is on the name or the first argument,
            // the tip offers a table form and a column-list form instead of the generic repeating
            // layout.
            if ((function.Token == 12 || function.Token == 16 || function.Token == 216) && request.CurrentParamIndex <= 0)
            {
                // Re-runs the scan from the function's own start with parametersOnly set, which
                // yields the call that encloses this one, if there is any.
                var parent = GetCalltip(request.Tokens, request.FunctionToken.StartIndex, true);

                // The empty-argument form is offered only when the enclosing call is token type 29
                // or 30 and this call sits in its second or later argument.
                var canBeEmpty = parent != null &&
                                 (parent.FunctionToken == 29 || parent.FunctionToken == 30) &&
                                 parent.ParameterIndex > 0;

                // Ranges are inclusive offsets into the syntax text. The name is followed by " (
                // ", so for a three-letter name "Table" spans 6 to 10 and "Column1" spans 6 to 12.
                var nameRange = (0, function.Name.Length - 1);
                var tableRange = (function.Name.Length + 3, function.Name.Length + 7);
                var columnRange = (function.Name.Length + 3, function.Name.Length + 9);

                var info = new CalltipInfo(function, $"{function.Name} ( Table )", request.CurrentParamIndex,
                    request.CurrentParamIndex == -1 ? function.Description : function.Parameters[0].Description,
                    request.CurrentParamIndex == -1 ? nameRange : tableRange);

                info.AddAlternative($"{function.Name} ( Column1 , [Column2] , ... )",
                    request.CurrentParamIndex == -1 ? nameRange : columnRange,
                    request.CurrentParamIndex == -1 ? function.Description : function.Parameters[0].Description);

                if (canBeEmpty)
                {
                    info.AddAlternative($"{function.Name} ( )", nameRange, new ParameterMetadata
                    {
                        Description = function.Token == 16 ?
                            "Removes all filters from the filter context, restoring the last shadow filter context." : 
                            "Removes all filters from the filter context."
                    });
                }

                return info;
            }

            // Type 15, and any call past the first argument, falls through to the generic
            // repeating-tail layout.
            return GetCalltipTailRepeatable(function, request.CurrentParamIndex);
        }

        /// <summary>
        /// The first two arguments use the flat list. From index 2 on, the highlight comes from
        /// parameter group 0, counted from index 0.
        /// </summary>
        static CalltipInfo GetDataTableCalltip(FunctionMetadata function, CalltipRequest request)
        {
            if (request.CurrentParamIndex <= 1)
                return GetSimpleCalltip(function, request.CurrentParamIndex);

            var info = GetCalltipUsingParameterGroups(function, 0, request.CurrentParamIndex, 0);

            // At an even index with nothing after the cursor, the argument may instead begin group
            // 1, so that signature is offered as an alternative.
            if (request.CurrentParamIndex % 2 == 0 && request.RemainingParams == 0)
                info.AddAlternativeUsingParameterGroups(1, request.CurrentParamIndex);

            return info;
        }

        /// <summary>
        /// An argument of token type 396 marks the start of the third parameter group. Before any
        /// such argument, the second group is used, counted from index 1.
        /// </summary>
        static CalltipInfo GetSummarizeGroupByCalltip(FunctionMetadata function, CalltipRequest request)
        {
            if (request.CurrentParamIndex <= 0)
                return GetSimpleCalltip(function, request.CurrentParamIndex);

            // Indexes ParameterTokens by the current argument index, so the list must hold an
            // entry for every argument up to the cursor.
            var isCurrentName = request.ParameterTokens[request.CurrentParamIndex].Type == 396;
            var firstNameParamIndex = request.ParameterTokens.FirstIndexOf(t => t.Type == 396);

            CalltipInfo info;

            // Once a type 396 argument is at or before the cursor, the layout switches to group 2,
            // counted from that argument. When that argument is at index 1, group 1 is left out of
            // the syntax because no arguments from it were given.
            if (isCurrentName || (firstNameParamIndex >= 0 && firstNameParamIndex < request.CurrentParamIndex))
            {
                info = GetCalltipUsingParameterGroups(function, 2, request.CurrentParamIndex, firstNameParamIndex, 
                    firstNameParamIndex == 1 ? new[] { 1 } : null);
            }
            else
            {
                info = GetCalltipUsingParameterGroups(function, 1, request.CurrentParamIndex, 1);

                // With nothing after the cursor, the argument could also be the first of group 2,
                // so that form is added as an alternative.
                if (isCurrentName || request.RemainingParams == 0)
                {
                    info.AddAlternativeUsingParameterGroups(2, request.CurrentParamIndex,
                        request.CurrentParamIndex, request.CurrentParamIndex == 1 ? new[] { 1 } : null, isCurrentName);
                }
            }

            return info;
        }
        
        /// <summary>
        /// Apart from the name-only case, every argument is read through parameter group 0, counted
        /// from index 0.
        /// </summary>
        static CalltipInfo GetCalltipIsOnOrAfter(FunctionMetadata function, CalltipRequest request)
        {
            if (request.CurrentParamIndex == -1)
                return GetSimpleCalltip(function, request.CurrentParamIndex);

            return GetCalltipUsingParameterGroups(function, 0, request.CurrentParamIndex, 0);
        }

        /// <summary>
        /// Splits the arguments into three runs. The first is leading full column references (or
        /// type 403 tokens). The second runs from the first argument that is neither. The third
        /// runs from the first type 396 argument. The cursor's run decides which parameter group is
        /// highlighted.
        /// </summary>
        static CalltipInfo GetSummarizeColumnsGroupByCalltip(FunctionMetadata function, CalltipRequest request)
        {
            if (request.CurrentParamIndex == -1)
                return GetSimpleCalltip(function, request.CurrentParamIndex);

            var firstGroupParamIndex = request.ParameterTokens.FirstIndexOf(t =>
                !IsFullColumnRef(t, request.Tokens) && 
                t.Type != 403);

            // A missing boundary becomes int.MaxValue so that the comparisons below treat it as
            // never reached.
            if (firstGroupParamIndex == -1)
                firstGroupParamIndex = int.MaxValue;

            var firstNameParamIndex = request.ParameterTokens.FirstIndexOf(t => 
                t.Type == 396);

            if (firstNameParamIndex == -1)
                firstNameParamIndex = int.MaxValue;

            var currentParamIndex = request.CurrentParamIndex;

            // Group columns
            if (currentParamIndex < firstGroupParamIndex && currentParamIndex < firstNameParamIndex)
            {
                var info = GetCalltipUsingParameterGroups(function, 0, currentParamIndex, 0);

                // If there are more parameters definetly this is correct signature
                if (request.RemainingParams > 0)
                    return info;

                // With no arguments after the cursor, the current argument could equally start
                // group 1 or group 2, so both are offered. Group 1 is left out of the group 2
                // form.
                info.AddAlternativeUsingParameterGroups(1, currentParamIndex, currentParamIndex);
                info.AddAlternativeUsingParameterGroups(2, currentParamIndex, currentParamIndex, new[] { 1 });

                return info;
            }

            // Group parameters without name
            else if (currentParamIndex >= firstGroupParamIndex && currentParamIndex < firstNameParamIndex)
            {
                var info = GetCalltipUsingParameterGroups(function, 1, currentParamIndex, firstGroupParamIndex);

                if (request.RemainingParams > 0)
                    return info;

                info.AddAlternativeUsingParameterGroups(2, currentParamIndex, currentParamIndex);

                // When the cursor is on the first argument of the unnamed run, the argument might
                // still be a column, so the group 0 form is offered too.
                if (currentParamIndex == firstGroupParamIndex)
                    info.AddAlternativeUsingParameterGroups(0, currentParamIndex);

                return info;
            }

            // Parameters with name
            else if (currentParamIndex >= firstNameParamIndex)
            {
                // Group 1 is left out when no unnamed group argument comes before the first named
                // one. Groups 0 and 1 are both left out when the named run starts at index 0.
                var info = GetCalltipUsingParameterGroups(function, 2, currentParamIndex, firstNameParamIndex, 
                    firstGroupParamIndex > firstNameParamIndex 
                        ? new[] { 1 } 
                        : firstNameParamIndex == 0 
                            ? new[] { 0, 1 } 
                            : null);

                // If there are more parameters definetly this is correct signature
                if (request.RemainingParams > 0)
                    return info;

                // When the cursor is on the first named argument, it could still be an unnamed
                // group argument, so that reading is offered as an alternative.
                if (currentParamIndex == firstNameParamIndex)
                    info.AddAlternativeUsingParameterGroups(1, currentParamIndex, firstNameParamIndex);

                return info;
            }

            return null;
        }

        /// <summary>
        /// Renders every non-skipped parameter group and returns the inclusive highlight of the
        /// parameter at baseParameterIndex within groupIndex. Example: for a group of two
        /// parameters starting at argument 1, argument 4 is offset 3, which gives parameter 1 of
        /// the group and a repetition count of 2.
        /// </summary>
        internal static string GetSyntaxUsingParameterGroups(FunctionMetadata function, int groupIndex, int baseParameterIndex, 
            int firstGroupParamIndex, int[] skipGroups,
            out (int, int) highlight)
        {
            highlight = (0, 0);

            var parameterGroups = function.ParameterGroups;
            // The offset from the group's first argument, modulo the group size, picks the
            // parameter inside the group; integer division plus one gives how many repetitions
            // have been reached.
            var paramIndex = (baseParameterIndex - firstGroupParamIndex) % parameterGroups[groupIndex].Parameters.Length;
            var groupsCount = 1 + (baseParameterIndex - firstGroupParamIndex) / parameterGroups[groupIndex].Parameters.Length;

            var syntax = $"{function.Name} ( ";
            var firstParam = true;
            for (var j = 0; j < parameterGroups.Count; j++)
            {
                if (skipGroups != null && skipGroups.Contains(j))
                    continue;

                // When the highlighted repetition is past the first, a repeatable group starts
                // with an ellipsis standing for the earlier repetitions. The ellipsis is skipped
                // if the previous group was also repeatable, because that group already ended with
                // one.
                if (parameterGroups[j].Repeatable && groupsCount > 1)
                {
                    // Check that previos group was not repeatable otherwise ...., was alreay added
                    if (j == 0 || !parameterGroups[j - 1].Repeatable)
                        syntax += !firstParam ? " , ..." : "... , ";
                }

                // Parameters are separated by " , ". A parameter is bracketed when it or its group
                // is optional.
                for (var i = 0; i < parameterGroups[j].Parameters.Length; i++)
                {
                    var isParamOptional = parameterGroups[j].Optional || parameterGroups[j].Parameters[i].Optional;

                    if (!firstParam)
                        syntax += " , ";

                    firstParam = false;

                    if (j != groupIndex)
                    {
                        syntax += isParamOptional
                            ? $"[{parameterGroups[j].Parameters[i].Name}]"
                            : parameterGroups[j].Parameters[i].Name;
                    }
                    else
                    {
                        if (i == paramIndex)
                            highlight.Item1 = syntax.Length;

                        // Inside the highlighted group, repeatable parameters carry the repetition
                        // number. For example, with a group of N and E, repetition 2 renders as
                        // "N2 , E2".
                        if (parameterGroups[j].Repeatable)
                            syntax += isParamOptional
                                ? $"[{parameterGroups[j].Parameters[i].Name}{groupsCount}]"
                                : $"{parameterGroups[j].Parameters[i].Name}{groupsCount}";
                        else
                            syntax += isParamOptional
                                ? $"[{parameterGroups[j].Parameters[i].Name}]"
                                : $"{parameterGroups[j].Parameters[i].Name}";

                        // Item2 is inclusive, so it points at the last character written.
                        if (i == paramIndex)
                            highlight.Item2 = syntax.Length - 1;
                    }
                }

                // Each repeatable group is followed by an ellipsis for further repetitions.
                if (parameterGroups[j].Repeatable)
                    syntax += " , ...";
            }

            syntax += ")";
            return syntax;
        }

        /// <summary>
        /// The first three arguments use the flat list. From index 3 on, arguments cycle through
        /// parameter group 1.
        /// </summary>
        static CalltipInfo GetCalltipConcatenatex(FunctionMetadata function, CalltipRequest request)
        {
            if (request.CurrentParamIndex <= 2)
                return GetSimpleCalltip(function, request.CurrentParamIndex);

            return GetCalltipUsingParameterGroups(function, 1, request.CurrentParamIndex, 3);
        }

        /// <summary>
        /// Same index arithmetic as GetSyntaxUsingParameterGroups, so Parameter and Description
        /// match the highlighted slot.
        /// </summary>
        static CalltipInfo GetCalltipUsingParameterGroups(FunctionMetadata function, int groupIndex, 
            int baseParameterIndex, int firstGroupParamIndex,
            int[] skipGroups = null)
        {
            var info = new CalltipInfo
            {
                Function = function,
                ParameterIndex = baseParameterIndex
            };

            var parameterGroups = function.ParameterGroups;
            // Highligted parameter can be inside 1st group
            var paramIndex = (baseParameterIndex - firstGroupParamIndex) % parameterGroups[groupIndex].Parameters.Length;

            info.Parameter = parameterGroups[groupIndex].Parameters[paramIndex];
            info.Description = info.Parameter.Description;
            info.Syntax = GetSyntaxUsingParameterGroups(function, groupIndex, baseParameterIndex,
                firstGroupParamIndex, skipGroups, out var highlight);
            info.HighlightFrom = highlight.Item1;
            info.HighlightUntil = highlight.Item2;
            
            return info;
        }

        /// <summary>
        /// Fills in the token data every builder needs: the argument tokens in stream order and the
        /// function token's index and start offset.
        /// </summary>
        static CalltipInfo GetCalltipInfo(CalltipRequest request)
        {
            var info = GetCalltipInfoInternal(request);
            if (info != null)
            {
                info.ParameterTokens = request.ParameterTokens.OrderBy(t => t.TokenIndex).ToList();
                info.FunctionTokenIndex = request.FunctionToken.TokenIndex;
                info.FunctionTokenPosition = request.FunctionToken.StartIndex;
            }
            return info;
        }

        static CalltipInfo GetCalltipInfoInternal(CalltipRequest request)
        {
            var functionType = request.FunctionToken.Type;
            var paramIndex = request.CurrentParamIndex;
            var remainingParams = request.RemainingParams;

            // A function token type with no metadata entry gives no tip.
            if (!DaxMetadata.Functions.TryGetValue(functionType, out var function))
                return null;

            switch (functionType)
            {
                case 69:
                    return GetDataTableCalltip(function, request);

                case 40:
                case 185:
                case 271:
                {
                    var info = GetSimpleCalltip(function, paramIndex);

                    // This functions can end with whitespace without actual param
                    if (paramIndex == 2 && remainingParams == 0)
                        info.AddAlternative(2, 3);

                    return info;
                }
                case 116:
                case 252:
                    return GetSummarizeGroupByCalltip(function, request);

                case 253:
                    return GetSummarizeColumnsGroupByCalltip(function, request);

                case 12:
                case 15:
                case 16:
                case 216:
                    return GetAllCalltip(function, request);

                default:
                {
                    // Functions without repeatable parameters always get the flat layout.
                    // Repeatable functions not listed below get no tip.
                    if (!function.HasRepeatableParameters)
                        return GetSimpleCalltip(function, paramIndex);

                    switch (functionType)
                    {
                        case 14:
                        case 29:
                        case 30:
                        case 41:
                        case 44:
                        case 50:
                        case 65:
                        case 140:
                        case 220:
                        case 222:
                        case 272:
                        case 278:
                            return GetCalltipTailRepeatable(function, paramIndex);

                        case 10:
                        case 49:
                        case 154:
                        case 227:
                        case 232:
                        case 255:
                            return GetCalltipDoubleTailRepeatable(function, paramIndex, remainingParams);

                        case 126:
                        case 139:
                            return GetCalltipIsOnOrAfter(function, request);

                        case 46:
                            return GetCalltipConcatenatex(function, request);

                        default:
                            return null;
                    }
                }
            }
        }

        /// <summary>
        /// Syntax text with the inclusive character range of one parameter; both ends stay 0 when
        /// no parameter matches the index.
        /// </summary>
        private struct SyntaxHighlight
        {
            public string Syntax;
            public int HighlightFrom;
            public int HighlightTo;
        }

        /// <summary>
        /// Each parameter is written with a trailing space and separated by ", ". For example, F
        /// with A and optional B gives "F ( A , [B] )", and index 1 highlights 8 to 10.
        /// </summary>
        static SyntaxHighlight GetSyntaxHighlightSimple(FunctionMetadata function, int highlightParamIndex)
        {
            var syntaxHighlight = default(SyntaxHighlight);

            var parameters = function.Parameters;
            var parameterCount = parameters.Length;
            var syntax = $"{function.Name} ( ";
            for (var i = 0; i < parameterCount; i++)
            {
                var p = parameters[i];

                if (i > 0)
                    syntax += ", ";

                if (i == highlightParamIndex)
                    syntaxHighlight.HighlightFrom = syntax.Length;

                syntax += p.Optional ? $"[{p.Name}] " : $"{p.Name} ";

                if (i == highlightParamIndex)
                    syntaxHighlight.HighlightTo = syntax.Length - 2;
            }

            syntax += ")";

            syntaxHighlight.Syntax = syntax;

            return syntaxHighlight;
        }

        /// <summary>
        /// For functions whose last declared parameter repeats. A negative index highlights the
        /// name. Indexes past the list map onto the last parameter, and the syntax is extended up
        /// to the highlighted slot.
        /// </summary>
        static CalltipInfo GetCalltipTailRepeatable(FunctionMetadata function, int highlightParamIndex)
        {
            var info = new CalltipInfo();

            info.Function = function;

            info.ParameterIndex = highlightParamIndex;
            // Math.Min clamps indexes past the end to the repeating last parameter.
            info.Parameter = highlightParamIndex >= 0
                ? function.Parameters[Math.Min(highlightParamIndex, function.Parameters.Length - 1)]
                : null;

            info.Description = info.Parameter?.Description ?? function.Description;
            info.HighlightFrom = 0;
            info.HighlightUntil = info.Function.Name.Length - 1;

            var isLastParamOptional = function.Parameters[function.Parameters.Length - 1].Optional;
            var parameters = function.Parameters;
            var parameterCount = parameters.Length;
            var syntax = $"{function.Name} ( ";
            for (var i = 0; i < Math.Max(parameterCount, highlightParamIndex + 1); i++)
            {
                var p = parameters[Math.Min(i, parameterCount - 1)];

                if (i > 0)
                    syntax += ", ";

                // The last declared parameter and its repetitions are numbered from 1. For
                // example, with Table and Expr, index 1 renders Expr1 and index 3 renders Expr3.
                var index = i >= parameterCount - 1 ? $"{i - parameterCount + 2}" : "";

                if (i == highlightParamIndex)
                    info.HighlightFrom = syntax.Length;

                // Repetitions beyond the declared list are always bracketed. The last declared one
                // is bracketed only when it is optional.
                syntax += i >= parameterCount || (isLastParamOptional && i == parameterCount - 1) ? $"[{p.Name}{index}] " : $"{p.Name}{index} ";

                if (i == highlightParamIndex)
                    info.HighlightUntil = syntax.Length - 2;
            }
            syntax += ", ...)";

            info.Syntax = syntax;
            return info;
        }

        static CalltipInfo GetCalltipSpecificParameter(FunctionMetadata function, List<int[]> paramGroups)
        {
            return null;
        }

        /// <summary>
        /// Handles a layout of leading required parameters, then a repeating pair, then at most one
        /// optional tail parameter. Any other shape throws NotSupportedException. The syntax shows
        /// the first pair and the highlighted pair, with an ellipsis for the pairs between them.
        /// </summary>
        static CalltipInfo GetCalltipDoubleTailRepeatable(FunctionMetadata function, int highlightParamIndex, int remainingParams)
        {
            var parameters = function.Parameters;
            var parameterCount = parameters.Length;

            // The count of leading parameters that are neither optional nor repeatable is where
            // the repeating pair begins.
            var firstRepeatableIndex = parameters.TakeWhile(p => !p.Optional && !p.Repeatable).Count();
            var optionalTailCount = parameters.Reverse().TakeWhile(p => p.Optional && !p.Repeatable).Count();
            var doubleLastParamMode = optionalTailCount == 1;
            // Which repetition of the pair holds the cursor. For example, with one leading
            // parameter, argument 4 is offset 3, which gives pair 1 and declared parameter 2.
            var highlightedRepeatableGroup = highlightParamIndex >= firstRepeatableIndex
                ? (highlightParamIndex - firstRepeatableIndex) / 2
                : -1;
            // Maps the argument back to the declared parameter whose metadata describes it.
            var paramIndex = highlightParamIndex < firstRepeatableIndex
                ? highlightParamIndex
                : (highlightParamIndex - firstRepeatableIndex) % 2 + firstRepeatableIndex;

            if (parameterCount != firstRepeatableIndex + 2 + optionalTailCount)
                throw new NotSupportedException();

            if (!parameters[firstRepeatableIndex].Repeatable)
                throw new NotSupportedException();

            if (!parameters[firstRepeatableIndex + 1].Repeatable)
                throw new NotSupportedException();

            if (parameters[firstRepeatableIndex].Optional != parameters[firstRepeatableIndex + 1].Optional)
                throw new NotSupportedException();

            if (optionalTailCount > 1)
                throw new NotSupportedException();

            if (doubleLastParamMode && !parameters[firstRepeatableIndex + 2].Optional)
                throw new NotSupportedException();

            if (doubleLastParamMode && parameters[firstRepeatableIndex + 2].Repeatable)
                throw new NotSupportedException();

            var info = new CalltipInfo();

            info.Function = function;
            info.HighlightUntil = function.Name.Length - 1;

            var syntax = $"{function.Name} ( ";

            string singleMode = null;

            for (var i = 0; i < firstRepeatableIndex; i++)
            {
                if (i > 0)
                    syntax += ", ";

                if (i == highlightParamIndex)
                    info.HighlightFrom = syntax.Length;

                syntax += parameters[i].Name;

                if (i == highlightParamIndex)
                    info.HighlightUntil = syntax.Length - 1;
            }

            // Pair 0 is always written. Pairs between the first and the highlighted one are
            // collapsed into a single ellipsis, written once at r == 1.
            for (var r = 0; r <= Math.Max(highlightedRepeatableGroup, 0); r++)
            {
                if (r == 1 && r < highlightedRepeatableGroup)
                    syntax += ", ...";

                if (r >= 1 && r < highlightedRepeatableGroup)
                    continue;

                for (var ri = 0; ri < 2; ri++)
                {
                    int index = firstRepeatableIndex + r * 2 + ri;

                    // With an optional tail and nothing after the cursor, the first slot of a
                    // later pair may really be the tail parameter, so the text so far is saved to
                    // build that alternative.
                    if (doubleLastParamMode && remainingParams == 0 && ri == 0 && r == highlightedRepeatableGroup && index == highlightParamIndex && r > 0)
                        singleMode = syntax;

                    if (index > 0)
                        syntax += ", ";

                    if (index == highlightParamIndex)
                        info.HighlightFrom = syntax.Length;

                    // Only the first pair is shown as required; later repetitions are bracketed.
                    var arg = r == 0
                        ? $"{parameters[ri + firstRepeatableIndex].Name}{r + 1}"
                        : $"[{parameters[ri + firstRepeatableIndex].Name}{r + 1}]";

                    syntax += arg;

                    if (index == highlightParamIndex)
                        info.HighlightUntil = syntax.Length - 1;
                }
            }

            syntax += ", ...";

            if (doubleLastParamMode)
            {
                var lastParam = parameters.Last();
                syntax += $", [{lastParam.Name}]";

                // Alternative mode
                if (singleMode != null)
                {
                    // The alternative highlights just the tail parameter: it starts after the ", "
                    // about to be appended and ends at its closing bracket.
                    var singleModeAlternative = singleMode.Length + 2;
                    singleMode += $", [{lastParam.Name}]";

                    info.AddAlternative(singleMode + " ) ",
                        (singleModeAlternative, singleMode.Length - 1),
                        lastParam);
                }
            }

            syntax += " ) ";

            info.Syntax = syntax;
            // Index -1 falls back to the function's description and leaves Parameter null.
            info.Description = paramIndex == -1 ? function.Description : parameters[paramIndex].Description;
            info.Parameter = paramIndex >= 0 ? parameters[paramIndex] : null;
            info.ParameterIndex = highlightParamIndex;
            
            return info;
        }

    }
}
