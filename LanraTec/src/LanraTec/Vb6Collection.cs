/*
 * Implements the VBA Collection interface over a dictionary keyed by the Key argument, so COM
 * callers can add, look up, count, remove and enumerate items. Before and After are ignored, and
 * enumeration yields values only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LanraTec
{
    public class Vb6Collection : VBA._Collection
    {
        private readonly Dictionary<object, object> _items = new Dictionary<object, object>();

        public void Add(ref object Item, [Optional] ref object Key, [Optional] ref object Before, [Optional] ref object After)
        {
            // Dictionary.Add throws on a duplicate key or a null key.
            _items.Add(Key, Item);
        }

        public int Count()
        {
            return _items.Count;
        }

        public IEnumerator GetEnumerator()
        {
            return _items.Values.GetEnumerator();
        }

        /// <summary>
        /// Looks up by key only, never by position; an unknown key throws KeyNotFoundException.
        /// </summary>
        public object Item(ref object Index)
        {
            return _items[Index];
        }

        public void Remove(ref object Index)
        {
            _items.Remove(Index);
        }

    }
}
