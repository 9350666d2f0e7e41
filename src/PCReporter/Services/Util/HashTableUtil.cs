using System.Collections;
using System.Linq;

namespace PCReporter.Services.Util
{
    public static class HashTableUtil
    {
        /// <summary>
        /// Determines whether two hashtable objects are equal
        /// </summary>
        /// <param name="ht1">First hashtable</param>
        /// <param name="ht2">Second hashtable</param>
        /// <returns>True if the objects are equal. False otherwise</returns>
        public static bool CheckIfEqual(Hashtable ht1, Hashtable ht2)
		{
			if (ht1 == null && ht2 != null) return false;
			else if (ht2 == null && ht1 != null) return false;
			else if (ht1 == null && ht2 == null) return true;
			else if (ht1 == ht2) return true; // reference level equals
			else if (ht1.Count != ht2.Count) return false;

			// With equal counts, the union keeps that count only if every ht2 entry matches one in
			// ht1 by key and value. For example, {a:1} vs {a:2} gives a union of 2, so false.
			return ht1.Cast<DictionaryEntry>().Union(ht2.Cast<DictionaryEntry>()).Count() == ht1.Count;
		}
	}
}
