/*
 * Reports which operating system the process runs on by asking RuntimeInformation about Windows,
 * macOS or Linux; each check is independent, and all three may be false.
 */
using System.Runtime.InteropServices;

namespace NUtility
{
	public static class RuntimePlatform
	{
		public static bool IsWindows ()
		{
			return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
		}

		public static bool IsMacOS ()
		{
			return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
		}

		public static bool IsLinux ()
		{
			return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
		}
	}
}
