// Stand-in for the maker's utility libraries (LessokajiWeaverUtilities, LessokajiWeaver,
// Lessokaji, FundamentalLib, EnumApi, Utilities and Topaz), which cannot be obtained. Only the
// members SimpleCore calls are here, written from their callers; namespaces that SimpleCore
// imports but takes nothing from hold an empty internal class so that the imports resolve.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;

/// <summary>Plane geometry helpers; angles are in degrees.</summary>
public static class LessMath
{
    public static double dist(double x1, double y1, double x2, double y2)
    {
        return Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
    }

    public static double clamp(double v, double min, double max)
    {
        return v < min ? min : v > max ? max : v;
    }

    /// <summary>Difference a - b wrapped into [-180, 180).</summary>
    public static float thDiff(float a, float b)
    {
        var d = (a - b) % 360;
        if (d < -180) d += 360;
        if (d >= 180) d -= 360;
        return d;
    }

    /// <summary>Places the relative pose b in the frame of pose a: (x, y, th) of b seen from the world.</summary>
    public static Tuple<float, float, float> Transform2D(Tuple<float, float, float> a, Tuple<float, float, float> b)
    {
        var rad = a.Item3 / 180 * Math.PI;
        var c = (float)Math.Cos(rad);
        var s = (float)Math.Sin(rad);
        return Tuple.Create(a.Item1 + b.Item1 * c - b.Item2 * s, a.Item2 + b.Item1 * s + b.Item2 * c, a.Item3 + b.Item3);
    }

    /// <summary>Whether p lies inside (or on) the convex four-corner polygon given in order around its outline.</summary>
    public static bool IsPointInPolygon4(Vector2[] polygon, Vector2 p)
    {
        int sign = 0;
        for (int i = 0; i < 4; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % 4];
            var cross = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
            if (Math.Abs(cross) < 1e-4) continue;
            var s = Math.Sign(cross);
            if (sign == 0) sign = s;
            else if (s != sign) return false;
        }
        return true;
    }
}

public static class ExceptionFormatter
{
    /// <summary>Type, message and stack of an exception and of each inner exception.</summary>
    public static string FormatEx(this Exception ex)
    {
        var s = $"{ex.GetType().Name}: {ex.Message}\r\n{ex.StackTrace}";
        return ex.InnerException == null ? s : s + "\r\n--- inner: " + FormatEx(ex.InnerException);
    }
}

/// <summary>Typed form of ConvertToDict: the fields as an instance of T.</summary>
public static class StringDictConvert<T>
{
    public static T Convert(Dictionary<string, string> fields)
    {
        var r = Activator.CreateInstance(typeof(T));
        foreach (var kv in StringDictConvert.ConvertToDict(fields, typeof(T)))
            typeof(T).GetField(kv.Key).SetValue(r, kv.Value);
        return (T)r;
    }
}

public static class StringDictConvert
{
    /// <summary>
    /// Converts the string values whose keys name a public field of type to that field's type;
    /// a key the type has no field for is dropped, and a field with no key keeps its default.
    /// </summary>
    public static Dictionary<string, object> ConvertToDict(Dictionary<string, string> fields, Type type)
    {
        var r = new Dictionary<string, object>();
        var defaults = Activator.CreateInstance(type);
        foreach (var f in type.GetFields())
        {
            if (fields.TryGetValue(f.Name, out var str))
                r[f.Name] = ConvertValue(str, f.FieldType);
            else
                r[f.Name] = f.GetValue(defaults);
        }
        return r;
    }

    /// <summary>An array is written as "[a,b]", each item converted to the element type.</summary>
    private static object ConvertValue(string str, Type type)
    {
        if (type.IsArray)
        {
            var items = str.Trim().TrimStart('[').TrimEnd(']').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var array = Array.CreateInstance(type.GetElementType(), items.Length);
            for (var i = 0; i < items.Length; i++)
                array.SetValue(ConvertValue(items[i], type.GetElementType()), i);
            return array;
        }
        return type == typeof(string) ? str
            : type.IsEnum ? Enum.Parse(type, str)
            : type == typeof(bool) && str == "" ? true
            : Convert.ChangeType(str, type, System.Globalization.CultureInfo.InvariantCulture);
    }
}

public static class ArrayDeconstruction
{
    /// <summary>Takes the first three items; items past the end read as the default.</summary>
    public static void Deconstruct<T>(this T[] array, out T first, out T second, out T third)
    {
        first = array.Length > 0 ? array[0] : default;
        second = array.Length > 1 ? array[1] : default;
        third = array.Length > 2 ? array[2] : default;
    }
}

public static class TypeExtensions
{
    /// <summary>Nested types of the type and of every base type.</summary>
    public static Type[] GetNestedTypesIncludingBase(this Type type)
    {
        var ls = new List<Type>();
        for (var t = type; t != null; t = t.BaseType)
            ls.AddRange(t.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic));
        return ls.Where(t => !t.IsAbstract && !t.ContainsGenericParameters).ToArray();
    }

    /// <summary>Whether some base class of type is a construction of the open generic class.</summary>
    public static bool InheritsFromSomeGeneric(this Type type, Type generic)
    {
        for (var t = type.BaseType; t != null; t = t.BaseType)
            if (t.IsGenericType && t.GetGenericTypeDefinition() == generic)
                return true;
        return false;
    }
}

namespace Utilities
{
    public static class Enssentials
    {
        public static readonly List<Assembly> Loaded = new List<Assembly>();

        /// <summary>Registers an assembly with the utilities once.</summary>
        public static void Load(Assembly asm)
        {
            lock (Loaded)
                if (!Loaded.Contains(asm))
                    Loaded.Add(asm);
        }
    }
}

namespace LessokajiWeaver.MagicAttributes
{
    /// <summary>Marks a property whose value the maker's weaver replaces with build information at compile time.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ReplaceWithCompileInfoAttribute : Attribute { }
}

namespace LessokajiWeaverUtilities.Utilities.MaxValueKeeper
{
    /// <summary>Keeps the largest values added to it.</summary>
    public interface IMaxKeeper<T>
    {
        void Add(T value);
        T[] GetArray();
    }
}

namespace FundamentalLib
{
    public static class MethodInfoExtensions
    {
        /// <summary>Invokes the method on obj with the arguments given.</summary>
        public static object I(this MethodInfo method, object obj, params object[] args)
        {
            return method.Invoke(obj, args);
        }
    }
}

namespace FundamentalLib.Utilities
{
    public static class ExceptionExtension
    {
        public static string FormatEx(Exception ex) => ExceptionFormatter.FormatEx(ex);
    }

    /// <summary>A binary min-heap: Dequeue gives the smallest item by CompareTo.</summary>
    public class Heap<T> where T : IComparable
    {
        private readonly List<T> items = new List<T>();

        public int Count => items.Count;

        public void Enqueue(T item)
        {
            items.Add(item);
            for (int i = items.Count - 1; i > 0;)
            {
                int parent = (i - 1) / 2;
                if (items[i].CompareTo(items[parent]) >= 0) break;
                (items[i], items[parent]) = (items[parent], items[i]);
                i = parent;
            }
        }

        public T Dequeue()
        {
            var top = items[0];
            items[0] = items[items.Count - 1];
            items.RemoveAt(items.Count - 1);
            for (int i = 0; ;)
            {
                int l = i * 2 + 1, r = l + 1, m = i;
                if (l < items.Count && items[l].CompareTo(items[m]) < 0) m = l;
                if (r < items.Count && items[r].CompareTo(items[m]) < 0) m = r;
                if (m == i) break;
                (items[i], items[m]) = (items[m], items[i]);
                i = m;
            }
            return top;
        }
    }
}

namespace Lessokaji.Diagnosing
{
    /// <summary>Timing marks over one process-wide stopwatch.</summary>
    public static class Tic
    {
        private static readonly System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> marks = new();

        public static long ElapsedTicks() => watch.ElapsedTicks;

        /// <summary>Records a named mark at the current time.</summary>
        public static void At(string mark) => marks[mark] = watch.ElapsedTicks;

        public static double MillisSpan(long ticks) => ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    }
}

namespace LessokajiWeaverUtilities { internal class Holder { } }
namespace LessokajiWeaverUtilities.Utilities { internal class Holder { } }
namespace LessokajiWeaverUtilities.Utilities.I18N { internal class Holder { } }
namespace LessokajiWeaverUtilities.Utilities.BuilderUtility { internal class Holder { } }
namespace LessokajiWeaverUtilities.Extensions.PrimitiveType { internal class Holder { } }
namespace LessokajiWeaver.Utilities { internal class Holder { } }
namespace Lessokaji { internal class Holder { } }
namespace EnumApi { internal class Holder { } }
namespace Topaz { internal class Holder { } }
namespace Topaz.Shapes { internal class Holder { } }
namespace Topaz.PluginBase { internal class Holder { } }
namespace Topaz.Dynamics { internal class Holder { } }
