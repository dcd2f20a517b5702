using System.Collections.Generic;

namespace FenneMex.U
{
    public static class ListExtensions
    {
        /// <summary>
        /// Adds the item, creating the list first when it is null; returns the list.
        /// </summary>
        public static List<T> AddAndCreateIfNeeded<T>(this List<T> list, T item)
        {
            if (list == null) list = new List<T>();
            list.Add(item);
            return list;
        }
    }
}
