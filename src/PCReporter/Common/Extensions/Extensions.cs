using System.Collections.Generic;
using System.Linq;

namespace PCReporter.Common.Extensions
{
    public static class Extensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }

        /// <summary>
        /// Adds the item unless an equal item is already there.
        /// </summary>
        public static void AddIfUnique<T>(this ICollection<T> collection, T item)
        {
            if (!collection.Contains(item))
            {
                collection.Add(item);
            }
        }

        /// <summary>
        /// The license key as read from license.key, without surrounding white space.
        /// </summary>
        public static string ToLicenseFormat(this string text)
        {
            return text.Trim();
        }
    }
}
