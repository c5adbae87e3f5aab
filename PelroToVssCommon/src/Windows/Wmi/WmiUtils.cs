/*
 * Provides an extension that disposes each non-null item in a sequence. A null sequence throws
 * ArgumentNullException. If one Dispose call throws, the loop stops and the later items are not
 * disposed.
 */
namespace PelroTo.Vss.Common.Windows.Wmi
{
    using System;
    using System.Collections.Generic;

    public static class WmiUtils
    {
        public static void DisposeAll<T>(this IEnumerable<T> collection) where T : IDisposable
        {
            if (collection == null)
            {
                throw new ArgumentNullException(nameof(collection));
            }

            foreach (T item in collection)
            {
                if (item != null)
                {
                    item.Dispose();
                }
            }
        }
    }
}
