using System;
using System.Linq;
using Dax.Analyzer.Ast;
using Dax.Analyzer.Ast.Visitor;

namespace DaxscillaEditor.Features.AutoComplete
{
    public partial class AutoCompleteManager
    {
        /// <summary>
        /// True when the node itself or one of its ancestors is a T that satisfies the predicate.
        /// </summary>
        private bool IsIn<T>( DaxBaseNode node, Func<T, bool> predicate ) where T : DaxBaseNode
        {
            return new[] { node }.Concat( node.Ancestors() ).OfType<T>().Any( predicate );
        }
    }
}
