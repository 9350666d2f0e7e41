using Newtonsoft.Json.Linq;
using PCReporter.Common;
using PCReporter.Common.Enums;
using PCReporter.Services.Logging;
using System.IO;

namespace PCReporter.Services.Util
{
	/// <summary>
	/// A utlity class for logging
	/// </summary>
	public class LoggingUtil
    {
		/// <summary>
		/// Gets the configured log level.
		/// </summary>
		/// <returns>Log level</returns>
		public static int GetLogLevel()
        {

			return GetFromFile(Settings.ConfigPath);
        }

		/// <summary>
		/// Gets log level from the specified JSON file
		/// </summary>
		/// <param name="filePath">The file path to the JSON file (fileName included)</param>
		private static int GetFromFile(string filePath)
        {
            //Read appSettings from the file
            try
            {
				// The file is read on every call, so edits apply without restart. A missing file,
				// bad JSON, or an absent or non-integer LogLevel falls back to Info.
				return JObject.Parse(File.ReadAllText(filePath)).GetValue("LogLevel").Value<int>();
			}
			catch
            {
				//set a default
				return (int)LogLevel.Info;
            }

        }
    }
}
