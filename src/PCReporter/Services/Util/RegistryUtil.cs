using PCReporter.Common.Enums;
using PCReporter.Services.Logging;
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace PCReporter.Services.Util
{
	/// <summary>
	/// Utility for managing registry keys and value
	/// </summary>
	public class RegistryUtil
	{
		/// <summary>
		/// Reads machine ID from Registry
		/// </summary>
		/// <param name="KeyName">Name of the key to be read</param>
		/// <returns>Value of the key</returns>
		public static bool ReadMachineIDFromRegistry(string KeyName, out string KeyValue, bool isErrorLog = true)
		{
			var DefaultRegistryPath = @"SOFTWARE\WOW6432Node\Northwind Systems Inc.\PCReporter";
			var IvantiRegistryPath = @"SOFTWARE\WOW6432Node\WOW6432Node\Northwind Systems Inc.\PCReporter";
			var SSLRegistryPath = @"SOFTWARE\WOW6432Node\Northwind Systems Inc.\PCReporter";
			var SSLIvantiRegistryPath = @"SOFTWARE\WOW6432Node\WOW6432Node\Northwind Systems Inc.\PCReporter";
			var pathArray = new[] { DefaultRegistryPath, IvantiRegistryPath, SSLRegistryPath, SSLIvantiRegistryPath };

			// Paths are tried in order, and the first key that opens ends the search.
			foreach (var item in pathArray)
			{
				try
				{
					// OpenSubKey returns null for a missing path, which moves on to the next
					// candidate.
					using RegistryKey rkNode = Registry.LocalMachine.OpenSubKey(item);
					if (rkNode != null)
					{
						// A present key with a missing value throws on ToString. That is logged,
						// and the next path is tried.
						KeyValue = rkNode.GetValue(KeyName).ToString();
						return true;
					}
				}
				catch (Exception ex)
				{
					// With isErrorLog false, failures log at Info instead of Error.
					LoggingService.Instance.Custom("Exception occurred trying to read key " + KeyName
									+ " from registry path " + item + ":", ex, isErrorLog ? LogType.Error : LogType.Info);
					KeyValue = null;
				}
			}
			// Null with false means no candidate path yielded the value.
			KeyValue = null;
			return false;
		}

		/// <summary>
		/// Add a key to Registry
		/// </summary>
		/// <param name="KeyName">Name of the key to be added</param>
		/// <param name="Value">Value of the key</param>
		/// <returns>True if success</returns>
		public static bool WriteToRegistry(string KeyName, string Value)
		{
			try
			{
				var path = @"SOFTWARE\WOW6432Node\Northwind Systems Inc.\PCReporter";
				// CreateSubKey opens the key or creates it, and needs write access to HKLM. Writes
				// go only to the first path read above.
				using RegistryKey rkNode = Registry.LocalMachine.CreateSubKey(path);
				rkNode.SetValue(KeyName, Value);

				return true;
			}
			catch (Exception e)
			{
				LoggingService.Instance.ErrorLogAndReport("Exception occurred trying to write registry key " + KeyName + ": " + Value + " at " +
					@"SOFTWARE\WOW6432Node\Northwind Systems Inc.\PCReporter" + ":", e);
					return false;
			}
		}


		///<summary>
		/// Finds the last write date for a registry key
		///</summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern int RegQueryInfoKey(
		SafeRegistryHandle hkey,
		out StringBuilder lpClass, ref uint lpcbClass,
		IntPtr lpReserved,
		out uint lpcSubKeys, out uint lpcbMaxSubKeyLen, out uint lpcbMaxClassLen,
		out uint lpcValues, out uint lpcbMaxValueNameLen, out uint lpcbMaxValueLen,
		out uint lpcbSecurityDescriptor, out long lpftLastWriteTime);

		///<summary>
		/// Gets the last write date/time for a registry key.
		///</summary>
		///<param name="regKey">Key to be queried</param>
		///<returns>DateTime of the registry key's last write, or null if it cannot be read</returns>
		public static DateTime? GetLastWriteDate(RegistryKey regKey)
        {
			uint flags = 0;

			try
			{
				// Any nonzero return is a Win32 error code and yields null. A null regKey throws
				// and is caught as null too.
				if (RegQueryInfoKey(regKey.Handle, out _, ref flags,
				IntPtr.Zero,
				out _, out _, out _,
				out _, out _, out _,
				out _, out var time) != 0) { return null; }

				// The value is a FILETIME in 100-ns ticks, and FromFileTime converts it to local
				// time.
				return DateTime.FromFileTime(time);
			}
			catch
            {
				return null;
			}
		}
	}
}
