/*
 * Returns the running assembly's file version after parsing it with System.Version, which throws
 * when the version string cannot be parsed.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace PCReporter.Utils
{
    public static class CurrentVersion
    {
        public static string GetFileVersion()
        {
            var fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            System.Version version = new(fileVersion);
            return version.ToString();
        }

    }
}
