/*
 * Holds one shared static string-to-int dictionary, which this class never initialises.
 */
using System.Collections.Generic;

namespace Embedded
{
    sealed class LookupTable
    {
        internal static Dictionary<string, int> Lookup;
    }
}
