#region NameSpaceReferences

using System.Collections.Generic;
using System.Linq;
using System.Management;

#endregion NameSpaceReferences


namespace PCReporter.Services.WMI
{
    /// <summary>
    /// Root query service for WMI.
    /// Sourced from https://stackoverflow.com/questions/2399653/how-can-i-use-wmi-but-store-results-in-a-strongly-typed-class
    /// and https://blog.niteco.se/2017/09/29/simple-convert-wmi-to-objects-with-generic-in-c/
    /// </summary>
    public class ManagementObjectQueryService : IManagementObjectQueryService
    {
        /// <summary>
        /// Searches for the specified WQL query in the local scope
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public IEnumerable<ManagementObject> Query(string query)
        {
            // The single-argument searcher uses the default WMI scope on the local machine.
            using (var moSearcher = new ManagementObjectSearcher(query))
            using (var collection = moSearcher.Get())
            {
                // Get runs the query here; the results are read before the collection is disposed.
                return collection.OfType<ManagementObject>().ToList();
            }
        }

        /// <summary>
        /// Searches for the specified WQL query in the custom scope
        /// </summary>
        /// <param name="scope"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        public IEnumerable<ManagementObject> Query(string scope, string query)
        {
            // scope is a WMI namespace path, e.g. root\cimv2, optionally prefixed with a machine
            // name.
            using (var moSearcher = new ManagementObjectSearcher(scope, query))
            using (var collection = moSearcher.Get())
            {
                return collection.OfType<ManagementObject>().ToList();
            }
        }

        /// <summary>
        /// Searches for the specified WQL query in the local scope and maps it into a custom entity
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="query"></param>
        /// <returns></returns>
        public IEnumerable<T> Query<T>(string query)
        {
            // Select is deferred, so mapping errors surface only during enumeration. Each
            // enumeration builds new T instances.
            return this.Query(query).Select(x => ManagementObjectMapper.Map<T>(x));
        }

        /// <summary>
        /// Searches for the specified WQL query in the custom scope and maps it into a custom entity
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="scope"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        public IEnumerable<T> Query<T>(string scope, string query)
        {
            // Same deferral as the local overload. Nothing is mapped until the caller enumerates.
            return this.Query(scope, query).Select(x => ManagementObjectMapper.Map<T>(x));
        }
    }
}
