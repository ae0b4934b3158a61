// Part of the stand-in for the DAX analyzer library (Dax.Analyzer): small helpers the project calls.
using System;
using System.Collections.Generic;
using Microsoft.AnalysisServices.Tabular;

namespace Dax.Analyzer.Util
{
    public static class DaxObjectNameComparison
    {
        /// <summary>DAX object names compare case-insensitively.</summary>
        public static bool EqualsI( this string a, string b )
        {
            return string.Equals( a, b, StringComparison.OrdinalIgnoreCase );
        }
    }

    public static class EnumerableExtensions
    {
        public static int FirstIndexOf<T>( this IEnumerable<T> source, Func<T, bool> predicate )
        {
            var index = 0;
            foreach (var item in source)
            {
                if (predicate( item ))
                {
                    return index;
                }

                index++;
            }

            return -1;
        }
    }

    public static class DataTypeExtensions
    {
        public static bool IsNumeric( this DataType dataType )
        {
            return dataType == DataType.Int64 || dataType == DataType.Double || dataType == DataType.Decimal;
        }

        public static bool IsDateOrNumeric( this DataType dataType )
        {
            return dataType == DataType.DateTime || IsNumeric( dataType );
        }
    }
}
