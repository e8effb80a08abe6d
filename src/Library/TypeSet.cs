/*
 * Holds at most one value per static type: Add replaces the value stored under its type, AddArray
 * appends its items to the array stored under T[], and Get returns the value of that type, or the
 * default when none is stored.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace SimpleCore.Library
{
    public class TypeSet
    {
        private readonly ConcurrentDictionary<Type, object> values = new ConcurrentDictionary<Type, object>();

        public void Add<T>(T value) => values[typeof(T)] = value;
        public void AddArray<T>(T[] value) => Add((Get<T[]>() ?? Array.Empty<T>()).Concat(value).ToArray());
        public bool Exist<T>() => values.ContainsKey(typeof(T));
        public T Get<T>() => values.TryGetValue(typeof(T), out var v) ? (T)v : default;
    }
}
