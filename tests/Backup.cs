using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using OneClickRestore;

/// <summary>
/// Makes backup jobs in the layout the backup product writes (see README.md), encrypted with the
/// scheme Decryptor reads, for the tests and for trying the program by hand.
/// </summary>
public class Backup
{
	public readonly string Root;
	public readonly string Gartelix;
	public readonly string Plan;
	private string mKey;
	private int mStored = 0;

	/// <summary>
	/// key null: unencrypted. password given: version 2 (ReadMe.xml holds the key encrypted with
	/// it); else version 1, encrypted with the product key.
	/// </summary>
	public Backup(string root, string plan, string key, string password)
	{
		Root = root;
		Gartelix = Path.Combine(root, "Gartelix");
		Plan = Path.Combine(Gartelix, plan);
		mKey = key;
		Directory.CreateDirectory(Plan);
		File.WriteAllText(Path.Combine(Gartelix, "DO NOT MODIFY!!.txt"), "");
		File.WriteAllText(Path.Combine(Plan, plan + ".jim"), "job");
		if (password != null)
			File.WriteAllText(Path.Combine(Plan, "ReadMe.xml"), "<ReadMe><EncryptionKey>" +
				BitConverter.ToString(Encrypt(Encoding.ASCII.GetBytes(key), password)).Replace("-", "") + "</EncryptionKey></ReadMe>");
	}

	/// <summary>
	/// Adds a file under the plan, e.g. "C_/data/a.txt", with its descriptor; returns its data.
	/// </summary>
	public byte[] Add(string relative, string text, FileAttributes attributes, DateTime lastWriteUtc)
	{
		byte[] data = Encoding.UTF8.GetBytes(text);
		string file = Path.Combine(Plan, relative);
		string dir = Path.GetDirectoryName(file);
		Directory.CreateDirectory(dir);
		string store = string.Empty;
		if (mKey == null)
			File.WriteAllBytes(file, data);
		else
		{
			string id = "f" + (++mStored);
			Directory.CreateDirectory(Path.Combine(Gartelix, "_store"));
			File.WriteAllBytes(Path.Combine(Path.Combine(Gartelix, "_store"), id), Encrypt(data, mKey));
			store = "<StoreLocation>backup:///\\" + id + "</StoreLocation><Encrypted>true</Encrypted>";
		}
		File.WriteAllText(Path.Combine(dir, "." + Path.GetFileName(file) + ".dcm"), "<FileInstance>" + store +
			"<CreationTimeUtc>" + lastWriteUtc.AddDays(-1).ToString("yyyy-MM-ddTHH:mm:ssZ") + "</CreationTimeUtc>" +
			"<LastWriteTimeUtc>" + lastWriteUtc.ToString("yyyy-MM-ddTHH:mm:ssZ") + "</LastWriteTimeUtc>" +
			"<Attributes>" + attributes + "</Attributes></FileInstance>");
		return data;
	}

	private static byte[] Encrypt(byte[] data, string password)
	{
		byte[] key, iv;
		Decryptor.GetEncryptionKeyAndSalt(password, out key, out iv);
		using (TripleDES des3 = TripleDES.Create())
			return des3.CreateEncryptor(key, iv).TransformFinalBlock(data, 0, data.Length);
	}
}
