using System;
using System.Runtime.InteropServices;

namespace OneClickRestore
{
	/// <summary>
	/// A named semaphore shared by every process on the machine, so only as many copies of the
	/// program as its count run at once. The system frees it when the process that holds it ends.
	/// </summary>
	public class Semaphore
	{
		private const uint WAIT_OBJECT_0 = 0;
		private IntPtr mHandle;
		private string mName;
		private bool bTaken = false;

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
		private static extern IntPtr CreateSemaphore(IntPtr lpSemaphoreAttributes, int lInitialCount, int lMaximumCount, string lpName);
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool ReleaseSemaphore(IntPtr hSemaphore, int lReleaseCount, IntPtr lpPreviousCount);
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr hObject);

		public Semaphore(string name, int count)
		{
			mName = name;
			mHandle = CreateSemaphore(IntPtr.Zero, count, count, name);
			if (mHandle == IntPtr.Zero)
				throw new Exception("Semaphore " + name + " could not be created - error " + Marshal.GetLastWin32Error());
		}

		/// <summary>
		/// Takes one count, waiting at most timeout milliseconds; throws when none was free in time.
		/// </summary>
		public void take(int timeout)
		{
			if (WaitForSingleObject(mHandle, (uint)timeout) != WAIT_OBJECT_0)
				throw new Exception("Semaphore " + mName + " is taken");
			bTaken = true;
		}

		/// <summary>
		/// Gives back the count this object took, if any, and closes the handle.
		/// </summary>
		public void close()
		{
			if (mHandle == IntPtr.Zero)
				return;
			if (bTaken)
				ReleaseSemaphore(mHandle, 1, IntPtr.Zero);
			CloseHandle(mHandle);
			mHandle = IntPtr.Zero;
			bTaken = false;
		}
	}
}
