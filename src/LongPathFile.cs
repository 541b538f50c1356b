/*
 * Static file helpers that call System.IO.File for paths shorter than MAX_PATH. Longer paths go to
 * Win32 calls through Win32Native, after LongPath.PathToLongPath converts them. Each public method
 * chooses its branch only from the length of the path string. In the native branch, failures pass
 * the last Win32 error code and the path to Win32Native.WinIOError.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Runtime.CompilerServices;

namespace OneClickRestore
{
	public class LongPathFile
	{

        /// <summary>
        /// Paths of 260 characters or more take the native branch; for Move, either name reaching
        /// this length sends both names there.
        /// </summary>
        internal const Int32 MAX_PATH = 260;

        /// <summary>
        /// Win32 error codes compared with Marshal.GetLastWin32Error.
        /// </summary>
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_INVALID_PARAMETER = 87;

        /// <summary>
        /// Private constructor; the class is used only through its static members.
        /// </summary>
        private LongPathFile() { }

        /// <summary>
        /// Returns true if the specified path refers to an existing file.
        /// </summary>
        public static bool Exists(string path)
        {
            if (path == null)
            {
                return false;
            }

            if (path.Length == 0)
            {
                return false;
            }

            // The native branch returns true whenever attributes can be read, which also covers
            // directories.
            if (path.Length < MAX_PATH)
            {
                return File.Exists(path);
            }
            else
            {
                return (InternalExists(path));
            }
        }

        /// <summary>
        /// A missing file is not an error in either branch: File.Delete ignores it, and
        /// InternalDelete skips ERROR_FILE_NOT_FOUND.
        /// </summary>
        public static void Delete(string path)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            if (path.Length < MAX_PATH)
            {
                File.Delete(path);
            }
            else
            {
                InternalDelete(path);
            }
        }

        /// <summary>
        /// Short paths copy with overwrite and then delete the source, so an existing destination
        /// is replaced and volumes may differ. Long paths use MoveFile, which fails if the
        /// destination already exists.
        /// </summary>
        public static void Move(string sourceFileName, string destFileName)
        {
            // Error checking
            if (sourceFileName == null || destFileName == null)
                throw new ArgumentNullException(sourceFileName == null ? "sourceFileName" : "destFileName");

            if (sourceFileName.Length == 0 || destFileName.Length == 0)
                throw new ArgumentException(sourceFileName.Length == 0 ? "sourceFileName" : "destFileName");

            if (sourceFileName.Length < MAX_PATH && destFileName.Length < MAX_PATH)
            {
                File.Copy(sourceFileName, destFileName, true);
                File.Delete(sourceFileName);
            }
            else
            {
                if (!InternalExists(sourceFileName))
                    Win32Native.WinIOError(ERROR_FILE_NOT_FOUND, sourceFileName); 

                if (!Win32Native.MoveFile(LongPath.PathToLongPath(sourceFileName), LongPath.PathToLongPath(destFileName)))
                {
                    int errorCode = Marshal.GetLastWin32Error();   


                    Win32Native.WinIOError(errorCode, destFileName); 
                }
            }
        }

        /// <summary>
        /// Long paths are created natively by InternalCreate with a 4096-byte buffer and wrapped in
        /// a StreamWriter.
        /// </summary>
        public static StreamWriter CreateText(string path)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            if (path.Length < MAX_PATH)
            {
                return File.CreateText(path);
            }
            else
            {
                return new StreamWriter(InternalCreate(path, 4096));
            }
        }
        public static FileStream Create(string path, int bufferSize)
        {
                      
            if (path == null)
                throw new ArgumentNullException("path");

            if (path.Length < MAX_PATH)
            {
                return File.Create(path, bufferSize);
            }
            return InternalCreate(path, bufferSize);
        }
        /// <summary>
        /// No null check here or in the two attribute methods: a null path throws
        /// NullReferenceException when Length is read.
        /// </summary>
        public static FileStream OpenRead(string path)
        {
            if (path.Length < MAX_PATH)
            {
                return File.OpenRead(path);
            }
            else
            {
                return InternalOpenRead(path, 4096);
            }
        }
        public static void SetAttributes(string path, FileAttributes attributes)
        {
            if (path.Length < MAX_PATH)
            {
                File.SetAttributes(path, attributes);
            }
            else
            {
                bool r = Win32Native.SetFileAttributes(LongPath.PathToLongPath(path), (int)attributes);

                if (!r)
                {
                    int errorCode = Marshal.GetLastWin32Error();
                    // Invalid-parameter and access-denied are both reported as ArgumentException;
                    // every other code goes to WinIOError.
                    if (errorCode == ERROR_INVALID_PARAMETER || errorCode == ERROR_ACCESS_DENIED)
                        throw new ArgumentException("Invalid file attributes");
                    Win32Native.WinIOError(errorCode, path);
                }
            }
        }
        public static FileAttributes GetAttributes(string path)
        {
            if (path.Length < MAX_PATH)
            {
                return File.GetAttributes(path);
            }
            else
            {
                int r = Win32Native.GetFileAttributes(LongPath.PathToLongPath(path));
                // -1 is INVALID_FILE_ATTRIBUTES, meaning the call failed.
                if (r == -1)
                    Win32Native.WinIOError(Marshal.GetLastWin32Error(), path);
                return (FileAttributes)r;
            }
        }

        internal static bool InternalExists(string path)
        {
            int r = Win32Native.GetFileAttributes(LongPath.PathToLongPath(path));
            // Any failure, not only a missing file, is reported as false.
            if (r == -1)
                return false;

            return true;
        }

        internal static void InternalDelete(string path)
        {
            if (!Win32Native.DeleteFile(LongPath.PathToLongPath(path)))
            {
                int errorCode = Marshal.GetLastWin32Error();
                if (errorCode != ERROR_FILE_NOT_FOUND)
                    Win32Native.WinIOError(errorCode, path); 
            }
        }
        internal static FileStream InternalCreate(string path, int bufferSize)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            // Opens for writing with read sharing, creates or truncates the file, and passes no
            // security attributes or template.
            IntPtr handle = Win32Native.CreateFile(
                LongPath.PathToLongPath(path),
                FileAccess.Write,
                FileShare.Read,
                Win32Native.NULL,
                FileMode.Create,
                FileAttributes.Normal,
                Win32Native.NULL);

            if (handle == Win32Native.INVALID_HANDLE_VALUE)
            {
                int errorCode = Marshal.GetLastWin32Error();
                Win32Native.WinIOError(errorCode, path); 
            }
            else
            {
                // The FileStream takes ownership of the handle and uses synchronous I/O.
                return new FileStream(handle, FileAccess.Write, true, bufferSize, false);
            }

            // Reached only when the handle is invalid and WinIOError returns without throwing.
            throw new IOException("failed to create file"); 

		}
        internal static FileStream InternalOpenRead(string path, int bufferSize)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            IntPtr handle = Win32Native.CreateFile(
                  LongPath.PathToLongPath(path),
                  FileAccess.Read,
                  FileShare.Read,
                  Win32Native.NULL,
                  FileMode.Open,
                  FileAttributes.Normal,
                  Win32Native.NULL);

            if (handle == Win32Native.INVALID_HANDLE_VALUE)
            {
                int errorCode = Marshal.GetLastWin32Error();
                Win32Native.WinIOError(errorCode, path);
            }
            else
            {
                return new FileStream(handle, FileAccess.Read, true, bufferSize, false);
            }

            // Reached only when the handle is invalid and WinIOError returns without throwing.
            throw new IOException("failed to open file");
        }
    }
}
