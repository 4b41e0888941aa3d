/*
 * The kernel32 CreateFile declaration and its flag values, used by ADSUtility to open a named
 * stream of a file.
 */
using System;
using System.Runtime.InteropServices;

namespace KidsProgramming
{
	internal class DllImports
	{
		public enum ACCESS_MASKS : uint
		{
			GENERIC_ALL = 0x10000000,
			GENERIC_WRITE = 0x40000000,
			GENERIC_READ = 0x80000000
		}

		[Flags]
		public enum FILE_SHARE : uint
		{
			READ = 0x1,
			WRITE = 0x2
		}

		public enum CREATE_DISPOSITION : uint
		{
			CREATE_ALWAYS = 2,
			OPEN_EXISTING = 3,
			OPEN_ALWAYS = 4
		}

		[DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
		public static extern IntPtr CreateFile(string lpFileName, ACCESS_MASKS dwDesiredAccess, FILE_SHARE dwShareMode, IntPtr lpSecurityAttributes, CREATE_DISPOSITION dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);
	}
}
