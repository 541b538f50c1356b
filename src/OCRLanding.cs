/*
 * Builds a landing-page URL whose query values come from settings files, and can open that URL in
 * the browser. The two-argument constructor picks a ReadMe.xml file and reads five values from it.
 * If that document does not load, it reads them from a config file, app settings and version info
 * instead. It formats them into mURL. The static methods create an instance and either return mURL
 * or pass it to Redirect, which reports whether the browser launch threw.
 */
using System;
using System.Configuration;
using System.IO;
using System.Windows.Forms;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace OneClickRestore
{
	/// <summary>
	/// Summary description for Landing.
	/// </summary>
	public class OCRLanding
	{
		private string mReadMeXML = "ReadMe.xml";
		private string mBackMeUpXML = "BackMeUp.xml";
		private string mURL = string.Empty;
		private string mLandingPHP = "http://www.vendor.example/php/landing.php?";
		/// <summary>
		/// Placeholders fill in order: page, id, language, version, build type, product; the OS
		/// value is fixed.
		/// </summary>
		private string mParams = "pg={0}&id={1}&lang={2}&vers={3}&os=Win&buildtype={4}&prod={5}";
		#region enums
		public enum PageType
		{
			oneclickrestore
		}
		#endregion

		#region constructors
		private OCRLanding(string url)
		{
			mURL = url;
		}

		private OCRLanding(PageType pg, Selection select)
		{
			try
			{
				string eSellerID = string.Empty;
				string cultureInfo = string.Empty;
				string build = string.Empty;
				string buildType = string.Empty;
				string productType = string.Empty;
				string file = mReadMeXML;

				if (select != null)
				{
					string jobPath = select.JobPath;
					// Keeps the path only up to the end of the first "Gartelix" segment. For
					// example, with a '\' separator, C:\Jobs\Gartelix\Sub becomes
					// C:\Jobs\Gartelix; without a match the full job path is kept.
					int ndx = jobPath.IndexOf(Path.DirectorySeparatorChar + "Gartelix");

					if (ndx > -1)
					{
						jobPath = jobPath.Substring(0, ndx + (Path.DirectorySeparatorChar + "Gartelix").Length);
					}

					file = Path.Combine(jobPath, mReadMeXML);
				}

				Settings s = new Settings(file);

				// A null XmlDoc is taken to mean the file could not be loaded, which switches to
				// the second set of sources.
				if (s.XmlDoc != null)
				{
					eSellerID = s.GetSettingsStr("eSellerID", string.Empty);
					cultureInfo = s.GetSettingsStr("Lang", string.Empty);
					build = s.GetSettingsStr("BuildVersion", string.Empty);
					buildType = s.GetSettingsStr("BuildType", string.Empty);
					productType = s.GetSettingsStr("ProductType", string.Empty);
				}
				else
				{
					s = new Settings(System.IO.Path.Combine("config", mBackMeUpXML));
					eSellerID = s.GetSettingsStr("eSellerate", "eSellerId", string.Empty);
					cultureInfo = System.Configuration.ConfigurationManager.AppSettings["CurrentUICulture"];
					VersionInfo v = new VersionInfo();
					build = v.GetBuildVersion();
					buildType = v.GetBuildType();
					productType = s.GetSettingsStr("ProductInfo", "ProductType", "autobackup");
				}

				// If any one value is empty, every value is replaced by fixed defaults, so the URL
				// never mixes real and default values.
				if(eSellerID == string.Empty
					|| cultureInfo == string.Empty
					|| build == string.Empty
					|| buildType == string.Empty
					|| productType == string.Empty)
				{
					mURL = mLandingPHP + string.Format(mParams, pg.ToString(), "ESELLER_ID_PLACEHOLDER", "en-US", "2.5.0.0", "me", "autobackup");
				}
				else
				{
					mURL = mLandingPHP + string.Format(mParams, pg.ToString(), eSellerID, cultureInfo, build, buildType, productType);
				}
			}
			catch (Exception e)
			{
				// After an exception mURL stays empty, so callers receive or launch an empty
				// string.
				DBG.ERROR("OCRLanding::OCRLanding() - " + e.ToString());
			}
		}
		#endregion

		#region public static methods
		public static string LandingURL(OCRLanding.PageType pg)
		{
			// With no selection, ReadMe.xml is resolved relative to the current working directory.
			OCRLanding landing = new OCRLanding(pg, null);
			return landing.mURL;
		}

		public static bool DoRedirectLanding(OCRLanding.PageType pg, Selection select)
		{
			OCRLanding landing = new OCRLanding(pg, select);
			return landing.Redirect(landing.mURL);
		}

		public static bool DoRedirectLanding(string url)
		{
			// pass in a complete url
			OCRLanding landing = new OCRLanding(url);
			return landing.Redirect(landing.mURL);
		}
		#endregion

		#region private methods
		private bool Redirect(string url)
		{
			bool bRedirected = false;

			try
			{
				mURL = url;

				InternetBrowser.LaunchBrowser(mURL);
				// Success means only that LaunchBrowser returned without throwing.
				bRedirected = true;
			}
			catch (Exception e)
			{
				DBG.ERROR("OCRLanding::Redirect() - " + e.Message);
			}

			return bRedirected;
		}
		#endregion
	}
}
