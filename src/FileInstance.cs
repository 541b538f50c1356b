using System;
using System.IO;
using System.Xml;

namespace Gartelix
{
	/// <summary>
	/// One ".name.dcm" descriptor written by the backup beside each file it keeps: an XML element
	/// FileInstance with one child element a property. StoreLocation and Encrypted may be left out.
	/// </summary>
	public class FileInstance
	{
		private string mStoreLocation = string.Empty;
		private DateTime mCreationTimeUtc;
		private DateTime mLastWriteTimeUtc;
		private FileAttributes mAttributes;
		private bool bEncrypted = false;

		/// <summary>
		/// Throws when the file is missing, is not XML, or lacks a time or the attributes.
		/// </summary>
		public FileInstance(string dcmFile)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(dcmFile);
			XmlElement root = doc.DocumentElement;

			mCreationTimeUtc = XmlConvert.ToDateTime(GetValue(root, "CreationTimeUtc", null), XmlDateTimeSerializationMode.Utc);
			mLastWriteTimeUtc = XmlConvert.ToDateTime(GetValue(root, "LastWriteTimeUtc", null), XmlDateTimeSerializationMode.Utc);
			mAttributes = (FileAttributes)Enum.Parse(typeof(FileAttributes), GetValue(root, "Attributes", null));
			mStoreLocation = GetValue(root, "StoreLocation", string.Empty);
			bEncrypted = XmlConvert.ToBoolean(GetValue(root, "Encrypted", "false"));
		}

		private static string GetValue(XmlElement root, string name, string defaultValue)
		{
			XmlNode node = root.SelectSingleNode(name);
			if (node != null)
				return node.InnerText.Trim();
			if (defaultValue == null)
				throw new XmlException("No " + name + " element");
			return defaultValue;
		}

		public string StoreLocation
		{
			get { return mStoreLocation; }
		}

		public DateTime CreationTimeUtc
		{
			get { return mCreationTimeUtc; }
		}

		public DateTime LastWriteTimeUtc
		{
			get { return mLastWriteTimeUtc; }
		}

		public FileAttributes Attributes
		{
			get { return mAttributes; }
		}

		public bool Encrypted
		{
			get { return bEncrypted; }
		}
	}
}
