/*
 * Tests the branding read from config/OCRBranding.xml in the working folder, and also landing
 * URLs, settings files and link clicks. Each branding case writes its files, then Branded builds a
 * wizard in a fresh application domain and collects strings from it, such as the title, colour
 * names, image presence and fonts. These are compared as one array. The landing cases read the URL
 * handed to the browser from the log file named by OCR_BROWSER_LOG, and check which source
 * supplies each query field: ReadMe.xml, BackMeUp.xml, the version info or the built-in defaults.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using OneClickRestore;
using Xunit;

public class BrandingTests
{
	/// <summary>
	/// Builds the wizard in an application domain of its own, so the branding is read anew from
	/// the working folder as at the program's start, and returns what check finds on it.
	/// </summary>
	static string[] Branded(Func<OneClickRestoreWizard, string[]> check)
	{
		// Reusing the current SetupInformation gives the new domain the same base folder and
		// configuration as the test domain.
		AppDomain domain = AppDomain.CreateDomain("branded", null, AppDomain.CurrentDomain.SetupInformation);
		try
		{
			// The check delegate and the result cross the domain boundary through SetData and
			// GetData, so both must be serializable; an array of strings is.
			domain.SetData("check", check);
			domain.DoCallBack(Build);
			return (string[])domain.GetData("result");
		}
		finally
		{
			// Unloading in finally discards the domain and its branding even when check throws;
			// DoCallBack then surfaces the exception.
			AppDomain.Unload(domain);
		}
	}

	static void Build()
	{
		Func<OneClickRestoreWizard, string[]> check = (Func<OneClickRestoreWizard, string[]>)AppDomain.CurrentDomain.GetData("check");
		using (OneClickRestoreWizard wizard = new OneClickRestoreWizard())
			AppDomain.CurrentDomain.SetData("result", check(wizard));
	}

	[Fact]
	public void BrandingFileNamesColoursImagesIconAndFont()
	{
		// The folder from Ui.NewFolder is also the working folder the branding is read from; the
		// third test relies on this without using the path.
		string dir = Ui.NewFolder();
		string config = Path.Combine(dir, "config");
		Directory.CreateDirectory(config);
		using (Bitmap top = new Bitmap(40, 10))
			top.Save(Path.Combine(config, "top.png"), ImageFormat.Png);
		using (Bitmap image = new Bitmap(24, 24))
		using (Icon icon = Icon.FromHandle(image.GetHicon()))
		using (FileStream s = File.Create(Path.Combine(config, "app.ico")))
			icon.Save(s);
		// Colour values are three comma-separated decimal components, spaces allowed; image values
		// name files inside config.
		File.WriteAllText(Path.Combine(config, "OCRBranding.xml"), @"<ApplicationSettings>
	<Section Name=""Name""><Key Name=""OneClickRestore"" Value=""Acme Restore""/></Section>
	<Section Name=""Color""><Key Name=""LinkColor"" Value=""255,0,0""/><Key Name=""WindowBackColor"" Value=""10, 20, 30""/>
		<Key Name=""ButtonBackColor"" Value=""0,0,255""/><Key Name=""ButtonTextColor"" Value=""255,255,255""/></Section>
	<Section Name=""Image""><Key Name=""TopPanelImage"" Value=""top.png""/><Key Name=""RestoreIcon"" Value=""app.ico""/></Section>
	<Section Name=""Font""><Key Name=""FontName"" Value=""DejaVu Serif""/><Key Name=""FontSize"" Value=""20""/></Section>
</ApplicationSettings>");
		string[] seen = Branded(delegate (OneClickRestoreWizard wizard)
		{
			Page selection = Ui.Control<Frame>(wizard, "mFrame").HomePage;
			Button cancel = Ui.Control<Button>(wizard, "mButton1");
			Form dialog = new OverwriteFileDlg("x");
			return new string[] { wizard.Text, wizard.Icon.Width.ToString(), wizard.Font.Name, wizard.Font.Size.ToString(),
				Ui.Control<System.Windows.Forms.LinkLabel>(wizard, "mHelpLinkLabel").LinkColor.Name, cancel.BackColor.Name, cancel.ForeColor.Name,
				(Ui.Control<Panel>(wizard, "mTopPanel").BackgroundImage != null).ToString(), selection.BackColor.Name, selection.Font.Name,
				dialog.Text, dialog.Font.Name };
		});
		// Color.Name of a colour without a known name is its ARGB hex: WindowBackColor 10, 20, 30
		// becomes ff0a141e and LinkColor 255,0,0 becomes ffff0000. The icon width of 24 comes from
		// the 24-pixel bitmap saved as app.ico. The OverwriteFileDlg built in the same domain
		// takes the branded name and font too.
		Assert.Equal(new string[] { "Acme Restore", "24", "DejaVu Serif", "20", "ffff0000", "ff0000ff", "ffffffff", "True", "ff0a141e",
			"DejaVu Serif", "Acme Restore", "DejaVu Serif" }, seen);
	}

	/// <summary>
	/// Renders one word in font onto a white bitmap and returns the pixels as Base64, so two fonts
	/// compare equal only when they draw identical pixels.
	/// </summary>
	static string Drawn(Font font)
	{
		using (Bitmap image = new Bitmap(120, 30))
		using (Graphics g = Graphics.FromImage(image))
		using (MemoryStream s = new MemoryStream())
		{
			g.Clear(Color.White);
			g.DrawString("Restore", font, Brushes.Black, 0, 0);
			image.Save(s, ImageFormat.Bmp);
			return Convert.ToBase64String(s.ToArray());
		}
	}

	[Fact]
	public void BrandingFontOnlyInAFontFileIsAddedAndDrawnAtItsSize()
	{
		string config = Path.Combine(Ui.NewFolder(), "config");
		Directory.CreateDirectory(config);
		// DejaVu Serif under a family name that no installed font has (the names keep their length)
		Encoding latin1 = Encoding.GetEncoding("iso-8859-1");
		Func<string, string> utf16 = name => latin1.GetString(Encoding.BigEndianUnicode.GetBytes(name));
		// Latin-1 maps every byte to one char and back, so the font bytes survive the string round
		// trip. Only the two replaced names change: the plain form and the big-endian UTF-16 form
		// built by utf16.
		string font = latin1.GetString(File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSerif.ttf"));
		font = font.Replace("DejaVu Serif", "Brandy Serif").Replace(utf16("DejaVu Serif"), utf16("Brandy Serif"));
		File.WriteAllBytes(Path.Combine(config, "brandy.ttf"), latin1.GetBytes(font));
		File.WriteAllText(Path.Combine(config, "OCRBranding.xml"), @"<ApplicationSettings>
	<Section Name=""Font""><Key Name=""FontName"" Value=""Brandy Serif""/><Key Name=""FontFile"" Value=""brandy.ttf""/>
		<Key Name=""FontSize"" Value=""10""/></Section>
</ApplicationSettings>");
		// FontSize is the wizard's size, and its controls, which show the wizard's font, take it too
		string[] seen = Branded(wizard => new string[] { wizard.Font.Name, wizard.Font.Size.ToString(),
			Ui.Control<Label>(Ui.Control<Frame>(wizard, "mFrame").HomePage, "mJobLocationLabel").Font.Size.ToString(),
			(Drawn(wizard.Font) == Drawn(new Font("DejaVu Serif", wizard.Font.Size, wizard.Font.Style))).ToString() });
		// Equal drawings show that the font file was loaded and used, since no installed font has
		// the new family name. Size 10 is both the wizard's and mJobLocationLabel's.
		Assert.Equal(new string[] { "Brandy Serif", "10", "10", "True" }, seen);
	}

	[Fact]
	public void WithoutABrandingFileTheDefaultsStay()
	{
		Ui.NewFolder();
		string[] seen = Branded(wizard => new string[] { wizard.Text,
			Ui.Control<System.Windows.Forms.LinkLabel>(wizard, "mHelpLinkLabel").LinkColor.Name, Ui.Control<Button>(wizard, "mButton1").BackColor.Name });
		// Without branding the wizard keeps its built-in title and a blue link (ff0000ff). The
		// button keeps the system colour Control, whose Name is the known-colour name rather than
		// hex.
		Assert.Equal(new string[] { "Gartelix One-Click Restore", "ff0000ff", "Control" }, seen);
	}
}

public class LandingTests
{
	/// <summary>
	/// Runs open, then polls up to 200 times at 50 ms, ten seconds in all, for the log file. If the
	/// file never appears, ReadAllText throws and the test fails. The variable is cleared in
	/// finally so it does not carry into other tests.
	/// </summary>
	static string Browsed(Action open)
	{
		string log = Path.Combine(Directory.GetCurrentDirectory(), "browser.log");
		Environment.SetEnvironmentVariable("OCR_BROWSER_LOG", log);
		try
		{
			open();
			for (int i = 0; i < 200 && !File.Exists(log); i++)
				Thread.Sleep(50);
			return File.ReadAllText(log).Trim();
		}
		finally
		{
			Environment.SetEnvironmentVariable("OCR_BROWSER_LOG", null);
		}
	}

	[Fact]
	public void HelpSendsTheBrowserTheLandingUrlFromTheJobsReadMe()
	{
		string dir = Ui.NewFolder();
		Backup backup = new Backup(dir, "Plan1", null, null);
		// ReadMe.xml supplies every query field: eSellerID becomes id, Lang becomes lang,
		// BuildVersion becomes vers, BuildType becomes buildtype and ProductType becomes prod. os
		// is Win in every case here.
		File.WriteAllText(Path.Combine(backup.Gartelix, "ReadMe.xml"), "<ReadMe><eSellerID>S42</eSellerID><Lang>de-DE</Lang>" +
			"<BuildVersion>3.1.0.7</BuildVersion><BuildType>retail</BuildType><ProductType>pro</ProductType></ReadMe>");
		string url = Browsed(() => Ui.Run(() => Application.Run(new OneClickRestoreWizard()), delegate
		{
			Form wizard = Ui.Wait("OneClickRestoreWizard");
			// The selection page fills JobPath after the wizard shows, so the loop waits up to
			// five seconds for it before Help is clicked.
			for (int i = 0; i < 100 && Ui.On(wizard, () => ((Selection)Ui.Control<Frame>(wizard, "mFrame").HomePage).JobPath) == ""; i++)
				Thread.Sleep(50);
			Control help = Ui.Control<Control>(wizard, "mHelpLinkLabel");
			MethodInfo click = typeof(OneClickRestoreWizard).GetMethod("mHelpLinkLabel_Click", BindingFlags.NonPublic | BindingFlags.Instance);
			// The private click handler is invoked through reflection on the wizard's own thread.
			Ui.On(wizard, () => click.Invoke(wizard, new object[] { help, EventArgs.Empty }));
		}));
		Assert.Equal("http://www.vendor.example/php/landing.php?pg=oneclickrestore&id=S42&lang=de-DE&vers=3.1.0.7&os=Win&buildtype=retail&prod=pro", url);
	}

	[Fact]
	public void WithoutReadMeTheUrlComesFromBackMeUpSettingsAndVersionElseTheDefaults()
	{
		string dir = Ui.NewFolder();
		Directory.CreateDirectory(Path.Combine(dir, "config"));
		string backMeUp = Path.Combine(dir, "config/BackMeUp.xml");
		File.WriteAllText(backMeUp, "<BackMeUp><eSellerate><eSellerId>E7</eSellerId></eSellerate>" +
			"<ProductInfo><ProductType>home</ProductType></ProductInfo></BackMeUp>");
		// Without a ReadMe.xml, id and prod come from config/BackMeUp.xml, lang falls back to
		// en-US, and vers and buildtype come from VersionInfo.
		VersionInfo version = new VersionInfo();
		Assert.Equal("http://www.vendor.example/php/landing.php?pg=oneclickrestore&id=E7&lang=en-US&vers=" + version.GetBuildVersion() +
			"&os=Win&buildtype=" + version.GetBuildType() + "&prod=home", OCRLanding.LandingURL(OCRLanding.PageType.oneclickrestore));
		Assert.NotEqual("", version.GetBuildType());

		// With an empty id and no ProductInfo, every field takes its default, the version and
		// build type included.
		File.WriteAllText(backMeUp, "<BackMeUp><eSellerate><eSellerId></eSellerId></eSellerate></BackMeUp>");
		Assert.Equal("http://www.vendor.example/php/landing.php?pg=oneclickrestore&id=ESELLER_ID_PLACEHOLDER&lang=en-US&vers=2.5.0.0&os=Win&buildtype=me&prod=autobackup",
			OCRLanding.LandingURL(OCRLanding.PageType.oneclickrestore));
	}

	[Fact]
	public void SettingsReadKeysAndSectionKeysAndGiveDefaults()
	{
		string dir = Ui.NewFolder();
		File.WriteAllText(Path.Combine(dir, "s.xml"), "<S><Lang>fr</Lang><A><Id>1</Id></A><B><Id>2</Id></B><Empty/></S>");
		Settings settings = new Settings(Path.Combine(dir, "s.xml"));
		// The two-argument form reads a direct child of the root. The three-argument form reads a
		// key inside a section, here B's Id rather than A's. Empty elements and missing sections
		// give the default. Malformed XML and a missing file both leave XmlDoc null.
		Assert.Equal("fr", settings.GetSettingsStr("Lang", "x"));
		Assert.Equal("2", settings.GetSettingsStr("B", "Id", "x"));
		Assert.Equal("x", settings.GetSettingsStr("Empty", "x"));
		Assert.Equal("x", settings.GetSettingsStr("C", "Id", "x"));
		File.WriteAllText(Path.Combine(dir, "bad.xml"), "<S>");
		Assert.Null(new Settings(Path.Combine(dir, "bad.xml")).XmlDoc);
		Assert.Null(new Settings(Path.Combine(dir, "none.xml")).XmlDoc);
	}

	[Fact]
	public void SupportMessageLinkOpensItsUrl()
	{
		Ui.NewFolder();
		string url = Browsed(() => Ui.Run(delegate
		{
			// ShowDialog blocks this thread, so the second delegate drives the box while it is
			// open.
			new MessageBoxWithLinkLabel("Erorr restoring files.", "text", "View Support Solution", "http://support.example/kb/1", null).ShowDialog();
		}, delegate
		{
			Form box = Ui.Wait("MessageBoxWithLinkLabel");
			System.Windows.Forms.LinkLabel link = Ui.Control<System.Windows.Forms.LinkLabel>(box, "mLinkLabel");
			Assert.Equal("View Support Solution", link.Text);
			MethodInfo clicked = typeof(MessageBoxWithLinkLabel).GetMethod("mLinkLabel_LinkClicked", BindingFlags.NonPublic | BindingFlags.Instance);
			Ui.On(box, () => clicked.Invoke(box, new object[] { link, null }));
		}));
		Assert.Equal("http://support.example/kb/1", url);

		// with no browser registered, none is named, and LaunchBrowser starts its default
		string command = (string)Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command").GetValue(null);
		Registry.ClassesRoot.DeleteSubKey(@"HTTP\shell\open\command");
		try
		{
			Assert.Equal("", InternetBrowser.GetDefaultBrowser());
		}
		finally
		{
			using (RegistryKey k = Registry.ClassesRoot.CreateSubKey(@"HTTP\shell\open\command"))
				k.SetValue(null, command);
		}
	}
}
