/*
 * Small array helpers for traffic control.
 */
namespace SimpleCore.Library
{
    public static class Extensions
    {
        /// <summary>Index of the first element equal to value, or -1.</summary>
        public static int IndexOf<T>(T[] array, T value) => System.Array.IndexOf(array, value);
    }
}
