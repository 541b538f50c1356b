/*
 * Drives the restore wizard end to end from a test thread. Wizard starts it on its own thread with
 * Application.Run and hands the open window to a script, which clicks buttons and answers dialogs
 * while helpers poll for pages and forms. Folder choices go through the real folder dialog, with a
 * tree node inserted for the wanted path. Each case builds a backup with the Backup helper,
 * restores it, and checks page texts, files, times and attributes. Waits poll every 50 ms up to
 * fixed limits.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using OneClickRestore;
using Xunit;

public class RestoreTests
{
	static readonly DateTime Time = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);

	/// <summary>
	/// Starts the wizard in the working folder and runs script with it open.
	/// </summary>
	static void Wizard(Action<OneClickRestoreWizard> script)
	{
		OneClickRestoreWizard wizard = null;
		DBG.AddListener("GartelixOneClickRestore.exe.log");
		Ui.Run(delegate { wizard = new OneClickRestoreWizard(); Application.Run(wizard); },
			delegate
			{
				OneClickRestoreWizard shown = (OneClickRestoreWizard)Ui.Wait("OneClickRestoreWizard");
				// The script starts only once the frame has a current page, so page controls exist
				// when it looks them up.
				while (Ui.On(shown, () => Ui.Control<Frame>(shown, "mFrame").CurrentPage) == null)
					System.Threading.Thread.Sleep(50);
				script(shown);
			});
	}

	static Selection Selection(Form wizard)
	{
		return (Selection)Ui.Control<Frame>(wizard, "mFrame").HomePage;
	}

	/// <summary>
	/// Clicks a link or radio button of Selection that opens the folder dialog, and chooses path in it
	/// (with path null, cancels it).
	/// </summary>
	static void ChooseFolder(Form wizard, string control, string path)
	{
		Selection selection = Selection(wizard);
		Control c = Ui.Control<Control>(selection, control);
		// The click is posted rather than run, because the folder dialog it opens is modal and
		// would block the call until closed; this thread then drives the dialog.
		c.BeginInvoke(new MethodInvoker(delegate
		{
			if (c is System.Windows.Forms.LinkLabel)
				typeof(Selection).GetMethod("DoSelectJobFolder", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(selection, null);
			else
				((RadioButton)c).PerformClick();
		}));
		FolderBrowserDialog dialog = (FolderBrowserDialog)Ui.Get(selection, "mFolderBrowserDialog");
		Form form = Ui.Wait("DialogForm");
		TreeView tree = Ui.Control<TreeView>(dialog, "folderBrowserTreeView");
		if (path == null)
		{
			Ui.Click(Ui.Control<Button>(dialog, "cancelButton"));
			Ui.Gone(form);
			return;
		}
		Ui.On(form, delegate
		{
			// The tree's nodes are of the non-public nested type FBTreeNode. A node is built for
			// path, given that RealPath, added under the first root node and selected, so OK
			// returns path.
			TreeNode node = (TreeNode)Activator.CreateInstance(tree.GetType().DeclaringType.GetNestedType("FBTreeNode", BindingFlags.NonPublic), new object[] { path });
			node.GetType().GetProperty("RealPath").SetValue(node, path);
			tree.Nodes[0].Nodes.Add(node);
			tree.SelectedNode = node;
			return node;
		});
		Ui.Click(Ui.Control<Button>(dialog, "okButton"));
		Ui.Gone(form);
	}

	static Complete Restore(Form wizard)
	{
		// mButton2 is the wizard's forward button, labelled Restore on the Selection page.
		Ui.Click(Ui.Control<Button>(wizard, "mButton2"));
		return Completed(wizard);
	}

	/// <summary>
	/// Waits for the Complete page to show the restore's outcome.
	/// </summary>
	static Complete Completed(Form wizard)
	{
		// Polls up to 400 times, twenty seconds in all. mRestoreStatus must also be non-empty,
		// since the page can be current before its outcome is written.
		for (int i = 0; i < 400; i++)
		{
			Complete page = Ui.On(wizard, () => Ui.Control<Frame>(wizard, "mFrame").CurrentPage as Complete);
			if (page != null && Ui.On(wizard, () => Ui.Control<Label>(page, "mRestoreStatus").Text) != "")
				return page;
			System.Threading.Thread.Sleep(50);
		}
		throw new TimeoutException("No Complete page");
	}

	static string LinkText(Form wizard)
	{
		return Ui.On(wizard, () => Ui.Control<Control>(Selection(wizard), "mJobLocationLinkLabel").Text);
	}

	/// <summary>
	/// Answers each overwrite prompt with the button answer gives for the file it names, until
	/// the Complete page shows; returns the files asked about.
	/// </summary>
	static string Overwrite(Form wizard, Func<string, string> answer, out Complete complete)
	{
		string asked = "";
		Ui.Click(Ui.Control<Button>(wizard, "mButton2"));
		for (int i = 0; i < 400; i++)
		{
			// read without the wizard's thread, which is busy while a prompt is open
			Complete page = Ui.Control<Frame>(wizard, "mFrame").CurrentPage as Complete;
			// complete is set on every pass because an out parameter must be assigned before the
			// method returns.
			complete = page;
			if (page != null && Ui.On(wizard, () => Ui.Control<Label>(page, "mRestoreStatus").Text) != "")
				return asked;
			foreach (Form f in Ui.Forms())
				if (f is OverwriteFileDlg && f.IsHandleCreated)
				{
					// The file name is the text between the first pair of double quotes in the
					// prompt, cut to its last component: a quoted path ending in /c.txt yields
					// c.txt.
					string file = Path.GetFileName(Ui.Control<Label>(f, "FileExists").Text.Split('"')[1]);
					asked += file + " ";
					// answer names the button to press, such as mNoButton.
					Ui.Click(Ui.Control<Button>(f, answer(file)));
					Ui.Gone(f);
				}
			System.Threading.Thread.Sleep(50);
		}
		throw new TimeoutException("No Complete page");
	}

	static void Type(Form dialog, string field, string text)
	{
		TextBox box = Ui.Control<TextBox>(dialog, field);
		Ui.On(box, () => box.Text = text);
	}

	[Fact]
	public void PlainJobRestoresToANewFolderWithTimesAndAttributes()
	{
		string dir = Ui.NewFolder();
		Backup backup = new Backup(dir, "Plan1", null, null);
		// Add returns the content that the restored file must match byte for byte.
		byte[] a = backup.Add("C_/data/a.txt", "a", FileAttributes.ReadOnly, Time);
		byte[] b = backup.Add("C_/data/sub/b.txt", "b", FileAttributes.Normal, Time.AddDays(1));
		// The manifest and a copy whose name has an @ suffix sit beside a.txt in the plan. The
		// last assertion shows that neither is restored.
		File.WriteAllText(Path.Combine(backup.Plan, "C_/data/manifest.db3"), "x");
		File.WriteAllText(Path.Combine(backup.Plan, "C_/data/a.txt@2020-01-01T01;02;03"), "x");
		string target = Path.Combine(dir, "target");
		Directory.CreateDirectory(target);
		Wizard(delegate (OneClickRestoreWizard wizard)
		{
			// a cancelled dialog with no folder chosen goes back to the original location; once one is chosen, it stays
			RadioButton original = Ui.Control<RadioButton>(Selection(wizard), "mOriginalLocRadioBtn");
			ChooseFolder(wizard, "mNewRestoreLocRadioBtn", null);
			Assert.True(Ui.On(original, () => original.Checked));
			ChooseFolder(wizard, "mNewRestoreLocRadioBtn", target);
			ChooseFolder(wizard, "mNewRestoreLocRadioBtn", null);
			Assert.False(Ui.On(original, () => original.Checked));
			Complete complete = Restore(wizard);
			Assert.Equal("RESTORE COMPLETE", Ui.Control<Label>(complete, "mRestoreStatus").Text);
			Assert.Equal("New Location: " + target, Ui.Control<Control>(complete, "mRestoreLocation").Text);
		});
		// In a new location the drive folder keeps its C_ name, so a.txt lands at
		// target/C_/data/a.txt.
		Assert.Equal(a, File.ReadAllBytes(Path.Combine(target, "C_/data/a.txt")));
		Assert.Equal(b, File.ReadAllBytes(Path.Combine(target, "C_/data/sub/b.txt")));
		// Restored files keep the backed-up write time and the ReadOnly attribute.
		Assert.Equal(Time, File.GetLastWriteTimeUtc(Path.Combine(target, "C_/data/a.txt")));
		Assert.Equal(FileAttributes.ReadOnly, File.GetAttributes(Path.Combine(target, "C_/data/a.txt")) & FileAttributes.ReadOnly);
		Assert.Equal(new[] { "a.txt" }, Array.ConvertAll(Directory.GetFiles(Path.Combine(target, "C_/data")), Path.GetFileName));
	}

	[Fact]
	public void StartedInABackupItRestoresToTheOriginalLocation()
	{
		string dir = Ui.NewFolder();
		Backup backup = new Backup(dir, "Plan1", null, null);
		byte[] a = backup.Add("C_/data/a.txt", "a", FileAttributes.Normal, Time);
		Wizard(delegate (OneClickRestoreWizard wizard)
		{
			// When the backup sits in the working folder, the link shows the plan path shortly
			// after the wizard appears; the loop waits up to five seconds for it.
			for (int i = 0; i < 100 && LinkText(wizard) != backup.Plan; i++)
				System.Threading.Thread.Sleep(50);
			Assert.Equal(backup.Plan, LinkText(wizard));
			Complete complete = Restore(wizard);
			Assert.Equal("Original Location:", Ui.Control<Control>(complete, "mRestoreLocation").Text);
		});
		// The original location maps the drive folder C_ back to C:, here relative to the working
		// folder.
		Assert.Equal(a, File.ReadAllBytes(Path.Combine(dir, "C:/data/a.txt")));
	}

	[Fact]
	public void TheJobLinkFindsThePlanOfAnyFolderChosen()
	{
		string dir = Ui.NewFolder();
		// one has a single plan with a subfolder; two and planB are two plans under one root,
		// which makes that root ambiguous; empty holds no job.
		Backup one = new Backup(Path.Combine(dir, "one"), "Plan1", null, null);
		one.Add("C_/data/sub/a.txt", "a", FileAttributes.Normal, Time);
		Backup two = new Backup(Path.Combine(dir, "two"), "PlanA", null, null);
		Backup planB = new Backup(Path.Combine(dir, "two"), "PlanB", null, null);
		Directory.CreateDirectory(Path.Combine(dir, "empty"));
		string sub = Path.Combine(one.Plan, "C_/data/sub");
		Wizard(delegate (OneClickRestoreWizard wizard)
		{
			// Choosing the root of a single-plan job selects its plan and names it in a message
			// box.
			ChooseFolder(wizard, "mJobLocationLinkLabel", one.Gartelix);
			Assert.Contains(one.Plan, Ui.Answer("OK"));
			Assert.Equal(one.Plan, LinkText(wizard));

			// A folder inside a plan asks whether to restore that folder alone or the whole plan.
			// The first pass takes the folder and the second the plan.
			ChooseFolder(wizard, "mJobLocationLinkLabel", sub);
			Form confirm = Ui.Wait("SubFolderConfirm");
			Assert.Contains(sub, Ui.Control<Label>(confirm, "mSubFolderRestorePrompt").Text);
			Ui.Click(Ui.Control<Button>(confirm, "mRestoreSubFolderBtn"));
			Ui.Gone(confirm);
			Assert.Equal(sub, LinkText(wizard));
			ChooseFolder(wizard, "mJobLocationLinkLabel", sub);
			confirm = Ui.Wait("SubFolderConfirm");
			Assert.Contains("Plan1", Ui.Control<Label>(confirm, "mBackupPlanLabel").Text);
			Ui.Click(Ui.Control<Button>(confirm, "mRestoreBackupPlan"));
			Ui.Gone(confirm);
			Assert.Equal(one.Plan, LinkText(wizard));

			// A root with two plans opens SelectBackupPlan. OK with nothing selected warns and
			// keeps it open, and then PlanB is picked.
			ChooseFolder(wizard, "mJobLocationLinkLabel", Path.Combine(dir, "two"));
			Form select = Ui.Wait("SelectBackupPlan");
			Ui.Click(Ui.Control<Button>(select, "mOKButton"));
			Assert.Equal("Please make a selection from the list of available backup jobs.", Ui.Answer("OK"));
			ListBox plans = Ui.Control<ListBox>(select, "mPlanList");
			Ui.On(plans, () => plans.SelectedIndex = plans.Items.IndexOf("PlanB"));
			Ui.Click(Ui.Control<Button>(select, "mOKButton"));
			Ui.Gone(select);
			Assert.Equal(planB.Plan, LinkText(wizard));

			// A folder under the root's _temp folder resolves to the root itself, which the
			// message names.
			ChooseFolder(wizard, "mJobLocationLinkLabel", Path.Combine(two.Gartelix, "_temp/x"));
			Assert.Contains(two.Gartelix, Ui.Answer("OK"));
			Assert.Equal(two.Gartelix, LinkText(wizard));

			// A folder holding no job shows an error and keeps the previous choice.
			ChooseFolder(wizard, "mJobLocationLinkLabel", Path.Combine(dir, "empty"));
			Assert.Equal("Cannot find the associated backup job folder on this computer!", Ui.Answer("OK"));
			Assert.Equal(two.Gartelix, LinkText(wizard));
		});
	}

	[Fact]
	public void OverwritePromptAnswersYesYesToAllNoAndCancel()
	{
		string dir = Ui.NewFolder();
		Backup backup = new Backup(dir, "Plan1", null, null);
		// Four files at three depths already exist at the original location with different
		// content.
		foreach (string file in new[] { "C_/w/x/y/a.txt", "C_/w/x/b.txt", "C_/w/c.txt", "C_/w/e.txt" })
		{
			backup.Add(file, "new", FileAttributes.Normal, Time);
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file.Replace("C_", "C:"))));
			File.WriteAllText(Path.Combine(dir, file.Replace("C_", "C:")), "old");
		}
		Wizard(delegate (OneClickRestoreWizard wizard)
		{
			Complete complete;
			string asked = Overwrite(wizard, f => f == "a.txt" ? "mNoButton" : f == "b.txt" ? "mYesButton" : "mYesToAllButton", out complete);
			// Prompts come deepest folder first, so a.txt precedes b.txt. c.txt and e.txt share a
			// folder with no fixed order between them, and after Yes to All only one of them is
			// asked about.
			Assert.Matches("^a.txt b.txt [ce].txt $", asked);
			Assert.Equal("RESTORE COMPLETE", Ui.Control<Label>(complete, "mRestoreStatus").Text);
			Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "C:/w/x/y/a.txt")));
			foreach (string file in new[] { "C:/w/x/b.txt", "C:/w/c.txt", "C:/w/e.txt" })
				Assert.Equal("new", File.ReadAllText(Path.Combine(dir, file)));

			// mButton1 returns to Selection. b.txt is made old again, so the second restore has
			// conflicts at a.txt, which is still old from the No, and at b.txt.
			Ui.Click(Ui.Control<Button>(wizard, "mButton1"));
			for (int i = 0; i < 100 && !(Ui.Control<Frame>(wizard, "mFrame").CurrentPage is Selection); i++)
				System.Threading.Thread.Sleep(50);
			File.WriteAllText(Path.Combine(dir, "C:/w/x/b.txt"), "old");
			asked = Overwrite(wizard, f => "mCancelButton", out complete);
			// Cancel on the first prompt, for a.txt, stops the whole restore, so b.txt is never
			// reached and stays old.
			Assert.Equal("a.txt ", asked);
			Assert.Equal("RESTORE CANCELLED", Ui.Control<Label>(complete, "mRestoreStatus").Text);
			Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "C:/w/x/b.txt")));
		});
	}

	[Fact]
	public void Version2JobAsksForThePasswordUntilItIsRight()
	{
		string dir = Ui.NewFolder();
		Backup backup = new Backup(dir, "Plan1", "data key", "secret");
		byte[] a = backup.Add("C_/data/a.txt", "encrypted a", FileAttributes.Normal, Time);
		Wizard(delegate (OneClickRestoreWizard wizard)
		{
			Ui.Click(Ui.Control<Button>(wizard, "mButton2"));
			Form dialog = Ui.Wait("GetPasswordDialog");
			// A wrong password keeps the dialog open, shows mAlertPic and changes its title; the
			// loop waits up to five seconds for the picture.
			Type(dialog, "mPassword", "wrong");
			Ui.Click(Ui.Control<Button>(dialog, "mOKButton"));
			PictureBox alert = Ui.Control<PictureBox>(dialog, "mAlertPic");
			for (int i = 0; i < 100 && !Ui.On(dialog, () => alert.Visible); i++)
				System.Threading.Thread.Sleep(50);
			Assert.Equal("Invalid Password", Ui.On(dialog, () => dialog.Text));
			Type(dialog, "mPassword", "secret");
			Ui.Click(Ui.Control<Button>(dialog, "mOKButton"));
			Ui.Gone(dialog);
			Assert.Equal("RESTORE COMPLETE", Ui.Control<Label>(Completed(wizard), "mRestoreStatus").Text);
		});
		Assert.Equal(a, File.ReadAllBytes(Path.Combine(dir, "C:/data/a.txt")));
	}

	[Fact]
	public void Version1JobTakesTheProductKeyFromTheRegistryElseAsksForIt()
	{
		string key = "ABCDEFGHIJ-1111-2222-3333-4444-5555";
		string dir = Ui.NewFolder();
		Backup backup = new Backup(dir, "Plan1", key, null);
		byte[] a = backup.Add("C_/data/a.txt", "v1 a", FileAttributes.Normal, Time);
		// The key goes under HKEY_USERS\.DEFAULT, beneath the registry base named in the app
		// settings, as the value ProductKey; finally deletes the whole tree.
		string keyPath = @".DEFAULT\" + System.Configuration.ConfigurationManager.AppSettings["Gartelix.RegistryBase"] + @"\CurrentVersion";
		using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.Users.CreateSubKey(keyPath))
			k.SetValue("ProductKey", key);
		try
		{
			Wizard(wizard => Assert.Equal("RESTORE COMPLETE", Ui.Control<Label>(Restore(wizard), "mRestoreStatus").Text));
		}
		finally
		{
			Microsoft.Win32.Registry.Users.DeleteSubKeyTree(keyPath);
		}
		Assert.Equal(a, File.ReadAllBytes(Path.Combine(dir, "C:/data/a.txt")));

		// The restored file is removed so the second run, which finds no key in the registry, must
		// write it again after the key is typed in.
		File.Delete(Path.Combine(dir, "C:/data/a.txt"));
		Wizard(delegate (OneClickRestoreWizard wizard)
		{
			Ui.Click(Ui.Control<Button>(wizard, "mButton2"));
			Form form = Ui.Wait("SerialNumberForm");
			string[] parts = key.Split('-');
			// The key's six dash-separated parts fill mSerialTextBox1 to mSerialTextBox6 in order.
			for (int i = 0; i < 6; i++)
				Type(form, "mSerialTextBox" + (i + 1), parts[i]);
			Ui.Click(Ui.Control<Button>(form, "mOKButton"));
			Ui.Gone(form);
			Assert.Equal("RESTORE COMPLETE", Ui.Control<Label>(Completed(wizard), "mRestoreStatus").Text);
		});
		Assert.Equal(a, File.ReadAllBytes(Path.Combine(dir, "C:/data/a.txt")));
	}

	[Fact]
	public void CancelInTheProgressWindowStopsTheRestore()
	{
		string dir = Ui.NewFolder();
		Backup backup = new Backup(dir, "Plan1", null, null);
		for (int i = 0; i < 20; i++)
			backup.Add("C_/w/f" + i + ".txt", "data", FileAttributes.Normal, Time);
		// a pipe in a subfolder, restored before the folder's own files: its copy waits until the
		// pipe is written
		string pipe = Path.Combine(backup.Plan, "C_/w/sub/pipe");
		backup.Add("C_/w/sub/pipe", "", FileAttributes.Normal, Time);
		File.Delete(pipe);
		// mkfifo replaces the empty backed-up file with a named pipe of the same name.
		System.Diagnostics.Process.Start("mkfifo", pipe).WaitForExit();
		Wizard(delegate (OneClickRestoreWizard wizard)
		{
			Ui.Click(Ui.Control<Button>(wizard, "mButton2"));
			Form progress = Ui.Wait("ProgressWindow");
			Ui.Click(Ui.Control<Button>(progress, "mCancelButton"));
			// the click is only queued: write the pipe once it has taken effect
			for (int i = 0; i < 200 && !((IProgressCallback)progress).IsAborting; i++)
				System.Threading.Thread.Sleep(50);
			// the restore may also stop before it opens the pipe: opened read-write, the pipe waits for no reader
			for (int i = 0; i < 200 && Ui.On(wizard, () => Ui.Control<Frame>(wizard, "mFrame").CurrentPage) is Selection; i++)
			{
				// Opening the pipe and closing it again, as a writer, lets a copy waiting on it
				// read to the end; the loop stops once the page leaves Selection.
				File.Open(pipe, FileMode.Open, FileAccess.ReadWrite).Close();
				System.Threading.Thread.Sleep(50);
			}
			Assert.Equal("RESTORE CANCELLED", Ui.Control<Label>(Completed(wizard), "mRestoreStatus").Text);
		});
		string w = Path.Combine(dir, "C:/w");	// not made when the restore stopped before the pipe
		// GetFiles does not search subfolders, so a copy of the pipe in sub does not count, while
		// any of the twenty top-level files would.
		Assert.True(!Directory.Exists(w) || Directory.GetFiles(w).Length == 0);
	}

	[Fact]
	public void CompleteListsErrorsOpensTheFolderGoesBackAndExits()
	{
		string dir = Ui.NewFolder();
		Backup backup = new Backup(dir, "Plan1", null, null);
		backup.Add("C_/data/a.txt", "a", FileAttributes.Normal, Time);
		string target = Path.Combine(dir, "target");
		Directory.CreateDirectory(Path.Combine(target, "C_/data"));
		// a link into a missing folder: the file cannot be written
		System.Diagnostics.Process.Start("ln", "-s /nonexistent/a.txt " + Path.Combine(target, "C_/data/a.txt")).WaitForExit();
		string stubLog = Path.Combine(dir, "stub.log");
		// The shell call made from the Complete page is written to the file this variable names.
		Environment.SetEnvironmentVariable("OCR_STUB_LOG", stubLog);
		Wizard(delegate (OneClickRestoreWizard wizard)
		{
			ChooseFolder(wizard, "mNewRestoreLocRadioBtn", target);
			Complete complete;
			// Yes answers any overwrite prompt; the write through the dangling link fails either
			// way.
			Overwrite(wizard, f => "mYesButton", out complete);
			Assert.Equal("RESTORE ERROR", Ui.Control<Label>(complete, "mRestoreStatus").Text);
			ListView list = Ui.Control<ListView>(complete, "mRestoreMsgList");
			// The failed file's path is the row text and its message the second column; selecting
			// the row fills mRestoreMsgDetails.
			Assert.Equal(Path.Combine(target, "C_/data/a.txt"), Ui.On(list, () => list.Items[0].Text));
			Assert.Equal("Error occured while restoring the file.", Ui.On(list, () => list.Items[0].SubItems[1].Text));
			Ui.On(list, () => list.Items[0].Selected = true);
			Assert.NotEmpty(Ui.Control<TextBox>(complete, "mRestoreMsgDetails").Text);
			// the pointer over a row shows its tip, and away from the rows hides it
			MethodInfo move = typeof(Complete).GetMethod("mRestoreMsgList_MouseMove", BindingFlags.NonPublic | BindingFlags.Instance);
			// The first y lies two pixels into row 0; the second lies four pixels above the list's
			// bottom edge.
			foreach (int y in new[] { Ui.On(list, () => list.Items[0].Position.Y + 2), Ui.On(list, () => list.Height - 4) })
				Ui.On(list, () => move.Invoke(complete, new object[] { list, new MouseEventArgs(MouseButtons.None, 0, 5, y, 0) }));

			MethodInfo clicked = typeof(Complete).GetMethod("mRestoreLocation_LinkClicked", BindingFlags.NonPublic | BindingFlags.Instance);
			Ui.On(complete, () => clicked.Invoke(complete, new object[] { null, null }));
			// The location link asks the shell to explore target, quoted.
			Assert.Equal("ShellExecute explore \"" + target + "\"  show=1\n", File.ReadAllText(stubLog));

			Ui.Click(Ui.Control<Button>(wizard, "mButton1"));
			for (int i = 0; i < 100 && !(Ui.Control<Frame>(wizard, "mFrame").CurrentPage is Selection); i++)
				System.Threading.Thread.Sleep(50);
			// Back resets the forward button to Restore. A second restore then runs, and the same
			// button on the Complete page closes the wizard, after which no forms remain.
			Assert.Equal("Restore", Ui.Control<Button>(wizard, "mButton2").Text);
			Restore(wizard);
			Ui.Click(Ui.Control<Button>(wizard, "mButton2"));
			Ui.Gone(wizard);
			Assert.Empty(Ui.Forms());
		});
		Environment.SetEnvironmentVariable("OCR_STUB_LOG", null);
	}
}
