using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

// The program's windows, working folder and branding are one per process: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives the program's windows as a user would: the windows run on the test's thread, a script
/// on another thread waits for them and clicks.
/// </summary>
public static class Ui
{
	const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

	/// <summary>
	/// A new empty folder, made the working folder, as the program is started in it.
	/// </summary>
	public static string NewFolder()
	{
		string dir = Path.Combine(Path.GetTempPath(), "ocr-test-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		Directory.SetCurrentDirectory(dir);
		return dir;
	}

	/// <summary>
	/// Runs start on this thread (it shows the windows) and script on another; when the script
	/// ends, every window left is closed. A failure of either fails the test.
	/// </summary>
	public static void Run(Action start, Action script)
	{
		Exception error = null;
		Thread t = new Thread(delegate ()
		{
			try { script(); }
			catch (Exception e) { error = e; }
			Form f;
			for (int n = 0; n < 20 && (f = Forms().LastOrDefault()) != null; n++)
			{
				try
				{
					// Mono takes a dialog out of OpenForms before its loop ends, and a Close handled in that loop is lost.
					for (int i = 0; i < 100 && On(f, () => new StackTrace().GetFrames().Count(s => s.GetMethod().Name == "RunLoop") > Application.OpenForms.Count); i++)
						Thread.Sleep(50);
					f.BeginInvoke(new MethodInvoker(f.Close));
				}
				catch (InvalidOperationException) { continue; }	// closed meanwhile
				Gone(f);
			}
		});
		t.Start();
		try { start(); }
		catch (Exception e) { error = e; }
		t.Join();
		if (error != null)
			throw new Exception("Script failed", error);
	}

	public static List<Form> Forms()
	{
		// The windows' thread may change the list while it is read: it is then read again.
		for (int i = 0; ; i++)
			try { return Application.OpenForms.Cast<Form>().ToList(); }
			catch (InvalidOperationException) when (i < 100) { }
	}

	/// <summary>
	/// Waits for a shown window whose type name is name.
	/// </summary>
	public static Form Wait(string name)
	{
		for (int i = 0; i < 400; i++)
		{
			foreach (Form f in Forms())
				if (f.GetType().Name == name && f.IsHandleCreated && (bool)f.Invoke(new Func<bool>(() => f.Visible)))
					return f;
			Thread.Sleep(50);
		}
		throw new TimeoutException("No window " + name);
	}

	/// <summary>
	/// Waits for a message box and answers it with the button of that text; returns its text.
	/// </summary>
	public static string Answer(string button)
	{
		Form box = Wait("MessageBoxForm");
		string text = (string)Get(box, "msgbox_text");
		foreach (Button b in (Button[])Get(box, "buttons"))
			if (b != null && b.Text.Replace("&", "") == button)
				Click(b);
		Gone(box);
		return text;
	}

	/// <summary>
	/// Waits until a window has closed, so the next click reaches the window below it.
	/// </summary>
	public static void Gone(Form form)
	{
		for (int i = 0; i < 400 && Forms().Contains(form); i++)
			Thread.Sleep(50);
		Thread.Sleep(100);
	}

	public static T On<T>(Control c, Func<T> f)
	{
		for (int i = 0; i < 200 && !c.IsHandleCreated; i++)
			Thread.Sleep(50);
		return (T)c.Invoke(f);
	}

	public static void Click(Button b)
	{
		for (int i = 0; i < 200 && !b.IsHandleCreated; i++)
			Thread.Sleep(50);
		b.BeginInvoke(new MethodInvoker(b.PerformClick));
	}

	public static object Get(object o, string field)
	{
		return o.GetType().GetField(field, Any).GetValue(o);
	}

	public static T Control<T>(object form, string field) where T : Control
	{
		return (T)Get(form, field);
	}
}
