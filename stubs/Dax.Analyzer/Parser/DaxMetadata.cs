// Part of the stand-in for the DAX analyzer library (Dax.Analyzer): the DAX function list, read from the embedded DaxFunctions.txt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dax.Analyzer.Parser
{
    public static partial class DaxMetadata
    {
        const int FirstFunctionToken = 5;

        static readonly Dictionary<char, ParamType> TypeCodes = new Dictionary<char, ParamType>
        {
            ['E'] = ParamType.Expression, ['N'] = ParamType.Numeric, ['S'] = ParamType.String,
            ['D'] = ParamType.Date, ['I'] = ParamType.Integer, ['L'] = ParamType.Logical,
            ['T'] = ParamType.Table, ['F'] = ParamType.Filter, ['C'] = ParamType.ColumnReference,
            ['R'] = ParamType.TableReference, ['M'] = ParamType.Measure, ['U'] = ParamType.MeasureReference,
            ['W'] = ParamType.MeasureRefWOSelf, ['A'] = ParamType.AnyScalar, ['K'] = ParamType.Name,
            ['O'] = ParamType.Order, ['X'] = ParamType.Ties, ['V'] = ParamType.Interval,
            ['Y'] = ParamType.DataType, ['P'] = ParamType.PathType, ['Z'] = ParamType.CrossFilterDirection,
            ['Q'] = ParamType.Frequency, ['B'] = ParamType.Basis, ['G'] = ParamType.Region
        };

        static readonly Dictionary<char, string> TypeWords = new Dictionary<char, string>
        {
            ['E'] = "an expression giving a scalar value", ['N'] = "a number", ['S'] = "a text value", ['D'] = "a date",
            ['I'] = "a whole number", ['L'] = "TRUE or FALSE", ['T'] = "a table expression",
            ['F'] = "a condition on columns or a filter table", ['C'] = "a column reference",
            ['R'] = "a table of the model", ['M'] = "a measure", ['U'] = "a date column",
            ['W'] = "the name of the new column, in double quotes", ['A'] = "a column",
            ['K'] = "a column to group by", ['O'] = "ASC or DESC", ['X'] = "SKIP or DENSE",
            ['V'] = "DAY, MONTH, QUARTER or YEAR", ['Y'] = "a data type keyword", ['P'] = "TEXT or INTEGER",
            ['Z'] = "BOTH, NONE, ONEWAY, ONEWAY_LEFTFILTERS or ONEWAY_RIGHTFILTERS",
            ['Q'] = "payments a year: 1, 2 or 4", ['B'] = "the day count basis, 0 to 4", ['G'] = "a region"
        };

        static readonly Dictionary<char, ReturnValue> ReturnCodes = new Dictionary<char, ReturnValue>
        {
            ['-'] = ReturnValue.None, ['N'] = ReturnValue.Numeric, ['I'] = ReturnValue.Integer,
            ['C'] = ReturnValue.Currency, ['B'] = ReturnValue.Boolean, ['S'] = ReturnValue.Text,
            ['D'] = ReturnValue.DateTime, ['V'] = ReturnValue.Variant, ['T'] = ReturnValue.Table
        };

        static readonly string[] FilterModifiers = { "KEEPFILTERS", "USERELATIONSHIP", "CROSSFILTER", "REMOVEFILTERS" };

        const ParamType TableOrColumnTypes = ParamType.Table | ParamType.TableReference | ParamType.ColumnReference |
            ParamType.AnyScalar | ParamType.Name | ParamType.Filter | ParamType.Measure | ParamType.MeasureReference;

        public static IReadOnlyDictionary<int, FunctionMetadata> Functions => Loaded.Functions;

        public static IReadOnlyDictionary<(string, string), ParamType> ParameterNameToTypeMap => Loaded.Types;

        public static bool IsFilterFunction(FunctionMetadata function)
        {
            return function.ReturnsTable() ||
                function.Name.StartsWith("ALL", StringComparison.Ordinal) ||
                FilterModifiers.Contains(function.Name);
        }

        public static bool AllowedInScalarPredicate(FunctionMetadata function)
        {
            return !function.ReturnsTable() && function.Returns != ReturnValue.None &&
                function.Parameters.All(p => (ParameterNameToTypeMap[(function.Name, p.Name)] & TableOrColumnTypes) == 0);
        }

        static class Loaded
        {
            public static readonly Dictionary<int, FunctionMetadata> Functions = new Dictionary<int, FunctionMetadata>();
            public static readonly Dictionary<(string, string), ParamType> Types = new Dictionary<(string, string), ParamType>();

            static Loaded()
            {
                using (var stream = typeof(DaxMetadata).Assembly.GetManifestResourceStream("DaxFunctions.txt"))
                using (var reader = new StreamReader(stream))
                {
                    var token = FirstFunctionToken;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Trim().Length == 0 || line.StartsWith("#"))
                            continue;

                        var function = ParseFunction(line, token++);
                        Functions.Add(function.Token, function);
                    }
                }
            }

            // NAME|return code and flags|groups|description; see the head of DaxFunctions.txt.
            static FunctionMetadata ParseFunction(string line, int token)
            {
                var fields = line.Split('|');
                var name = fields[0].Trim();
                var returnField = fields[1].Trim();
                var groups = new List<ParameterGroupMetadata>();

                foreach (var groupText in fields[2].Split(';').Select(g => g.Trim()).Where(g => g.Length > 0))
                {
                    var text = groupText;
                    var repeatable = false;
                    var optional = false;
                    while (text[0] == '*' || text[0] == '?')
                    {
                        repeatable |= text[0] == '*';
                        optional |= text[0] == '?';
                        text = text.Substring(1);
                    }

                    var parameters = text.Split(',').Select(p => ParseParameter(name, p.Trim(), repeatable)).ToArray();
                    groups.Add(new ParameterGroupMetadata(parameters, repeatable, optional));
                }

                if (groups.Count == 0)
                    groups.Add(new ParameterGroupMetadata(new ParameterMetadata[0], false, false));

                return new FunctionMetadata(name, token, fields[3].Trim(),
                    ReturnCodes[returnField[0]], returnField.Contains('!'), returnField.Contains('~'), groups);
            }

            // [Name:Codes=description]... or Name:Codes...=description: brackets for optional, dots for repeating.
            static ParameterMetadata ParseParameter(string functionName, string text, bool inRepeatableGroup)
            {
                var parameter = new ParameterMetadata { Repeatable = inRepeatableGroup };
                if (text.EndsWith("...", StringComparison.Ordinal))
                {
                    parameter.Repeatable = true;
                    text = text.Substring(0, text.Length - 3);
                }

                if (text.StartsWith("[", StringComparison.Ordinal) && text.EndsWith("]", StringComparison.Ordinal))
                {
                    parameter.Optional = true;
                    text = text.Substring(1, text.Length - 2);
                }

                var equals = text.IndexOf('=');
                var description = equals < 0 ? null : text.Substring(equals + 1).Trim();
                var head = equals < 0 ? text : text.Substring(0, equals);
                if (head.EndsWith("...", StringComparison.Ordinal))
                {
                    parameter.Repeatable = true;
                    head = head.Substring(0, head.Length - 3);
                }

                var nameAndCodes = head.Split(':');
                var codes = nameAndCodes[1].Trim();

                parameter.Name = nameAndCodes[0].Trim();
                parameter.Description = description ??
                    $"{parameter.Name.Replace('_', ' ')}: {TypeWords[codes[0]]}.";

                var type = codes.Aggregate(ParamType.None, (t, c) => t | TypeCodes[c]);
                if (Types.TryGetValue((functionName, parameter.Name), out var known) && known != type)
                    throw new InvalidDataException($"Parameter {parameter.Name} of {functionName} has two types.");

                Types[(functionName, parameter.Name)] = type;
                return parameter;
            }
        }
    }
}
