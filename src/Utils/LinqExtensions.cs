/*
 * Merges two sequences by key, combining elements that share a key through a caller-supplied merge
 * function instead of keeping only the first one. Both public overloads check their arguments and
 * then call a private iterator. The iterator reads the first sequence and then the second into a
 * dictionary, folding each repeated key into the element already stored.
 */
using System.Runtime.CompilerServices;

namespace Eltador.PluginRegistration.Utils;

public static class LinqExtensions
{
    /// <summary>
    /// Starting capacity for the set and the dictionary; both grow as more keys arrive.
    /// </summary>
    private const int DefaultInternalSetCapacity = 7;
    
    #region UnionBy
    public static IEnumerable<TSource> UnionBy<TSource, TKey>(this IEnumerable<TSource> first,
                                                              IEnumerable<TSource> second,
                                                              Func<TSource, TKey> keySelector,
                                                              Func<TSource, TSource, TSource> mergeFunc)
    {
        // A null comparer makes the HashSet and Dictionary fall back to the default equality
        // comparer for TKey.
        return UnionBy(first, second, keySelector, null, mergeFunc);
    }

    public static IEnumerable<TSource> UnionBy<TSource, TKey>(this IEnumerable<TSource> first,
                                                              IEnumerable<TSource> second,
                                                              Func<TSource, TKey> keySelector,
                                                              IEqualityComparer<TKey>? comparer,
                                                              Func<TSource, TSource, TSource> mergeFunc)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        ArgumentNullException.ThrowIfNull(keySelector);
        ArgumentNullException.ThrowIfNull(mergeFunc);

        return UnionByIterator(first, second, keySelector, comparer, mergeFunc);
    }
    #endregion UnionBy
    
    #region UnionByIterator
    private static IEnumerable<TSource> UnionByIterator<TSource, TKey>(IEnumerable<TSource> first,
                                                                       IEnumerable<TSource> second,
                                                                       Func<TSource, TKey> keySelector,
                                                                       IEqualityComparer<TKey>? comparer,
                                                                       Func<TSource, TSource, TSource> mergeFunc)
    {
        // The set only records which keys have been seen; Fill uses it to choose between adding
        // and merging.
        var set = new HashSet<TKey>(DefaultInternalSetCapacity, comparer);
        var result = new Dictionary<TKey, TSource>(DefaultInternalSetCapacity, comparer);
        foreach (var element in first) Fill(element);
        foreach (var element in second) Fill(element);
        // The method contains no yield, so both inputs are fully enumerated when UnionBy is
        // called, and the dictionary's value collection is returned.
        return result.Values;

        void Fill(TSource element)
        {
            var key = keySelector(element);
            if (set.Add(key))
            {
                result.Add(key, element);
            }
            else
            {
                // Merging folds from the left: if 'a' maps to 1 and 2 in first and to 3 in second,
                // the stored value becomes merge(merge(1, 2), 3).
                result[key] = mergeFunc(result[key], element);
            }
        }
    }
    #endregion UnionByIterator
}
