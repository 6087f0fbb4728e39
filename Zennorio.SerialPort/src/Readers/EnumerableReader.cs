/*
 * Serves a fixed list of items, one per Read call, each produced by invoking a stored function at
 * read time so values can be computed, or exceptions thrown, lazily. Close moves the index to the
 * end, and IsOpen reports exhaustion from that same index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mechanical.Conditions;
using Mechanical.Collections;

namespace Zennorio.SerialPort.Readers
{
    public class EnumerableReader<T> : ISerialPortReader<T>
    {
        private readonly List<Func<T>> items;
        private int currentIndex;

        public EnumerableReader(IEnumerable<Func<T>> items)
        {
            Ensure.That(items).NotNullOrSparse();
            this.items = new List<Func<T>>(items);
        }

        public EnumerableReader(IEnumerable<T> items)
            : this(WrapItems(items))
        {
        }

        public EnumerableReader(params T[] items)
            : this(WrapItems(items))
        {
        }

        public void Close()
        {
            currentIndex = items.Count;
        }

        /// <summary>
        /// An empty list leaves the reader closed from the start.
        /// </summary>
        public bool IsOpen => currentIndex != items.Count;

        private static IEnumerable<Func<T>> WrapItems(IEnumerable<T> items)
        {
            if (items == null)
            {
                return null;
            }
            // Each element is captured in its own closure, and the lazy Select is enumerated by
            // the List constructor.
            return items.Select(i => (Func<T>)(() => i));
        }

        public bool Read(out T data)
        {
            if (!IsOpen)
            {
                data = default(T);
                return false;
            }

            var func = items[currentIndex];
            // The index advances before the call, so an item whose function throws is skipped on
            // the next Read; the catch stores that item's index.
            currentIndex++;
            try
            {
                data = func();
                return true;
            }
            catch (Exception ex)
            {
                ex.Store("index", currentIndex - 1);
                throw;
            }
        }
    }
}
