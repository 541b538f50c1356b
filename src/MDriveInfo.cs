/*
 * Gathers per-volume facts for a Windows drive root through Win32 volume calls and picks drives to
 * use as a restore target. The constructor takes one root path, normalizes it, and fills name,
 * type, label, serial number, size, free space, file system and read-only flag once; the
 * properties only read these snapshot fields. The static listing methods enumerate the logical
 * drives, build a fresh instance for each and filter by type, and the most-space methods scan
 * those lists. IsExternalHDD walks three WMI tables to tell whether a drive sits on a USB or 1394
 * hard disk.
 */
using System;
using System.Runtime.InteropServices;
using System.Text; // for StringBuilder
using System.IO; // for DirectoryInfo class that we are using to find out if a path actually exists
using System.Collections; // for ArrayList that is used to return a collection from GetDriveNames()
using System.Management;
using System.Resources;
using System.Reflection; // for BindingFlags

namespace OneClickRestore
{
	/// <summary>
	/// Retrieves drive information.
	/// </summary>
	[System.CLSCompliant(false)]
	[System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.InheritanceDemand, Name="FullTrust")]
	[System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.LinkDemand, Name="FullTrust")]
	public class MDriveInfo : MarshalByRefObject
	{
		ResourceManager resourcesFormStrings = new ResourceManager(typeof(MDriveInfo).Namespace + ".FormStrings", Assembly.GetExecutingAssembly());
		/// <summary>
		/// Bit mask tested against the file system flags that GetVolumeInformation returns; it is
		/// only read inside the constructor.
		/// </summary>
		public int FILE_READ_ONLY_VOLUME = 0x00080000;
		string mName;
		string mLabel;
		string mVolumeSerialNumber;
		ulong mFreeSpace = 0;
		ulong mSize = 0;
		string mFSType;
		/// <summary>
		/// Holds DRIVE_UNKNOWN only until the constructor sets it: an FTP path sets DRIVE_FTP, and
		/// every other path takes the GetDriveType result.
		/// </summary>
		DeviceType mDriveType = DeviceType.DRIVE_UNKNOWN;
		private bool mIsReadOnly = false;

		/// <summary>
		/// Constructor, fills in all properties based on rootDir
		/// </summary>
		/// <param name="rootDir">Drive Root</param>
		/// <example>MDriveInfo driveC = new MDriveInfo(@"c:")</example>
		/// <example>MDriveInfo driveD = new MDriveInfo(@"f:\")</example>
		#region C'tor
		public MDriveInfo(string rootDir)
		{

			// Empty strings rather than null, so an FTP instance or a root that does not exist
			// still returns usable text from every string property.
			mName = String.Empty;
			mLabel = String.Empty;
			mVolumeSerialNumber = String.Empty;
			mFSType = String.Empty;

			string rootpath = rootDir;
			
			// Check for FTP NavigationPane
			if (rootpath.StartsWith("ftp:\\"))
			{
				// The literal matches the prefix ftp:\ and such paths skip every Win32 call, so
				// Name, Label and the sizes keep their empty or zero defaults.
				mDriveType = DeviceType.DRIVE_FTP;
				return;
			}

			// The volume calls expect a root that ends in a separator, so c: becomes c:\ while a
			// path such as f:\ is left as it is.
			if (!rootpath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
				rootpath += System.IO.Path.DirectorySeparatorChar;
			
			DirectoryInfo rootDirInfo = new DirectoryInfo(rootpath);

			/* The output parameters of the GetVolumeInformation() API */
			StringBuilder volLabelBuf = new StringBuilder(LongPathFile.MAX_PATH);		/* Buffer to the volume label */
			StringBuilder volSysBuf = new StringBuilder(LongPathFile.MAX_PATH);		/* Buffer to the file system type */	


			
			// Set Name
			mName = rootpath;

			// Set DriveType
			int driveType = GetDriveType(rootpath);

			// The integer from GetDriveType is cast straight to DeviceType, which relies on the
			// enum's ordinal order; GetDriveType never yields the DRIVE_EXTERNAL ordinal, so no
			// constructed instance reports that type.
			mDriveType = (DeviceType) driveType;


			// Working with Drives
			if (rootDirInfo.Exists)
			{
				long bytesAvailable, bytesEntire, bytesFree;

				/* Get the volume information */

				int volSerialNo, maxComponentLen, fileSysFlags, retval = 0;
				bool ok = GetVolumeInformation(rootpath, volLabelBuf, volLabelBuf.Capacity, out volSerialNo, out maxComponentLen, out fileSysFlags, volSysBuf, volSysBuf.Capacity);
				if (ok == false)
				{
					// Only the code of the last failing call survives in retval, since a failing
					// free-space call below overwrites it.
					retval = Marshal.GetLastWin32Error();
				}

				// Of the three outputs only the total size and the total free bytes are kept; the
				// bytes available to the calling user are not stored.
				ok = GetDiskFreeSpaceEx(rootpath, out bytesAvailable, out bytesEntire, out bytesFree);
				if (ok == false)
				{
					retval = Marshal.GetLastWin32Error();
				}


				// Assign OUT parameters to member variables
				mLabel = volLabelBuf.ToString();
				mVolumeSerialNumber = volSerialNo.ToString();
				// The signed counts are cast to ulong for the Capacity and FreeSpace properties.
				mSize = (ulong) bytesEntire;
				mFreeSpace = (ulong) bytesFree;				
				mFSType = volSysBuf.ToString();
				// Any set bit of the mask in the returned flags marks the volume read-only;
				// callers can still override this through ReadOnly.
				mIsReadOnly = ((fileSysFlags & FILE_READ_ONLY_VOLUME) != 0);


			}

		}
		#endregion

		/// <summary>
		/// Returns the drive of the given type with the most space on it.
		/// </summary>
		/// <param name="dType"></param>
		/// <returns></returns>
		#region GetDriveWithMostSpace
		public static MDriveInfo GetDriveWithMostSpace(DeviceType dType)
		{
			MDriveInfo mostSpaceDrive = null;

			// Added to make sure that the correct member variables are being set
			// for the external drive case.
			if (dType == DeviceType.DRIVE_EXTERNAL)
			{
				// Constructed instances never carry DRIVE_EXTERNAL, so the type filter below would
				// match nothing for it; external disks are found among fixed drives instead.
				return GetExternalDriveWithMostSpace();
			}

			IEnumerable drives;
			// GetAllDrives leaves remote drives out, so remote requests need their own list; every
			// other type is filtered from GetAllDrives.
			if (dType == DeviceType.DRIVE_REMOTE)
			{
				drives = GetRemoteDrives();
			}
			else
			{
				drives = GetAllDrives();
			}

			foreach(MDriveInfo drive in drives)
			{
				if (drive.DriveType == dType)
				{
					if (drive.Name == null || drive.Name.Trim() == String.Empty) continue; // filter out empty dirs
					char driveLetter = drive.Name[0];
					// For fixed drives the one holding the system directory is skipped: with a
					// system directory of C:\Windows\System32 the letter C is compared to each
					// name, so C:\ never wins and D:\ or E:\ is chosen. Other types accept every
					// drive.
					if (((dType != DeviceType.DRIVE_FIXED) || ((dType == DeviceType.DRIVE_FIXED) && driveLetter != Environment.SystemDirectory[0])))
					{
						// The first match seeds the result and a later drive replaces it only with
						// strictly more free space, so on a tie the earlier drive in logical-drive
						// order wins; null comes back when nothing matches.
						if (mostSpaceDrive == null)
						{
							mostSpaceDrive = drive;
						}
						else if (drive.FreeSpace > mostSpaceDrive.FreeSpace)
						{
							mostSpaceDrive = drive;
						}
					}
				}
			}

			return mostSpaceDrive;
		}	// GetDriveWithMostSpace
		#endregion

		/// <summary>
		/// Returns the external drive with the most space on it.
		/// </summary>		
		/// <returns></returns>
		#region GetDriveWithMostSpace (External)
		public static MDriveInfo GetExternalDriveWithMostSpace()
		{
			MDriveInfo mostSpaceDrive = null;

			IEnumerable drives;
			drives = GetExternalDrives();

			foreach(MDriveInfo drive in drives)
			{
				if (drive.Name == null || drive.Name.Trim() == String.Empty) continue; // filter out empty dirs
				// Same strict comparison as GetDriveWithMostSpace but with no system-drive
				// exclusion, since GetExternalDrives has already narrowed the list to USB or 1394
				// hard disks.
				if (mostSpaceDrive == null)
				{
					mostSpaceDrive = drive;
				}
				else if (drive.FreeSpace > mostSpaceDrive.FreeSpace)
				{
					mostSpaceDrive = drive;
				}
			}

			return mostSpaceDrive;
		}	// GetDriveWithMostSpace
		#endregion


		#region GetFixedDrives()
		/// <summary>
		/// Builds a new instance for each logical drive, which runs the Win32 volume calls on every
		/// drive, and keeps those GetDriveType reports as fixed; the list is a snapshot taken at
		/// call time.
		/// </summary>
		public static IEnumerable GetFixedDrives()
		{
			string[] ld;
			ArrayList drivesCollection = new ArrayList();

			ld = Directory.GetLogicalDrives();
			foreach(string drive in ld)
			{
				MDriveInfo di = new MDriveInfo(drive);
				
                if (di.DriveType == DeviceType.DRIVE_FIXED)
				{
					drivesCollection.Add(di);
				}
			}
			return drivesCollection;
		}
		#endregion

		#region GetExternalDrives()
		public static IEnumerable GetExternalDrives()
		{
			string[] ld;
			ArrayList drivesCollection = new ArrayList();

			ld = Directory.GetLogicalDrives();
			foreach(string drive in ld)
			{
				MDriveInfo di = new MDriveInfo(drive);
				
				// An external disk must both report as fixed and pass the WMI bus check; fixed
				// drives on other buses are dropped.
				if (di.DriveType == DeviceType.DRIVE_FIXED && IsExternalHDD(di.Name))
				{
					drivesCollection.Add(di);
				}
			}
			return drivesCollection;
		}
		#endregion
		
		#region GetRemoteDrives()
		public static IEnumerable GetRemoteDrives()
		{
			string[] ld;
			ArrayList drivesCollection = new ArrayList();
			
			ld = Directory.GetLogicalDrives();
			foreach(string drive in ld)
			{
				MDriveInfo di = new MDriveInfo(drive);
				// Keeps exactly the drives that GetAllDrives drops.
				if (di.DriveType == DeviceType.DRIVE_REMOTE)
				{
					drivesCollection.Add(di);
				}
			}
			return drivesCollection;
		}
		#endregion
		
		#region All Drives
		public static IEnumerable GetAllDrives()
		{
			string[] ld;
			ArrayList drivesCollection = new ArrayList();

			ld = Directory.GetLogicalDrives();
			foreach(string drive in ld)
			{
				// Do not allow A: drive (Anti-corruption measure)
				if (String.Compare(drive, @"A:\", true) == 0)
				{
					// The case-insensitive compare skips a:\ as well as A:\ before any Win32 call
					// is made for it.
					continue;
				}

				MDriveInfo di = new MDriveInfo(drive);
				// Writes each instance's ToString text to the console as it is built.
				Console.WriteLine(di.ToString());
				// Remote drives are left to GetRemoteDrives; all other types, including unknown
				// and CD-ROM, are kept.
				if (di.DriveType != DeviceType.DRIVE_REMOTE)
				{
					drivesCollection.Add(di);
				}
			}
			return drivesCollection;
		}
		#endregion

		/// <summary>
		/// The setter replaces the flag derived from the volume flags in the constructor.
		/// </summary>
		public bool ReadOnly
		{
			set
			{
				mIsReadOnly = value;
			}
			get
			{
				return mIsReadOnly;
			}
		}

		#region IsExternalHDD()
		public static bool IsExternalHDD(string path)
		{
            if (Path.IsPathRooted(path)) 
            {
                string localDrivePath = Path.GetPathRoot(path);
                // GetPathRoot of E:\Backup gives E:\ and dropping the last character leaves E:,
                // the form searched for inside the WMI association strings below.
                localDrivePath = localDrivePath.Substring(0, localDrivePath.Length - 1);

                object diskPartition = null; 
                object diskDrive = null;

                try
                {
                    // Logical Disk To Partition
                    ManagementObjectSearcher msdTopartition = new ManagementObjectSearcher("root\\CIMV2", "SELECT Antecedent,Dependent FROM Win32_LogicalDiskToPartition");

                    foreach (ManagementObject oPartition in msdTopartition.Get())
                    {
                        object AntecedentPartition = oPartition["Antecedent"];
                        object DependentPartition = oPartition["Dependent"];

                        if (DependentPartition.ToString().Contains(localDrivePath))
                        {
                            diskPartition = AntecedentPartition;
                            break;
                        }
                    }


                    // Disk Drive to Disk Partition
                    ManagementObjectSearcher msdtoDrive = new ManagementObjectSearcher("root\\CIMV2", "SELECT Antecedent,Dependent FROM Win32_DiskDriveToDiskPartition");

                    foreach (ManagementObject oPartition in msdtoDrive.Get())
                    {
                        object AntecedentDrive = oPartition["Antecedent"];
                        object DependentDrive = oPartition["Dependent"];

                        if (Object.Equals(DependentDrive, diskPartition))
                        {
                            diskDrive = AntecedentDrive;
                            break;
                        }
                    }

                    ManagementObjectSearcher msdDriveDetails = new ManagementObjectSearcher("root\\CIMV2", "SELECT DeviceID,InterfaceType,MediaType FROM Win32_DiskDrive");
                    foreach (ManagementObject oDriveDetails in msdDriveDetails.Get())
                    {
                        object DeviceID = oDriveDetails["DeviceID"];
                        object InterfaceType = oDriveDetails["InterfaceType"];
                        object MediaType = oDriveDetails["MediaType"];
                        // A DeviceID such as \\.\PHYSICALDRIVE1 loses backslashes and dots at both
                        // ends, leaving PHYSICALDRIVE1, which is looked for inside the disk
                        // reference from step two.
                        String trimDeviceId = DeviceID.ToString().Trim(new Char[] { '\\', '.' });

                        // A null diskDrive throws here and is caught below as
                        // NullReferenceException, giving false.
                        if (diskDrive.ToString().Contains(trimDeviceId))
                        {
                            // The bus type is compared without regard to case, and the first disk
                            // whose ID matches decides the result.
                            if (String.Compare(InterfaceType.ToString(), "USB", true) == 0 || String.Compare(InterfaceType.ToString(), "1394", true) == 0)
                            {
                                // This Contains check is case-sensitive, so only a media string
                                // holding lower-case hard disk counts; a null MediaType lands in
                                // the catch and gives false.
                                if (MediaType.ToString().Contains("hard disk"))
                                {
                                    return true;
                                }
                                else 
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                    return false;
                }
                catch (NullReferenceException) 
                {
                    return false;
                }
                catch (Exception ex)
                {
                    DBG.ERROR("### DriveInfo::IsExternalHDD() - An error occurred while querying for WMI data: " + ex.ToString());
                    return false;
                }
            }
            else{
                // A relative path has no drive to look up, so it is never treated as external.
                return false;
            }
		}
		#endregion

		#region Properties
		/// <summary>
		/// These getters return values fixed by the constructor; they do not query the drive again.
		/// </summary>
		public string Name
		{
			get
			{
				return mName;
			}
		}
		public string Label
		{
			get
			{
				return mLabel;
			}
		}
		public string VolumeSerialNumber
		{
			get
			{
				return mVolumeSerialNumber;
			}
		}
		public ulong Capacity
		{
			get
			{
				return mSize;
			}
		}
		public ulong FreeSpace
		{
			get
			{
				return mFreeSpace;
			}
		}
		public DeviceType DriveType
		{
			get
			{
				return mDriveType;
			}
		}
		public string FileSystemType
		{
			get
			{
				return mFSType;
			}
		}
		#endregion

	#region DLL Imports
		public enum DeviceType	/* These match the Window DRIVE_ defines */
		{	DRIVE_UNKNOWN, DRIVE_NO_ROOT, DRIVE_REMOVABLE, DRIVE_FIXED, DRIVE_REMOTE, DRIVE_CDROM, DRIVE_FTP, DRIVE_EXTERNAL };

		[DllImport("kernel32", EntryPoint="GetDiskFreeSpaceEx")]
		public static extern bool GetDiskFreeSpaceEx(string path, out long lpFreeAvail, out long lpCapacity, out long lpFree);

		[DllImport("kernel32", EntryPoint="GetDriveType")]
		static extern int /* DeviceType */ GetDriveType(string path);

		/// <summary>
		/// SetLastError lets the constructor read the failure code through
		/// Marshal.GetLastWin32Error, and CharSet.Auto picks the wide entry point on Unicode
		/// systems.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true, CharSet=CharSet.Auto, BestFitMapping=true)]
		static extern bool GetVolumeInformation
			(
			string rootPathName, /* BStr */
			[Out] StringBuilder volNameBuffer,
			int volNameSize,
			out int volSerialNumber,
			out int maxComponentLength,
			out int fileSysFlags,
			[Out] StringBuilder fileSystemName,
			int fileSystemNameSize
			);

		#endregion
	}
}
