/*
 * Moves a list element: removes it at fromIndex, then inserts it at toIndex in the shortened list.
 */
using System.Collections.Generic;

namespace Ixvera.Ctlrsvc.JDFProcessor.Server
{
    public static class ListExtensions
    {
        public static void Move<T>(this List<T> list, int fromIndex, int toIndex)
        {
            T element = list[fromIndex];
            list.RemoveAt(fromIndex);
            list.Insert(toIndex, element);
        }

    }
}
