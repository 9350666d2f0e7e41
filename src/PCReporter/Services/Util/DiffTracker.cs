using PCReporter.Common.Extensions;
using PCReporter.Services.Logging;
using System;
using System.Collections.Generic;

namespace PCReporter.Services.Util
{
    /// <summary>
    /// Utility class to track diffs between two lists
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class DiffTracker<T>
    {
        /// <summary>
        /// Items present in the new list but not in the original.
        /// </summary>
        public List<T> newEntries = new List<T>();
        /// <summary>
        /// Items present in the original list but not in the new one.
        /// </summary>
        public List<T> delEntries = new List<T>();

        public DiffTracker() { }

        /// <summary>
        /// Instantiates this class as a deep copy of input DiffTracker instance
        /// </summary>
        /// <param name="source">DiffTracker instance to base the copy on</param>
        public DiffTracker(DiffTracker<T> source)
        {
            if (source != null)
            {
                // Empty or null source lists are not copied, so the initializer lists stay. The
                // copy never shares a list with the source, but elements themselves are shared.
                if (!source.newEntries.IsNullOrEmpty())
                {
                    this.newEntries = new List<T>(source.newEntries);
                }

                if (!source.delEntries.IsNullOrEmpty())
                {
                    this.delEntries = new List<T>(source.delEntries);
                }
            }
        }

        /// <summary>
        /// Creates a DiffTracker instance from the difference between two lists
        /// </summary>
        /// <param name="origList">Original list</param>
        /// <param name="newList">New list to diff with</param>
        /// <returns></returns>
        public static DiffTracker<T> createFromList(List<T> origList, List<T> newList)
        {
            var diff = new DiffTracker<T>();

            // Any exception, e.g. a null newList, is logged and an empty or partial diff is
            // returned.
            try
            {
                // A null original counts every new item as added and nothing as deleted.
                if (origList == null)
                {
                    foreach (T newItem in newList)
                    {
                        diff.newEntries.Add(newItem);
                    }
                    return diff;
                }

                foreach (T newItem in newList)
                {
                    // Contains uses Equals and ignores counts: orig [a] and new [a, a] give no new
                    // entries. Each lookup is linear, so cost is O(n·m).
                    if (!origList.Contains(newItem))
                    {
                        diff.newEntries.Add(newItem);
                    }
                }

                foreach (T origItem in origList)
                {
                    if (!newList.Contains(origItem))
                    {
                        diff.delEntries.Add(origItem);
                    }
                }
            }
            catch (Exception e)
            {
                LoggingService.Instance.ErrorLogAndReport("Exception occured while tying to do diff of type " + typeof(T).Name, e);
            }

            return diff;
        }
    }
}
