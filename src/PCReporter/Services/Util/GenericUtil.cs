using System.Collections.Generic;
using System.Linq;

namespace PCReporter.Services.Util
{
    public class GenericUtil<T>
    {
        /// <summary>
        /// Compares two lists for their content.
        /// </summary>
        /// <param name="l1">Source list</param>
        /// <param name="l2">Target list</param>
        /// <returns>True, if two list have exactly the same content (duplicates included).Otherwser, false.</returns>
        public static bool ListCompare(List<T> l1, List<T> l2)
        {
            // Two nulls count as equal, but exactly one null does not.
            if (l1 == null && l2 != null) return false;
            else if (l2 == null && l1 != null) return false;
            else if (l1 == null && l2 == null) return true;
            else if (l1 == l2) return true; // reference level equals
            else if (l1.Count() != l2.Count()) return false;

            // Matched items are removed from a copy so each element of l2 pairs once: [a, a, b] vs
            // [a, b, b] is false. Order is ignored, and l2 is left unchanged.
            List<T> l2Copy = new List<T>(l2);

            foreach (T c1 in l1)
            {
                bool matchFound = false;

                foreach (T c2 in l2Copy)
                {
                    if (object.Equals(c1, c2))
                    {
                        // Removing and then breaking at once keeps the inner loop from continuing
                        // over a modified list.
                        l2Copy.Remove(c2);
                        matchFound = true;
                        break;
                    }
                }

                if (!matchFound)
                    return false;
            }

            return true;
        }
    }
}
