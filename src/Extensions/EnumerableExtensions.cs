/*
 * Gives a left outer join that pairs each outer element with every inner element sharing its key,
 * or with default(TInner) when none does.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.EfstaEs.Extensions
{
    internal static class EnumerableExtensions
    {
        /// <summary>
        /// The null checks sit outside the iterator, so they throw at call time and not on the
        /// first enumeration.
        /// </summary>
        private static IEnumerable<(TOuter OuterElement, TInner InnerElement)> LeftOuterJoin<TOuter, TInner, TKey>(
            this IEnumerable<TOuter> outer,
            IEnumerable<TInner> inner,
            Func<TOuter, TKey> outerKeySelector,
            Func<TInner, TKey> innerKeySelector)
        {
            if (outer == null)
                throw new ArgumentNullException("outer");
            if (inner == null)
                throw new ArgumentNullException("inner");
            if (outerKeySelector == null)
                throw new ArgumentNullException("outerKeySelector");
            if (innerKeySelector == null)
                throw new ArgumentNullException("innerKeySelector");

            return outer.LeftOuterJoinCore(inner, outerKeySelector, innerKeySelector);
        }

        private static IEnumerable<(TOuter OuterElement, TInner InnerElement)> LeftOuterJoinCore<TOuter, TInner, TKey>(
            this IEnumerable<TOuter> outer,
            IEnumerable<TInner> inner,
            Func<TOuter, TKey> outerKeySelector,
            Func<TInner, TKey> innerKeySelector)
        {
            // The inner sequence is read once into a lookup when enumeration starts. Outer order
            // is kept.
            var groupedInner = inner.ToLookup(innerKeySelector);
            foreach (var outerItem in outer)
            {
                var key = outerKeySelector(outerItem);
                // For example, outer keys [1,2] with inner keys [1,1] give (o1,i1a), (o1,i1b),
                // (o2,default).
                if (groupedInner.Contains(key))
                    foreach (var innerItem in groupedInner[key])
                        yield return (outerItem, innerItem);
                else
                    yield return (outerItem, default(TInner));
            }
        }
    }
}
