/*
 * Checks two rules of the restore program: how Selection trims a backup path down to its plan
 * folder, and which elements a FileInstance descriptor file must contain before it loads.
 */
using System;
using System.IO;
using System.Reflection;
using Gartelix;
using OneClickRestore;
using Xunit;

public class RuleTests
{
	[Fact]
	public void BackupPlanPathIsCutOneFolderBelowGartelix()
	{
		Ui.NewFolder();
		Selection selection = new Selection();
		// GetBackupPlanPath is private, so it is found by name through reflection and wrapped in a
		// delegate; renaming it breaks this lookup only when the test runs.
		MethodInfo planPath = typeof(Selection).GetMethod("GetBackupPlanPath", BindingFlags.NonPublic | BindingFlags.Instance);
		Func<string, string> cut = p => (string)planPath.Invoke(selection, new object[] { p });
		Assert.Equal("/b/Gartelix/Plan1", cut("/b/Gartelix/Plan1/C_/Users"));
		Assert.Equal("/b/Gartelix/Plan1", cut("/b/Gartelix/Plan1"));
		// A folder whose name merely begins with Gartelix does not match, so the whole folder name
		// must be Gartelix.
		Assert.Equal("", cut("/b/GartelixOld/Plan1"));
		Assert.Equal("", cut("/b/Other"));
		Assert.Equal("", cut(""));
	}

	[Fact]
	public void DescriptorNeedsTimesAndAttributesAndMayLeaveOutTheRest()
	{
		string dir = Ui.NewFolder();
		string dcm = Path.Combine(dir, ".a.dcm");
		File.WriteAllText(dcm, "<FileInstance><CreationTimeUtc>2020-01-01T00:00:00Z</CreationTimeUtc>" +
			"<LastWriteTimeUtc>2020-01-02T00:00:00Z</LastWriteTimeUtc><Attributes>Hidden, ReadOnly</Attributes></FileInstance>");
		FileInstance fi = new FileInstance(dcm);
		Assert.Equal(new DateTime(2020, 1, 2, 0, 0, 0, DateTimeKind.Utc), fi.LastWriteTimeUtc);
		Assert.Equal(FileAttributes.Hidden | FileAttributes.ReadOnly, fi.Attributes);
		Assert.False(fi.Encrypted);
		// StoreLocation and Encrypted fall back to an empty string and false when the descriptor
		// leaves them out.
		Assert.Equal("", fi.StoreLocation);
		// Without LastWriteTimeUtc and Attributes, the constructor must throw, as it must for a
		// file that does not exist.
		File.WriteAllText(dcm, "<FileInstance><CreationTimeUtc>2020-01-01T00:00:00Z</CreationTimeUtc></FileInstance>");
		Assert.ThrowsAny<Exception>(() => new FileInstance(dcm));
		Assert.ThrowsAny<Exception>(() => new FileInstance(Path.Combine(dir, "none.dcm")));
	}
}
