// Stand-in for the analytics server's core library (TelreRex.Analytics.Core), which cannot be had
// here: only what TelreRex.Analytics.Config uses.
using System.Collections.Generic;

namespace TelreRex.Analytics.Core
{
    public static class Collections
    {
        /// <summary>
        /// Swaps keys and values; a value that stands under two keys throws ArgumentException.
        /// </summary>
        public static IReadOnlyDictionary< TValue, TKey > CreateReverseDictionary< TKey, TValue >(
            IReadOnlyDictionary< TKey, TValue > dictionary )
        {
            var reverse = new Dictionary< TValue, TKey >();
            foreach (var pair in dictionary)
                reverse.Add( pair.Value, pair.Key );
            return reverse;
        }
    }
}
