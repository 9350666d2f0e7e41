/*
 * Wraps a major, minor and build number in a System.Version, leaving the revision unset.
 */
using System;

namespace OSVersionExt
{
    public class VersionInfo
    {
        public Version Version { get; private set; }

        public VersionInfo(int major, int minor, int build)
        {
            Version = new Version(major, minor, build);
        }
    }
}
