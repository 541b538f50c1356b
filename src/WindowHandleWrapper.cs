/*
 * Adapts a raw window handle to IWin32Window, so it can serve as a WinForms owner window.
 */
using System;
using System.Windows.Forms;

namespace OneClickRestore
{
	internal class WindowHandleWrapper : IWin32Window
	{
		private IntPtr _handle;

		public WindowHandleWrapper (IntPtr handle) 
		{
			_handle = handle;
		}

		#region IWin32Window Members

		public IntPtr Handle 
		{
			get { return _handle; }
		}
		#endregion
	}
}
