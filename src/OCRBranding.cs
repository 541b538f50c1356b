/*
 * Loads a branding XML file from a config folder under the current directory once, through a
 * private constructor behind the static Instance, and applies its names, colors, images and fonts
 * to Windows Forms controls. Every lookup goes through GetXmlStr, which reads the Value attribute
 * of a Key inside a named Section under ApplicationSettings and otherwise returns a caller-given
 * default. Image, icon and font file values are paths relative to that config folder, and colors
 * are "r,g,b" text. Most setters return false when the XML did not load or the file or color is
 * missing, so callers can fall back, as SetButton and the image overload of SetWindowBackground
 * do.
 */
using System;
using System.IO;
using System.Xml;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace OneClickRestore
{
	public class OCRBranding
	{
		/// <summary>
		/// These values are matched against the Name attribute of Section elements in the branding
		/// XML.
		/// </summary>
		public const string NAME_SECTION	= "Name";
		public const string URL_SECTION		= "URL";
		public const string COLOR_SECTION	= "Color";
		public const string IMAGE_SECTION	= "Image";
		public const string FONT_SECTION	= "Font";

		/// <summary>
		/// Built when the type is first used, so the working directory at that moment decides which
		/// config folder is read for the rest of the process.
		/// </summary>
		public static readonly OCRBranding Instance		= new OCRBranding();

		public const string COMPANY					= "Gartelix";
		public const string AUTOBACKUP				= "Gartelix AutoBackup";
		public const string ONECLICKRESTORE			= "Gartelix One-Click Restore";

		public const string ONECLICKRESTOREHELP_URL	= "http://www.gartelix.example/one_click_restore";

		#region WIN32 API
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern int WriteProfileString(string lpszSection, string lpszKeyName, string lpszString);
		[DllImport("user32.dll")]
		public static extern int SendMessage(int hWnd, int Msg, int wParam, int lParam);
		[DllImport("gdi32")]
		public static extern int AddFontResource(string lpFileName);
		#endregion

		public enum FontType
		{
			FontName,
			FontFile,
			FontSize
		}

		public enum NameType
		{
			AutoBackup,
			OneClickRestore,
		}

		public enum URLType
		{
			OneClickRestoreHelpURL
		}

		public enum ColorType
		{
			WindowBackColor,
			RegularTextColor,
			ButtonTextColor,
			ButtonBackColor,
			LinkColor
		}

		public enum ImageType
		{
			AutoBackupLogo,
			RestoreImage,
			RestoreButtonImage,
			PoweredByGartelixImage,
			AutoBackupLeftPanelImage,
			ButtonImage,
			TopPanelImage,
			WindowBackgroundImage
		}

		public enum IconType
		{
			RestoreIcon
		}

		/// <summary>
		/// Base for every config path; mBrandingXml stays null when loading failed, and then every
		/// getter returns its default and most setters return false.
		/// </summary>
		private string mInstallDir			= string.Empty;
		private XmlDocument mBrandingXml	= null;

		private OCRBranding()
		{
			// Build the name to the OCRBranding XML file and try to load it
			mInstallDir	= Directory.GetCurrentDirectory();
			// For example, a current directory of C:\App gives C:\App\config\OCRBranding.xml.
			string brandingXmlFile	= Path.Combine(mInstallDir, Path.Combine("config", "OCRBranding.xml"));
			// GetXml assigns mBrandingXml itself before parsing, so taking its null return here
			// also clears a document left half-loaded by a parse failure.
			mBrandingXml	= GetXml(brandingXmlFile);
		}

		#region Sets
		public bool SetBackground(Control c, ColorType cType)
		{
			return SetBackColor(c, cType);
		}

		public bool SetWindowBackground(Form f)
		{
			return SetBackground(f, ColorType.WindowBackColor);
		}

		public bool SetWindowBackground(Form f, ImageType iType)
		{
			if (mBrandingXml == null)
				return false;

			// Build the path to the image file
			string imageFile	= Path.Combine(mInstallDir, "config" + Path.DirectorySeparatorChar + GetXmlStr(IMAGE_SECTION, iType.ToString(), string.Empty));
			
			// If the images exists, put it in
			if (File.Exists(imageFile))
			{
				// With no key in the XML, GetXmlStr returns an empty string, the path ends at the
				// config folder itself, File.Exists is false and the background color is used
				// instead.
				Bitmap image		= new Bitmap(imageFile);
				if (image != null)
				{
					f.BackgroundImage	= null;
					f.BackgroundImage	= image;
					f.BackgroundImageLayout	= ImageLayout.Stretch;
					return true;
				}
			}

			// Otherwise, set the background color
			return SetBackground(f, ColorType.WindowBackColor);
		}

		public bool SetWindowBackground(Page p)
		{
			return SetBackground(p, ColorType.WindowBackColor);
		}

		public bool SetWindowIcon(Form f)
		{
			if (mBrandingXml == null)
				return false;

			// Build the path to the icon file
			bool ret			= false;
			// The icon is looked up in the Image section under the key RestoreIcon; with no icon
			// file the form keeps its current icon and false is returned.
			string iconFile		= Path.Combine(mInstallDir, "config" + Path.DirectorySeparatorChar + GetXmlStr(IMAGE_SECTION, IconType.RestoreIcon.ToString(), string.Empty));
			
			// If the image exists, put it in
			if (File.Exists(iconFile))
			{
				Icon icon			= new Icon(iconFile);
				if (icon != null)
				{
					f.Icon		= null;
					f.Icon		= icon;
					ret			= true;
				}
			}

			return ret;
		}

		public string GetName(URLType uType)
		{
			// An empty Value attribute is treated like a missing key, so the built-in default is
			// returned in both cases.
			string name = GetXmlStr(URL_SECTION, uType.ToString(), string.Empty);

			// If we failed to get the name, try to return a default one based on the URLType type
			if (name == string.Empty)
			{
				switch (uType)
				{
				case URLType.OneClickRestoreHelpURL:
					name = ONECLICKRESTOREHELP_URL;
					break;
				default:
					name = string.Empty;
					break;
				}
			}

			return name;
		}

		public string GetName(NameType nType)
		{
			// The XML value wins; the constants above are used only when the Name section yields
			// nothing.
			string name = GetXmlStr(NAME_SECTION, nType.ToString(), string.Empty);

			// If we failed to get the name, try to return a default one based on the NameType type
			if (name == string.Empty)
			{
				switch (nType)
				{
				case NameType.AutoBackup:
					name = AUTOBACKUP;
					break;
				case NameType.OneClickRestore:
					name = ONECLICKRESTORE;
					break;
				default:
					name = string.Empty;
					break;
				}
			}

			return name;
		}

		public void SetWindowName(Form f)
		{
			f.Text = GetName(NameType.OneClickRestore);
		}

		public bool SetAppLogo(PictureBox p)
		{
			if (mBrandingXml == null)
				return false;

			bool ret			= false;
			string imageFile	= Path.Combine(mInstallDir, "config" + Path.DirectorySeparatorChar + GetXmlStr(IMAGE_SECTION, ImageType.AutoBackupLogo.ToString(), string.Empty));
			if (File.Exists(imageFile))
			{
				Bitmap image		= new Bitmap(imageFile);
				if (image != null)
				{
					p.BackgroundImage	= null;
					p.BackgroundImage	= image;
					ret					= true;
				}
			}

			return ret;
		}

		public bool SetPanelImage(Panel panel)
		{
			// Defaults to the left-panel image key.
			return SetPanelImage(panel, ImageType.AutoBackupLeftPanelImage);
		}

		public bool SetPanelImage(Panel panel, ImageType iType)
		{
			if (mBrandingXml == null)
				return false;

			bool ret			= false;
			string imageFile	= Path.Combine(mInstallDir, "config" + Path.DirectorySeparatorChar + GetXmlStr(IMAGE_SECTION, iType.ToString(), string.Empty));
			if (File.Exists(imageFile))
			{
				Bitmap image		= new Bitmap(imageFile);
				if (image != null)
				{
					panel.BackgroundImage	= null;
					panel.BackgroundImage	= image;
					// Moves the panel behind its siblings so the controls drawn over it stay
					// visible.
					panel.SendToBack();
					ret						= true;
				}
			}

			return ret;
		}

		public bool SetImage(Panel p)
		{
			if (mBrandingXml == null)
				return false;

			return SetImage(p, ImageType.TopPanelImage);
		}

		public bool SetImage(Panel p, ImageType iType)
		{
			if (mBrandingXml == null)
				return false;

			bool ret			= false;
			string imageFile	= Path.Combine(mInstallDir, "config" + Path.DirectorySeparatorChar + GetXmlStr(IMAGE_SECTION, iType.ToString(), string.Empty));
			if (File.Exists(imageFile))
			{
				Bitmap image		= new Bitmap(imageFile);
				if (image != null)
				{
					p.BackgroundImage	= null;
					p.BackgroundImage	= image;
					p.BackgroundImageLayout	= ImageLayout.Stretch;
					ret					= true;
				}
			}

			return ret;
		}

		public bool SetImage(PictureBox p)
		{
			return SetImage(p, ImageType.RestoreImage);
		}

		/// <summary>
		/// Sets Image rather than BackgroundImage, unlike the Panel overloads.
		/// </summary>
		public bool SetImage(PictureBox p, ImageType iType)
		{
			if (mBrandingXml == null)
				return false;

			bool ret			= false;
			string imageFile	= Path.Combine(mInstallDir, "config" + Path.DirectorySeparatorChar + GetXmlStr(IMAGE_SECTION, iType.ToString(), string.Empty));
			if (File.Exists(imageFile))
			{
				Bitmap image		= new Bitmap(imageFile);
				if (image != null)
				{
					p.Image				= null;
					p.Image				= image;
					ret					= true;
				}
			}

			return ret;
		}

		public bool SetImage(Button b)
		{
			if (mBrandingXml == null)
				return false;

			bool ret			= false;
			string imageFile	= Path.Combine(mInstallDir, "config" + Path.DirectorySeparatorChar + GetXmlStr(IMAGE_SECTION, ImageType.ButtonImage.ToString(), string.Empty));
			if (File.Exists(imageFile))
			{
				Bitmap image		= new Bitmap(imageFile);
				if (image != null)
				{
					b.BackColor			= Color.Transparent;
					// The final back color is the system control color, so the image is drawn on
					// the standard button face.
					b.BackColor			= System.Drawing.SystemColors.Control;
					b.Image				= null;
					b.Image				= image;
					ret					= true;
				}
			}

			return ret;
		}

		public bool SetRegularTextColor(Control c)
		{
			return SetTextColor(c, ColorType.RegularTextColor);
		}

		/// <summary>
		/// With an image, or failing that a valid ButtonBackColor, the text color is then applied;
		/// if neither is found the text color is left alone and false is returned. A missing
		/// ButtonTextColor also makes the result false even when the image or back color was set.
		/// </summary>
		public bool SetButton(Button b)
		{
			bool ret	= SetImage(b);
		
			// If we cannot set an image, then set the color
			// Otherwise, set the text color
			if (!ret)
				ret		= SetBackColor(b, ColorType.ButtonBackColor);

			if (ret)
				ret		= SetTextColor(b, ColorType.ButtonTextColor);

			return ret;
		}

		/// <summary>
		/// Returns Color.Empty when the XML is not loaded or the value is invalid; "0,128,255"
		/// gives red 0, green 128, blue 255.
		/// </summary>
		public Color GetColor(ColorType cType)
		{
			if (mBrandingXml == null)
				return Color.Empty;

			string sColor		= GetXmlStr(COLOR_SECTION, cType.ToString(), string.Empty);
			string [] c			= ValidateColorCode(sColor);
			if (c != null)
				return Color.FromArgb(int.Parse(c[0]), int.Parse(c[1]), int.Parse(c[2]));

			return Color.Empty;
		}

		/// <summary>
		/// Clears any background image so the color shows; an invalid color leaves the control
		/// unchanged.
		/// </summary>
		public bool SetBackColor(Control c, ColorType cType)
		{
			if (mBrandingXml == null)
				return false;

			string sColor		= GetXmlStr(COLOR_SECTION, cType.ToString(), string.Empty);
			string [] color		= ValidateColorCode(sColor);
			if (color == null)
				return false;
			
			// Set the background
			c.BackgroundImage	= null;
			c.BackColor			= Color.FromArgb(int.Parse(color[0]), int.Parse(color[1]), int.Parse(color[2]));
			return true;
		}

		public bool SetTextColor(Control c, ColorType cType)
		{
			if (mBrandingXml == null)
				return false;

			string sColor		= GetXmlStr(COLOR_SECTION, cType.ToString(), string.Empty);
			string [] color		= ValidateColorCode(sColor);
			if (color == null)
				return false;
			
			// Set the text color
			c.ForeColor			= Color.FromArgb(int.Parse(color[0]), int.Parse(color[1]), int.Parse(color[2]));
			return true;
		}
		#endregion

		public Bitmap GetImage(ImageType iType)
		{
			if (mBrandingXml == null)
				return null;

			string imageFile	= Path.Combine(mInstallDir, "config" + Path.DirectorySeparatorChar + GetXmlStr(IMAGE_SECTION, iType.ToString(), string.Empty));
			if (File.Exists(imageFile))
			{
				Bitmap image		= new Bitmap(imageFile);
				if (image != null)
					return image;
			}

			return null;
		}

		#region Fonts
		public bool SetFont(Control c)
		{
			if (mBrandingXml == null)
				return false;

			string fontName				= GetXmlStr(FONT_SECTION, FontType.FontName.ToString(), string.Empty);
			if (fontName == string.Empty)
				return false;
			
			// FontSize is a target size, turned into an offset from this control's size; with
			// FontSize 12 on an 8.25 font the offset is 3.75, and SetChildFont adds that same
			// offset to each child's own size. A value of 0 or less keeps every size.
			int fontSize				= System.Convert.ToInt32(GetXmlStr(FONT_SECTION, FontType.FontSize.ToString(), "0"));
			float oldFontSize			= c.Font.Size;
			float fontSizeOffset		= 0;
			if (fontSize > 0)
				fontSizeOffset			= fontSize - oldFontSize;

			// Create the new font
			Font f						= new Font(fontName, c.Font.Size + fontSizeOffset, c.Font.Style);
			// The Font constructor substitutes another family when the named one is not installed,
			// so a differing Name means the font must be installed from the FontFile entry.
			if (f.Name != fontName)
			{
				string fontFileName		= Path.Combine(mInstallDir, "config" + Path.DirectorySeparatorChar + GetXmlStr(FONT_SECTION, FontType.FontFile.ToString(), string.Empty));
				if (!File.Exists(fontFileName))
					return false;

				// Registers the font file, then records it under the fonts section keyed by the
				// name plus " (TrueType)".
				AddFontResource(fontFileName);
				SendMessage(0xffff, 0x1D, 0, 0);
				WriteProfileString("fonts", fontName + " (TrueType)", fontFileName);
			}

			// Re-create the new font
			f.Dispose();
			// Checks again after installing; if the family is still substituted no control is
			// changed and false is returned.
			using (f					= new Font(fontName, c.Font.Size))
				if (f.Name != fontName)
					return false;

			SetChildFont(c, fontName, fontSizeOffset);
			return true;
		}

		/// <summary>
		/// Walks depth first, changing each child before its parent; the first failure returns
		/// false and leaves the controls already changed as they are.
		/// </summary>
		public bool SetChildFont(Control c, string fontName, float fontSizeOffset)
		{
			// Set all child control(s) font
			foreach (Control child in c.Controls)
			{
				try
				{
					// Don't mess with the fonts of the following
					Type t		= child.GetType();
					// PictureBox children and all their descendants keep their fonts.
					if ((t != typeof(Image)) && (t != typeof(PictureBox)))
						SetChildFont(child, fontName, fontSizeOffset);	// RECURSIVE
				}
				catch
				{
					return false;
				}
			}

			// Set parent's font, after its children: a child that has no font of its own shows the
			// parent's, and would shift twice.
			try
			{
				c.Font			= new Font(fontName, c.Font.Size + fontSizeOffset, c.Font.Style);
			}
			catch
			{
				return false;
			}

			return true;
		}
		#endregion

		#region Private
		/// <summary>
		/// Returns the three parts as text, each within 0 to 255; "255,0,10" passes while "256,0,0"
		/// and "1,2" give null. int.Parse accepts spaces around each part, so "10, 20, 30" also
		/// passes.
		/// </summary>
		private string [] ValidateColorCode(string sColor)
		{
			if ((sColor == null) || (sColor == string.Empty))
				return null;

			string [] color		= sColor.Split(new char[] {','});
			if (color.Length != 3)
				return null;

			// Verify each r,b,g value is between 0 and 255
			foreach (string s in color)
			{
				int c			= int.Parse(s);
				if ((c < 0) || (c > 255))
					return null;
			}

			return color;
		}

		/// <summary>
		/// Only the first call reads the disk; a missing file is logged as a warning and yields
		/// null.
		/// </summary>
		private XmlDocument GetXml(string fName)
		{
			// Try to use the cached branding XML doc
			if (mBrandingXml != null)
				return mBrandingXml;

			DBG.INFO("OCRBranding::GetXml() - Branding config file = " + fName);

			// Make sure the file exists
			if (!File.Exists(fName))
			{
				DBG.WARNING("OCRBranding::GetXml() - " + fName + " does not exist");
				return null;
			}

			// Read up the xml
			mBrandingXml	= new XmlDocument();
			try
			{
				using (XmlTextReader r	= new XmlTextReader(fName))
				{
					// With no resolver, external resources such as a referenced DTD are not
					// fetched while loading.
					r.XmlResolver	= null;
					mBrandingXml.Load(r);
					r.Close();
				}
			}
			catch (System.Exception)
			{
				DBG.ERROR("OCRBranding::GetXml() - Failed to load " + fName);
				return null;
			}

			return mBrandingXml;
		}

		/// <summary>
		/// Expects markup like &lt;ApplicationSettings&gt;&lt;Section Name="Color"&gt;&lt;Key
		/// Name="LinkColor" Value="0,0,255"/&gt;&lt;/Section&gt;&lt;/ApplicationSettings&gt;; the
		/// descendant axis also finds Section and Key elements nested deeper.
		/// </summary>
		private string GetXmlStr(string section, string key, string defaultValue)
		{
			// Try to use the cached branding XML doc
			if (mBrandingXml == null)
				return defaultValue;

			// The one and only valid xml file we will read from
			try
			{
				// /ApplicationSettings
				string appNode		= @"ApplicationSettings";
				// The path is relative to the document, so ApplicationSettings must be the root
				// element.
				XmlNode nAppSet		= mBrandingXml.SelectSingleNode(appNode);
				if (nAppSet == null)
					return defaultValue;


				// /ApplicationSettings/Section[@Name=section]
				appNode				= string.Format(@"descendant::Section[@Name=""{0}""]", section);
				XmlNode nAppSection	= nAppSet.SelectSingleNode(appNode);
				if (nAppSection == null)
					return defaultValue;


				// /ApplicationSettings/Section[@Name=section]/Key[@Name=key]
				appNode				= string.Format(@"descendant::Key[@Name=""{0}""]", key);
				XmlNode nAppKey		= nAppSection.SelectSingleNode(appNode);
				if (nAppKey == null)
					return defaultValue;


				// Return the value for /ApplicationSettings/Section[@Name=section]/Key[@Name=key]
				return nAppKey.Attributes.GetNamedItem("Value").InnerXml;
			}
			catch
			{
				DBG.INFO("OCRBranding::GetXmlStr() - Error reading section=\"" + section + "\", key=\"" + key + "\" from " + mBrandingXml.Name + ", returning default value = " + defaultValue);
				return defaultValue;
			}
		}
		#endregion
	}
}
