// Part of the stand-in for the DAX analyzer library (Dax.Analyzer): flag tests on ParamType values.
using Dax.Analyzer.Parser;

namespace Dax.Analyzer.Util
{
    public static class ParamTypeExtensions
    {
        /// <summary>True when value shares at least one bit with flags.</summary>
        public static bool HasAnyFlag(this ParamType value, ParamType flags)
        {
            return (value & flags) != 0;
        }

        /// <summary>True when value holds any of the flags; the callers pass only single-bit members, so it tests the same as HasAnyFlag.</summary>
        public static bool HasAnyFlagX(this ParamType value, ParamType flags)
        {
            return HasAnyFlag(value, flags);
        }

        /// <summary>True when value holds every bit of flags.</summary>
        public static bool HasAllFlags(this ParamType value, ParamType flags)
        {
            return (value & flags) == flags;
        }
    }
}
