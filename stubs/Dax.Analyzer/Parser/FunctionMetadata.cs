// Part of the stand-in for the DAX analyzer library (Dax.Analyzer): what is known about one DAX function.
using System.Collections.Generic;
using System.Linq;

namespace Dax.Analyzer.Parser
{
    public enum ReturnValue
    {
        None,
        Numeric,
        Integer,
        Currency,
        Boolean,
        Text,
        DateTime,
        Variant,
        Table
    }

    public class FunctionMetadata
    {
        internal FunctionMetadata(string name, int token, string description, ReturnValue returns,
            bool notRecommended, bool deprecated, IReadOnlyList<ParameterGroupMetadata> groups)
        {
            Name = name;
            Token = token;
            Description = description;
            Returns = returns;
            NotRecommended = notRecommended;
            Deprecated = deprecated;
            ParameterGroups = groups;
            Parameters = groups.SelectMany(g => g.Parameters).ToArray();
            HasRepeatableParameters = groups.Any(g => g.Repeatable) || Parameters.Any(p => p.Repeatable);
        }

        public string Name { get; }
        public string Description { get; }
        public int Token { get; }
        public ParameterMetadata[] Parameters { get; }
        public IReadOnlyList<ParameterGroupMetadata> ParameterGroups { get; }
        public bool HasRepeatableParameters { get; }
        public ReturnValue Returns { get; }
        public bool NotRecommended { get; }
        public bool Deprecated { get; }

        public bool ReturnsNumeric() => Returns == ReturnValue.Numeric || Returns == ReturnValue.Integer ||
            Returns == ReturnValue.Currency || Returns == ReturnValue.Boolean || Returns == ReturnValue.Variant;

        public bool ReturnsDate() => Returns == ReturnValue.DateTime || Returns == ReturnValue.Variant;

        public bool ReturnsText() => Returns == ReturnValue.Text || Returns == ReturnValue.Variant;

        public bool ReturnsTable() => Returns == ReturnValue.Table;
    }

    public class ParameterMetadata
    {
        public string Name { get; internal set; }
        public string Description { get; set; }
        public bool Optional { get; internal set; }
        public bool Repeatable { get; internal set; }
    }

    public class ParameterGroupMetadata
    {
        internal ParameterGroupMetadata(ParameterMetadata[] parameters, bool repeatable, bool optional)
        {
            Parameters = parameters;
            Repeatable = repeatable;
            Optional = optional;
        }

        public ParameterMetadata[] Parameters { get; }
        public bool Repeatable { get; }
        public bool Optional { get; }
    }
}
