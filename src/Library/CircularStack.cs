/*
 * A fixed-capacity stack: once full, each push overwrites the oldest item.
 */
using System.Collections.Generic;

namespace SimpleCore.Library
{
    public class CircularStack<T>
    {
        private readonly T[] items;
        private int top;
        private int size;

        public CircularStack(int capacity)
        {
            items = new T[capacity];
        }

        public void Push(T item)
        {
            items[top] = item;
            top = (top + 1) % items.Length;
            if (size < items.Length) size++;
        }

        public int Size() => size;

        /// <summary>Position 1 is the latest item; null past the items held.</summary>
        public T Peek(int n)
        {
            if (n < 1 || n > size) return default;
            return items[((top - n) % items.Length + items.Length) % items.Length];
        }

        /// <summary>All items, latest first.</summary>
        public T[] GetAll()
        {
            var r = new List<T>();
            for (int i = 1; i <= size; i++) r.Add(Peek(i));
            return r.ToArray();
        }
    }
}
