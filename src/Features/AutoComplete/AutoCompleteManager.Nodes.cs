using System;
using Dax.Analyzer.Ast;

namespace DaxscillaEditor.Features.AutoComplete
{
    public partial class AutoCompleteManager
    {
        /// <summary>
        /// True when the node itself or one of its ancestors is a T that satisfies the predicate.
        /// </summary>
        private bool IsIn<T>( DaxBaseNode node, Func<T, bool> predicate ) where T : DaxBaseNode
        {
            for (var n = node; n != null; n = n.Parent)
            {
                if (n is T t && predicate( t ))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
