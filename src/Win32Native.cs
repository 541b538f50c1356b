/*
 * Holds the Win32 file calls the program makes itself and the checks around them: an OS version
 * check, a mapping from Win32 error codes to .NET IO exceptions, and conversion of paths to the
 * \\?\ long form. The extern declarations use the Unicode "W" entry points, which are the ones
 * that accept \\?\ paths from PathToLongPath. WinIOError turns a code read after a failed call
 * into the matching exception.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace OneClickRestore
{
	/// <summary>
	/// The Win32 calls the program makes itself, and the checks around them.
	/// </summary>
	internal class Win32Native
	{
		internal static readonly IntPtr NULL = IntPtr.Zero;
		/// <summary>
		/// The value CreateFile returns on failure.
		/// </summary>
		internal static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

		private const int ERROR_FILE_NOT_FOUND = 2;
		private const int ERROR_PATH_NOT_FOUND = 3;
		private const int ERROR_ACCESS_DENIED = 5;
		private const int ERROR_FILE_EXISTS = 80;
		private const int ERROR_ALREADY_EXISTS = 183;

		/// <summary>
		/// False only for Windows 95/98/Me, Win32s and Windows NT before 5.0.
		/// </summary>
		internal static bool IsSupportedOS()
		{
			OperatingSystem os = Environment.OSVersion;
			// Platforms other than the Win32 ones (e.g. Unix) count as supported.
			switch (os.Platform)
			{
				case PlatformID.Win32S:
				case PlatformID.Win32Windows:
					return false;
				case PlatformID.Win32NT:
					// Major 5 is Windows 2000, so NT 4.0 (major 4) gives false.
					return os.Version.Major >= 5;
				default:
					return true;
			}
		}

		/// <summary>
		/// Throws the IO exception that fits a Win32 error code.
		/// </summary>
		internal static void WinIOError(int errorCode, string path)
		{
			switch (errorCode)
			{
				case ERROR_FILE_NOT_FOUND:
					throw new FileNotFoundException("Could not find file '" + path + "'.", path);
				case ERROR_PATH_NOT_FOUND:
					throw new DirectoryNotFoundException("Could not find a part of the path '" + path + "'.");
				case ERROR_ACCESS_DENIED:
					throw new UnauthorizedAccessException("Access to the path '" + path + "' is denied.");
				case ERROR_FILE_EXISTS:
				// Both codes mean the target exists and give the same exception; the code is kept
				// as its HResult.
				case ERROR_ALREADY_EXISTS:
					throw new IOException("The file '" + path + "' already exists.", errorCode);
				default:
					// Unlisted codes keep the number in both the message and the HResult.
					throw new IOException("Error " + errorCode + " on '" + path + "'.", errorCode);
			}
		}

		/// <summary>
		/// SetLastError lets Marshal.GetLastWin32Error read the code after a failed call.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern IntPtr CreateFile(string fileName, FileAccess desiredAccess, FileShare shareMode,
			IntPtr securityAttributes, FileMode creationDisposition, FileAttributes flagsAndAttributes, IntPtr templateFile);

		[DllImport("kernel32.dll", EntryPoint = "DeleteFileW", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern bool DeleteFile(string path);

		[DllImport("kernel32.dll", EntryPoint = "MoveFileW", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern bool MoveFile(string src, string dst);

		/// <summary>
		/// Returns -1 when the attributes cannot be read.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "GetFileAttributesW", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern int GetFileAttributes(string name);

		[DllImport("kernel32.dll", EntryPoint = "SetFileAttributesW", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern bool SetFileAttributes(string name, int attr);
	}

	internal class LongPath
	{
		/// <summary>
		/// Gives the \\?\ form that lets the Win32 file calls take paths of MAX_PATH and more:
		/// \\?\C:\dir for C:\dir, and \\?\UNC\server\share for \\server\share.
		/// </summary>
		internal static string PathToLongPath(string path)
		{
			// A path already in long form is returned as is, so converting twice does not stack
			// prefixes.
			if (path.StartsWith(@"\\?\"))
				return path;
			// \\server\share\a becomes \\?\UNC\server\share\a.
			if (path.StartsWith(@"\\"))
				return @"\\?\UNC\" + path.Substring(2);
			return @"\\?\" + path;
		}
	}

	internal class NativeMethods
	{
		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool FreeLibrary(IntPtr hModule);
	}
}
