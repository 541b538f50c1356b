/*
 * Starts the default web browser on a URL and returns the new process id. The executable is read
 * from the HTTP open command in the registry, with a hard-coded executable name used when none is
 * found.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace OneClickRestore
{
	/// <summary>
	/// Walkthrough generic browser description.
	/// With a static method to launch a browser to showa specific web page.
	/// This class is useful for launching the default web browser from an assembly like ours.
	/// See http://support.microsoft.com/kb/310516 on how to retrieve default web browser.
	/// </summary>
	public class InternetBrowser
	{
		public InternetBrowser()
		{
		}

		/// <summary>
		/// Attempts to launch a browser.
		/// </summary>
		/// <param name="url">Must be a vaild URL.</param>
		/// <returns>Process Id</returns>
		static public int LaunchBrowser(string url)
		{
			DBG.INFO("InternetBrowser::LaunchBrowser() - Attempting to launch web page...");
			try
			{
				string programFile = GetDefaultBrowser();

				if(programFile.Equals(string.Empty))
				{
					DBG.INFO("InternetBrowser::LaunchBrowser() - Unable to retrieve default web browser. Defaulting to 'iexplore.exe'.");
					programFile = "iexplore.exe";
				}
				else
				{
					DBG.INFO("InternetBrowser::LaunchBrowser() - Default web browser reported as:" + programFile);
				}


				using (Process myProcess = new Process())
				{
					myProcess.StartInfo.FileName = programFile;
					// The URL is wrapped in quotes and any embedded quote is encoded as %22, so it
					// cannot end the argument early; a null URL is passed through unchanged.
					myProcess.StartInfo.Arguments = url == null ? url : "\"" + url.Replace("\"", "%22") + "\"";
					myProcess.Start();

				
					// The id is read before the using block disposes the Process object; disposing
					// does not stop the browser.
					return myProcess.Id;
				}
			}
			catch(System.Exception e)
			{
				DBG.ERROR(e.ToString());
				// Failures are logged and then rethrown unchanged, so callers still see the
				// original exception.
				throw;
			}
		}

		/// <summary>
		/// Retrieves the default web browser.
		/// </summary>
		/// <returns>Default web browser. If unable to retrieve default web browser, returns Empty string.</returns>
		static public string GetDefaultBrowser()
		{
			string browser = string.Empty;
			RegistryKey key = null;
			try
			{
				// Opens HKCR\HTTP\shell\open\command read-only; the default (unnamed) value holds
				// the command line.
				key = Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command", false);
				if (key == null || key.GetValue(null) == null)
					return browser;

				//trim off quotes
				browser = key.GetValue(null).ToString().ToLower().Replace("\"", "");
				if (!browser.EndsWith("exe") && browser.LastIndexOf(".exe") != -1)
				{
					//get rid of everything after the ".exe"
					browser = browser.Substring(0,browser.LastIndexOf(".exe")+4);
				}
			}
			finally
			{
				// Runs on the early return too, so the key handle is always released.
				if (key != null) key.Close();
			}

			return browser;
		}
	}
}
