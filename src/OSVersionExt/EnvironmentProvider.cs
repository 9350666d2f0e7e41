/*
 * Reports through IEnvironment whether the host operating system is 64-bit.
 */
using OSVersionExt.Environment;

namespace OSVersionExt
{
    public class EnvironmentProvider : IEnvironment
    {
        public bool Is64BitOperatingSystem() => System.Environment.Is64BitOperatingSystem;
    }
}
