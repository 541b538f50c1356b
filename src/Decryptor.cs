/*
 * Reads the backup folder's ReadMe XML to find an encrypted key, checks a password against that
 * key, and decrypts restored files with Triple DES. GetEncryptionKeyAndSalt stretches a password
 * into a 24-byte key. The fixed byte string from GetPrebakedSalt is the salt for that derivation
 * and also the IV. GetBytes turns hex text into bytes, dropping every non-hex character before it
 * pairs the digits. The parsed ReadMe is cached in the static mReadMeFile, so GetEncryptedKey
 * clears it first to force a fresh read of the folder it is given.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Globalization;

namespace OneClickRestore
{
	public class Decryptor
	{
		/// <summary>
		/// Shared cache used by GetReadMe and GetEncryptedKey; null means no document has been
		/// loaded yet.
		/// </summary>
		public static XmlDocument mReadMeFile = null;
		public static string mReadMeFileName = "ReadMe.xml";

		/// <summary>
		/// Returns false only when DecryptKey returns null or throws CryptographicException; the
		/// decrypted bytes themselves are never compared with anything.
		/// </summary>
		public static bool IsPasswordValid(string encryptedKey, string password)
		{
			// A null or empty encryptedKey skips decryption entirely and falls through to true.
			if (encryptedKey != null && encryptedKey.Length > 0)
			{
				try
				{
					byte[] encryptionKey = DecryptKey(encryptedKey, password);
					if (encryptionKey == null)
					{
						return false;
					}
				}
				catch (System.Security.Cryptography.CryptographicException)
				{
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Copies the whole file in 2048-byte chunks until Read returns 0, opening it through
		/// LongPathFile so long paths work; outputStream stays open and is left positioned at its
		/// end.
		/// </summary>
		public static void ReadStreamForFile(string sourceFile, Stream outputStream)
		{
			byte[] buffer = new byte[2048];
			using(FileStream inputStream = LongPathFile.OpenRead(sourceFile))
			{
				while(true)
				{
					int bytesRead = inputStream.Read(buffer, 0, buffer.Length);
					if(bytesRead == 0)
					{
						break;
					}
					outputStream.Write(buffer, 0, bytesRead);
				}
				inputStream.Close();
			}
		}

		/// <summary>
		/// Loads ReadMe.xml from path into mReadMeFile unless a document is already cached, in
		/// which case path is ignored. Returns false only when the file is missing; a parse failure
		/// is logged and true is still returned with an empty document cached.
		/// </summary>
		public static bool GetReadMe(string path)
		{
			if(mReadMeFile != null)
			{
				return true;
			}

			string readMe = Path.Combine(path, mReadMeFileName);
			if(!File.Exists(readMe))
			{
				return false;
			}

			mReadMeFile = new XmlDocument();
			// With no resolver, Load does not fetch external DTDs or entities referenced by the
			// file.
			mReadMeFile.XmlResolver = null;

			using (MemoryStream readMeStream = new MemoryStream())
			{
				try
				{
					ReadStreamForFile(readMe, readMeStream);
					// Rewind is required because ReadStreamForFile leaves the position at the end,
					// and Load would otherwise see no content.
					readMeStream.Seek(0, SeekOrigin.Begin);
					mReadMeFile.Load(readMeStream);
				}
				catch(System.Exception)
				{
					DBG.ERROR("Decryptor::GetReadMe() - Failed to load " + readMe);
				}
			}
			return true;
		}

		/// <summary>
		/// Returns the inner XML of the first EncryptionKey element anywhere in the ReadMe, or an
		/// empty string when the file or the element is missing.
		/// </summary>
		public static string GetEncryptedKey(DirectoryInfo sourceDir)
		{
			string encryptedKey = string.Empty;
			// Clearing the cache makes GetReadMe read from sourceDir instead of reusing a document
			// loaded from an earlier folder.
			mReadMeFile = null;
			if(!GetReadMe(sourceDir.FullName))
			{
				return encryptedKey;
			}

			try
			{
				XmlElement node = (XmlElement)mReadMeFile.SelectSingleNode("descendant::EncryptionKey");
				if (node != null)
				{
					encryptedKey = node.InnerXml;
				}
				return encryptedKey;
			}
			catch(XmlException)
			{
				DBG.INFO("Decryptor::GetEncryptedKey() - No OwnerToken found in " + mReadMeFile.Name);
				return string.Empty;
			}
		}

		/// <summary>
		/// Decodes the key bytes as ASCII, so any byte above 127 becomes '?'; null gives an empty
		/// string.
		/// </summary>
		public static string GetEncryptionKey(byte[] encryptionKey)
		{
			if(encryptionKey == null)
			{
				return string.Empty;
			}
				
			return Encoding.ASCII.GetString(encryptionKey);
		}
		
		//######### UTILITY ROUTINES #########

		public static byte[] DecryptKey(string encryptedEncryptionKey, string password)
		{
			// The derived salt is not used further here, because DecryptBytes sets the IV itself
			// from GetPrebakedSalt, which yields the same bytes.
			byte[] theKey, theIV;
			GetEncryptionKeyAndSalt(password, out theKey, out theIV);
		
			int numDiscarded;
			byte[] encryptedEncryptionBytes = GetBytes(encryptedEncryptionKey, out numDiscarded);
			
			// call central 3DES decrypt routine
			return DecryptBytes(encryptedEncryptionBytes, theKey);
		}

		/// <summary>
		/// Runs encryptedBytes through a Triple DES decryptor (default mode and padding) into
		/// memory. Close processes the final block, so a wrong key usually surfaces here as a
		/// CryptographicException on padding.
		/// </summary>
		public static byte[] DecryptBytes(byte[] encryptedBytes, byte[] key)
		{
			using (MemoryStream decryptingMemoryStream = new MemoryStream())
			{
				using (System.Security.Cryptography.TripleDES des3 = System.Security.Cryptography.TripleDES.Create())
				{
					des3.Key = key;
					des3.IV = GetPrebakedSalt();
					using (System.Security.Cryptography.CryptoStream decryptingStream = new System.Security.Cryptography.CryptoStream(decryptingMemoryStream, des3.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write))
					{
						decryptingStream.Write(encryptedBytes, 0, encryptedBytes.Length);
						decryptingStream.Close();
					}
					// MemoryStream.ToArray still works after the CryptoStream has closed the
					// underlying stream.
					return decryptingMemoryStream.ToArray();
				}
			}
		}

		/// <summary>
		/// Parses a fixed hex literal on every call, so each caller gets a new array; this matters
		/// because DecryptFile clears the iv array it is given.
		/// </summary>
		public static byte[] GetPrebakedSalt()
		{
			int unused_int = 0;
			return GetBytes("00-00-00-00-00-00-00-00", out unused_int);
		}

		/// <summary>
		/// Keeps only hex digits, drops a trailing unpaired digit, then converts each pair,
		/// counting every dropped character in discarded. Example: "0A-1b-F" keeps "0A1bF" (2
		/// discarded), drops the odd 'F' (3 discarded), and yields {0x0A, 0x1B}. Empty input gives
		/// an empty array.
		/// </summary>
		public static byte[] GetBytes(string hexString, out int discarded)
		{
			discarded = 0;
			string newString = "";
			char c;
			for (int i = 0; i < hexString.Length; ++i)
			{
				c = hexString[i];
				if(IsHexDigit(c))
				{
					newString += c;
				}
				else
				{
					++discarded;
				}
			}
			// if odd number of characters, discard last character
			if(newString.Length % 2 != 0)
			{
				++discarded;
				newString = newString.Substring(0, newString.Length-1);
			}
			
			int byteLength = newString.Length / 2;
			byte[] bytes = new byte[byteLength];
			string hex;
			int j = 0;
			for(int i = 0; i < bytes.Length; ++i)
			{
				hex = new String(new Char[] {newString[j], newString[j+1]});
				bytes[i] = HexToByte(hex);
				j = j+2;
			}
			return bytes;
		}

		/// <summary>
		/// Upper-casing first lets both cases pass; the two ranges are 'A' to 'F' and '0' to '9'.
		/// </summary>
		public static bool IsHexDigit(Char c)
		{
			int numChar;
			int numA = Convert.ToInt32('A');
			int num0 = Convert.ToInt32('0');
			c = Char.ToUpper(c);
			numChar = Convert.ToInt32(c);
			if (numChar >= numA && numChar < (numA + 6))
				return true;
			if (numChar >= num0 && numChar < (num0 + 10))
				return true;
			return false;
		}
		
		/// <summary>
		/// GetBytes always passes exactly two characters, so the length check never fires from
		/// there.
		/// </summary>
		public static byte HexToByte(string hex)
		{
			if (hex.Length > 2 || hex.Length <= 0)
				throw new ArgumentException("hex must be 1 or 2 characters in length");
			return byte.Parse(hex, NumberStyles.HexNumber);
		}

		/// <summary>
		/// PasswordDeriveBytes with SHA1, 200 iterations and 24 output bytes yields a three-key
		/// 3DES key. Changing the hash, the iteration count or the salt makes the derived key stop
		/// matching data already encrypted with these settings.
		/// </summary>
		public static void GetEncryptionKeyAndSalt(string password, out byte[] key, out byte[] salt)
		{
			// constants for password key derivation:
			// do not change if you want your code to be compatible with
			// original sample code.
			salt = GetPrebakedSalt();
			System.Security.Cryptography.PasswordDeriveBytes pdb = new System.Security.Cryptography.PasswordDeriveBytes(password, salt);
			pdb.HashName = "SHA1";
			pdb.IterationCount = 200;
			key = pdb.GetBytes(24); // 3DES
		}
		
		/// <summary>
		/// encryptionKey is treated as a password here and stretched again; it is not used as raw
		/// key bytes.
		/// </summary>
		public static void DecryptFile(string sourceFileName, string destFileName, string encryptionKey)
		{
			byte[] key, iv;
			GetEncryptionKeyAndSalt(encryptionKey, out key, out iv);
			DecryptFile(sourceFileName, destFileName, key, iv);
		}

		/// <summary>
		/// Streams srcFileName through a 3DES decryptor into destFileName, creating or truncating
		/// it. The key and iv arrays are zeroed on exit, success or failure, so callers must not
		/// reuse them afterwards.
		/// </summary>
		public static void DecryptFile(string srcFileName, string destFileName, byte[] key, byte[] iv)
		{
			string cryptoAlgorithm = "3DES";

			// Create file streams.
			using (Stream fsInput = new FileStream(srcFileName, FileMode.Open, FileAccess.Read))
			using (Stream fsOutput = new FileStream(destFileName, FileMode.Create, FileAccess.Write))
			using (System.Security.Cryptography.SymmetricAlgorithm decryptingAlgorithm = System.Security.Cryptography.SymmetricAlgorithm.Create(cryptoAlgorithm))
			{
				decryptingAlgorithm.Key = key;
				decryptingAlgorithm.IV = iv;

				System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(fsOutput,
					decryptingAlgorithm.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
				int data;
				byte[] buffer = new byte[1024];

				try
				{
				// Read bytes from the input file.
					do 
					{
						// The final pass writes zero bytes when Read reports end of file, and then
						// the loop stops.
						data = fsInput.Read(buffer, 0, buffer.Length);

						// Output to crypto stream.
						cryptoStream.Write(buffer, 0, data);

					} while(data > 0);

					try
					{
						// FlushFinalBlock decrypts the last block and checks its padding, so a
						// wrong key typically throws here rather than inside the loop.
						cryptoStream.FlushFinalBlock();
					}
					catch(System.Exception e)
					{
						DBG.VERBOSE("Decryptor::DecryptFile() - cryptoStream.FlushFinalBlock() - " + e.ToString());
						throw;
					}
				}
				catch(System.Exception e)
				{
					DBG.VERBOSE("Decryptor::DecryptFile() - Error decrypting file " + srcFileName + " to restore to " + destFileName + "- " + e.ToString());
					throw;
				}
				finally
				{
					// don't leave key or IV in memory
					Array.Clear(key, 0, key.Length);
					Array.Clear(iv, 0, iv.Length);
					
					try 
					{
						// Clear and Close each sit in their own empty catch, so a failure during
						// cleanup cannot replace the exception being rethrown.
						cryptoStream.Clear();
					}
					catch
					{
					}
					try
					{
						cryptoStream.Close();
					}
					catch
					{
						// don't care if close fails now, and it may throw a detected
						// exception that would override the real exception that we're
						// about to re-throw..so just ignore it :)
					}
					fsInput.Close();
					fsOutput.Close();
				}
			}
		}
		
		/// <summary>
		/// Builds the path of a stored file under sourceDirectory. It drops the first 10 characters
		/// of efileLocation, inserts "_store" after every backslash, turns "//" into a backslash,
		/// and maps backslashes to the platform separator. Example: a remainder of "\docs\a.txt"
		/// becomes sourceDirectory.FullName + "\_store\docs\_store\a.txt".
		/// </summary>
		public static string GetEncryptedFilePath(DirectoryInfo sourceDirectory, string efileLocation)
		{
			// Replace the folder name with restore folder name.
			string path = efileLocation.Remove(0,10).Replace("\\", "\\_store\\").Replace("//", "\\");

			// Add the restore folder name at the begining of the path.
			path = sourceDirectory.FullName + path.Replace('\\', Path.DirectorySeparatorChar);

			return path;
		}
	}// Decryptor
}
