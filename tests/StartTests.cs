/*
 * Runs the wizard's private Main and checks its first page, button labels, the message for an
 * empty selection, and the log it writes. A second copy of the program must exit while the first
 * wizard is still open. A named semaphore must also block a second holder until it is released.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using OneClickRestore;
using Xunit;

public class StartTests
{
	[Fact]
	public void MainShowsSelectionAndASecondCopyEndsAtOnce()
	{
		string dir = Ui.NewFolder();
		MethodInfo main = typeof(OneClickRestoreWizard).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
		Ui.Run(() => main.Invoke(null, null), delegate
		{
			Form wizard = Ui.Wait("OneClickRestoreWizard");
			Frame frame = Ui.Control<Frame>(wizard, "mFrame");
			Button cancel = Ui.Control<Button>(wizard, "mButton1"), restore = Ui.Control<Button>(wizard, "mButton2");
			// The page is polled because Main sets it only after the form appears.
			while (Ui.On(wizard, () => frame.CurrentPage) == null)
				System.Threading.Thread.Sleep(50);
			Assert.IsType<Selection>(frame.CurrentPage);
			Assert.Equal("Cancel", Ui.On(wizard, () => cancel.Text));
			Assert.Equal("Restore", Ui.On(wizard, () => restore.Text));

			// Started under mono in its own folder, this copy must exit within 30 seconds while
			// the first wizard stays open.
			Process second = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(OneClickRestoreWizard).Assembly.Location + "\"") { UseShellExecute = false, WorkingDirectory = dir });
			Assert.True(second.WaitForExit(30000));

			Ui.Click(restore);
			// With no job location chosen, Restore shows this message and waits for OK.
			Assert.Equal("Please select a valid job location.", Ui.Answer("OK"));
			Ui.Click(cancel);
			Ui.Gone(wizard);
			Assert.Empty(Ui.Forms());
		});
		// The log is looked for in the second copy's working folder, after the wizard has closed.
		string log = File.ReadAllText(Path.Combine(dir, "GartelixOneClickRestore.exe.log"));
		Assert.StartsWith("===== GartelixOneClickRestore.exe.log ", log);
		Assert.Contains("Starting Gartelix One-Click Restore", log);
	}

	[Fact]
	public void SemaphoreIsHeldUntilClosed()
	{
		OneClickRestore.Semaphore first = new OneClickRestore.Semaphore("OCRTestSemaphore", 1);
		first.take(0);
		OneClickRestore.Semaphore second = new OneClickRestore.Semaphore("OCRTestSemaphore", 1);
		// Same name and a count of one, so this take must fail within 100 ms while first still
		// holds the semaphore.
		Assert.ThrowsAny<Exception>(() => second.take(100));
		first.close();
		second.take(0);
		second.close();
	}
}
