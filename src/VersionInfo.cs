using System;
using System.Reflection;

namespace OneClickRestore
{
	/// <summary>
	/// The version and build type of this program, from its own assembly.
	/// </summary>
	public class VersionInfo
	{
		private Assembly mAssembly = Assembly.GetExecutingAssembly();

		public string GetBuildVersion()
		{
			return mAssembly.GetName().Version.ToString();
		}

		/// <summary>
		/// The build configuration the assembly was made with, e.g. "Release"; empty when unknown.
		/// </summary>
		public string GetBuildType()
		{
			AssemblyConfigurationAttribute a = (AssemblyConfigurationAttribute)Attribute.GetCustomAttribute(mAssembly, typeof(AssemblyConfigurationAttribute));
			return a == null ? string.Empty : a.Configuration;
		}
	}
}
