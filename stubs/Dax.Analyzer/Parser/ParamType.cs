// Part of the stand-in for the DAX analyzer library (Dax.Analyzer): the kinds of argument a function parameter takes.
using System;

namespace Dax.Analyzer.Parser
{
    [Flags]
    public enum ParamType
    {
        None = 0,
        Numeric = 1 << 0,
        String = 1 << 1,
        Date = 1 << 2,
        Integer = 1 << 3,
        Logical = 1 << 4,
        Table = 1 << 5,
        Filter = 1 << 6,
        ColumnReference = 1 << 7,
        TableReference = 1 << 8,
        MeasureReference = 1 << 9,
        MeasureRefWOSelf = 1 << 10,
        Measure = 1 << 11,
        AnyScalar = 1 << 12,
        Name = 1 << 13,
        Region = 1 << 14,
        Order = 1 << 15,
        Ties = 1 << 16,
        Interval = 1 << 17,
        DataType = 1 << 18,
        PathType = 1 << 19,
        CrossFilterDirection = 1 << 20,
        Frequency = 1 << 21,
        Basis = 1 << 22,
        BasicScalar = Numeric | String | Date | Integer,
        Expression = BasicScalar,
        ExpressionWithTableOrColumn = Expression | Table | AnyScalar,
        Any = Expression | Table
    }
}
