/*
 * Wraps a loaded module handle so the runtime frees it with FreeLibrary. A zero handle is invalid,
 * and the wrapper owns the handle.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace OneClickRestore
{
	internal class SafeModuleHandle : System.Runtime.InteropServices.SafeHandle
	{
		public SafeModuleHandle()
			: base(System.IntPtr.Zero, true)
		{
		}

		public override bool IsInvalid
		{
			get
			{
				return handle == System.IntPtr.Zero;
			}
		}

		protected override bool ReleaseHandle()
		{
			return NativeMethods.FreeLibrary(handle);
		}
	}
}
