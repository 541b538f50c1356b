using System;
using System.IO;
using System.Xml;

namespace OneClickRestore
{
	/// <summary>
	/// Reads values from a settings XML file: a key is the first element of that name anywhere in
	/// the file, or the element of that name under the element named by the section.
	/// </summary>
	public class Settings
	{
		private XmlDocument mXmlDoc = null;

		public Settings(string file)
		{
			if (!File.Exists(file))
			{
				DBG.INFO("Settings::Settings() - " + file + " does not exist");
				return;
			}
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(file);
				mXmlDoc = doc;
				DBG.INFO("Settings::Settings() - Loaded " + file);
			}
			catch (Exception e)
			{
				DBG.ERROR("Settings::Settings() - Failed to load " + file + " - " + e.Message);
			}
		}

		/// <summary>
		/// Null when the file is missing or unreadable.
		/// </summary>
		public XmlDocument XmlDoc
		{
			get { return mXmlDoc; }
		}

		public string GetSettingsStr(string key, string defaultValue)
		{
			return GetValue("descendant::" + key, defaultValue);
		}

		public string GetSettingsStr(string section, string key, string defaultValue)
		{
			return GetValue("descendant::" + section + "/" + key, defaultValue);
		}

		private string GetValue(string xpath, string defaultValue)
		{
			if (mXmlDoc == null)
				return defaultValue;
			XmlNode node = mXmlDoc.SelectSingleNode(xpath);
			if (node == null || node.InnerText.Trim() == string.Empty)
				return defaultValue;
			return node.InnerText.Trim();
		}
	}
}
