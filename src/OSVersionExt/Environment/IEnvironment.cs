/*
 * Abstracts the check for a 64-bit operating system behind an interface.
 */
using System;

namespace OSVersionExt.Environment
{
	public interface IEnvironment
	{
		bool Is64BitOperatingSystem();
	}
}
