/*
 * Collects static helpers for a Windows Forms export connector: well-known folder paths, clipboard
 * save and restore of settings, guarded file and directory operations, reading the host
 * application's version and license data from the registry, string, date and unit conversions, and
 * release-data key bookkeeping. Most methods stand alone. The clipboard pair must agree:
 * FromClipboard finds saved settings by rebuilding the header that Serialize writes with the same
 * settings type. WaitCursor swaps a form's cursor and puts it back when disposed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using GALRANIA.Interfaces;

namespace GALRANIA.Common
{
	public class Utilities
	{
		[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		static extern int GetShortPathName(string lpszLongPath, StringBuilder lpszShortPath, int cchBuffer);

		public enum SpecialName
		{
			ExpressAppProfileName,
			ExpressDataDirectory,
			ExpressConnectorsDirectory,
			ExpressExportersDirectory,
			ExpressThemesDirectory,
			ConnectorDataDirectory,
			ConnectorDataFileName,
			ExportLogDirectory,
			ExportTempDirectory,
			SetupTempDirectory,
			MyDocuments,
			ShortPathName // need a 32 bit name for admin authorized apps compiled for 64bit machines
		}

		/// <summary>
		/// Builds each path from a fixed base and param, which names a connector, theme or path
		/// depending on folder. The connector file, log, temp and setup cases create their
		/// directory before returning it. Unknown values fall through to the ArgumentException.
		/// </summary>
		public static string GetSpecialName(SpecialName folder, string param)
		{
			switch (folder)
			{
				case SpecialName.ExpressAppProfileName:
					return Path.Combine(GetSpecialName(SpecialName.ExpressDataDirectory, ""), @"App.AppProfile");
				case SpecialName.ExpressDataDirectory:
					return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
						string.Format(@"Kofax\Kofax Express {0}", ExpressVer()));
				case SpecialName.ExpressConnectorsDirectory:
					return Path.Combine(Application.StartupPath, @"ExportConnectors");
				case SpecialName.ExpressExportersDirectory:
					return Path.Combine(Application.StartupPath, @"Exporters");
				case SpecialName.ExpressThemesDirectory:
					return Path.Combine(Path.Combine(Application.StartupPath, @"Themes"), param);
				case SpecialName.ConnectorDataDirectory:
					return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
						@"DorreNia\Express\ExportConnectors"), param);
				case SpecialName.ConnectorDataFileName:
					// The file takes param's name inside param's own folder, so param "X" gives
					// ...\ExportConnectors\X\X.CBConnector.
					var connectorDataFileName = Path.Combine(GetSpecialName(SpecialName.ConnectorDataDirectory, param), string.Format("{0}.CBConnector", param));
					Directory.CreateDirectory(Path.GetDirectoryName(connectorDataFileName));
					return connectorDataFileName;
				case SpecialName.ExportLogDirectory:
					var connectorLogDirectory = Path.Combine(GetSpecialName(SpecialName.ConnectorDataDirectory, param), "Log");
					Directory.CreateDirectory(connectorLogDirectory);
					return connectorLogDirectory;
				case SpecialName.ExportTempDirectory:
					var exportTempDirectory = Path.Combine(Path.Combine(Path.GetTempPath(),
						@"DorreNia\Express\ExportConnectors"), param);
					Directory.CreateDirectory(exportTempDirectory);
					return exportTempDirectory;
				case SpecialName.SetupTempDirectory:
					string setupTempDirectory;
					// Draws new GUID folder names until one is not in use, so each call returns a
					// fresh, empty directory.
					do
					{
						setupTempDirectory = Path.Combine(Path.Combine(Path.Combine(Path.GetTempPath(),
							@"DorreNia\Kofax\SetupConnectors"), param), Guid.NewGuid().ToString());
					} while (Directory.Exists(setupTempDirectory));
					Directory.CreateDirectory(setupTempDirectory);
					return setupTempDirectory;
				case SpecialName.MyDocuments:
					var myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
					Directory.CreateDirectory(myDocuments);
					return myDocuments;
				case SpecialName.ShortPathName:
					{
						const int stdLen = 3; // don't change drive letter
						// A value of three characters or less, such as a drive root, is returned
						// as is without calling the API.
						if (param.Length <= stdLen)
						{
							return param;
						}
						var shortPath = new StringBuilder(256);
						// A zero return means failure. Because SetLastError is set on the import,
						// the parameterless Win32Exception picks up that error code.
						if (0 == GetShortPathName(param, shortPath, shortPath.Capacity))
						{
							throw new System.ComponentModel.Win32Exception();
						}
						return shortPath.ToString();
					}
			}
			throw new ArgumentException(string.Format(@"GetSpecialName {0}.", folder));
		}

		private const string ClipboardTitle = "DorreNia - Express Export Connector";

		public static void ToClipboard(string text)
		{
			try
			{
				// Empty text is skipped. Any clipboard error is shown in a message box, not
				// thrown.
				if (0 < text.Length)
				{
					Clipboard.SetText(text);
				}
			}
			catch (Exception exception)
			{
				MessageBox.Show(exception.Message);
			}
		}

		public static void ToClipboard(ISerializable settings)
		{
			ToClipboard(Serialize(settings, false));
		}

		// if you want to change the structure of serialization, be sure it doesn't mess up possibly serialized data
		// you can control what's serialized by implementing Serialize & Deserialize methods

		private static string Serialize(ISerializable settings, bool headerOnly)
		{
			// Writes four header lines (separator, title, label, type id). When headerOnly is
			// false, it follows them with the settings body and a closing separator.
			using (var memoryStream = new MemoryStream())
			{
				using (var serializer = new Serializer(memoryStream))
				{
					serializer.Write(@"=========================");
					serializer.Write(ClipboardTitle);
					serializer.Write(settings.Label);
					serializer.Write(settings.TypeId);
					if (!headerOnly)
					{
						// call is delegated to allow connectors to persist themselves
						settings.Serialize(serializer);
						serializer.Write(@"=========================");
					}
					// The stream is read back as text while the serializer is still open, so the
					// text is whatever the serializer has written so far.
					memoryStream.Position = 0;
					return new StreamReader(memoryStream).ReadToEnd();
				}
			}
		}

		public static ISerializable FromClipboard(ISerializable settings)
		{
			// Returns null when the clipboard text lacks the title, or when neither pass below
			// finds this settings type's header and deserializes it.
			var serialized = FromClipboard();
			if (-1 != serialized.IndexOf(ClipboardTitle, StringComparison.Ordinal))
			{
				// Pass 0 uses the text as is. Pass 1 collapses each blank-line CRLF pair, so an
				// exception in the first pass still leaves the second to try.
				for (var i = 0; i < 2; i++)
				{
					try
					{
						// hack to cope with dos style text files read into clipboard, but textbox drops one "\r"
						var serializedWithoutDoubleCrLf = (new[] { serialized, serialized.Replace("\r\n\r\n", "\r\n") })[i];

						// this is again a hack, it assumes the serializer sends a non-binary stream so we don't need to align the stream on deserialization
						var header = Serialize(settings, true);
						var headerPosition = serializedWithoutDoubleCrLf.IndexOf(header, StringComparison.Ordinal);
						// If this settings type's header is not found in this form, the other form
						// is tried; when neither holds it, the clipboard holds other settings.
						if (-1 == headerPosition)
						{
							continue;
						}
						// Only the text after this type's header is deserialized, so anything
						// before it on the clipboard is ignored.
						var data = serializedWithoutDoubleCrLf.Substring(headerPosition + header.Length);
						var binary = Encoding.UTF8.GetBytes(data);
						using (var memoryStream = new MemoryStream())
						{
							memoryStream.Write(binary, 0, binary.Length);
							memoryStream.Position = 0;

							using (var deserializer = new Deserializer(memoryStream))
							{
								return settings.Deserialize(deserializer);
							}
						}
					}
					catch (Exception)
					{
						// retry with different format
					}
				}
			}
			return null;
		}

		public static string FromClipboard()
		{
			try
			{
				return Clipboard.GetText();
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}

		public static void DeleteFile(string fileName)
		{
			// Paths of four characters or less, such as a drive root, are refused. IO and access
			// errors during the delete are swallowed, so the file can still exist afterwards.
			if (fileName.Length <= 4)
			{
				throw new Exception(string.Format("Trying to delete a file with a very short path: {0}", fileName));
			}
			if (File.Exists(fileName))
			{
				try
				{
					File.Delete(fileName);
				}
				catch (IOException)
				{
				}
				catch (UnauthorizedAccessException)
				{
				}
			}
		}

		public static void CopyDirectory(string sourcePath, string destinationPath)
		{
			// Copies recursively, creating each target folder and overwriting files that already
			// exist there.
			Directory.CreateDirectory(destinationPath);

			foreach (var file in Directory.GetFileSystemEntries(sourcePath))
			{
				var destFileName = Path.Combine(destinationPath, Path.GetFileName(file));
				if (Directory.Exists(file))
				{
					CopyDirectory(file, destFileName);
				}
				else
				{
					File.Copy(file, destFileName, true);
				}
			}
		}

		public static void DeleteDirectory(string directory)
		{
			// Uses the same short-path guard as DeleteFile and deletes the whole tree. Failures
			// are swallowed.
			if (directory.Length <= 4)
			{
				throw new Exception(string.Format("Trying to delete a directory with a very short path: {0}", directory));
			}
			if (Directory.Exists(directory))
			{
				try
				{
					Directory.Delete(directory, true);
				}
				catch (IOException)
				{
				}
				catch (UnauthorizedAccessException)
				{
				}
			}
		}

		public static void CreateDirectory(string directory)
		{
			if (directory.Length <= 4)
			{
				throw new Exception(string.Format("Trying to create a directory with a very short path: {0}", directory));
			}
			Directory.CreateDirectory(directory);
		}

		public static void Explore(string directory)
		{
			// For an existing file, "/select," makes Explorer open the containing folder with that
			// file highlighted. Otherwise the path is opened as a folder.
			Process.Start("explorer.exe", string.Format("{0}\"{1}\"", File.Exists(directory) ? "/select, " : string.Empty,
				directory));
		}

		public static string GetAssemblyVersion(Type type)
		{
			var version = Assembly.GetAssembly(type).GetName().Version;
			// Formats as Major.Minor(Build), for example 2.1(35).
			return string.Format("{0}.{1}({2})", version.Major, version.Minor, version.Build);
		}

		public static string ExpressVer()
		{
			// returns only major, minor version, expressVersion used for determining installed state
			var version = ExpressVersion().Split('.');
			// An empty or undotted version, as ExpressVersion returns on any failure, splits into
			// one field and yields an empty string.
			if (version.Length < 2)
			{
				return string.Empty;
			}
			return version[0] + '.' + version[1];
		}

		static string ExpressVersion()
		{
			try
			{
				// A missing registry value gives a null or empty path. The resulting exception,
				// like a missing executable, ends in the catch and an empty string.
				return FileVersionInfo.GetVersionInfo(Path.Combine(RegistryValue(@"SOFTWARE\Kofax\Kofax Express", @"ApplicationPath"),
					@"KofaxExpress.exe")).ProductVersion;
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}

		private static bool VersionsMatch(string[] productVersion, string[] expectedVersion)
		{
			// Returns true only when every expected field matches and the product version has more
			// fields than expected. An equal-length full match returns false.
			if (null != productVersion)
			{
				for (var i = 0; i < productVersion.Length; i++)
				{
					// Product version string is longer than expected
					if (i >= expectedVersion.Length)
					{
						return true;
					}
					// Fields do not match
					if (productVersion[i] != expectedVersion[i])
					{
						return false;
					}
				}
			}
			return false;
		}

		public static string RegistryValue(string keyName, string valueName)
		{
			try
			{
				// If the key is absent, OpenSubKey gives null and GetValue throws, so the catch
				// returns an empty string. A value that is not a string gives null.
				using (var key = Registry.LocalMachine.OpenSubKey(keyName))
				{
					return key.GetValue(valueName) as string;
				}
			}
			catch (Exception)
			{
			}
			return string.Empty;
		}

		public static string ExpressId(string expressSerialNumber, string expressLicenseLevel)
		{
			try
			{
				// The check letter adds the level number, the serial length, and each character
				// code times its 1-based position, mod 26. Serial "12" at Desktop level: 0+2, plus
				// 49 mod 26=23, plus 100 mod 26=22, makes 47. 47 mod 26 is 21, giving 'V', so the
				// result is "2V012".
				var letter = LicenseLevelNumber(expressLicenseLevel) + expressSerialNumber.Length;
				for (var i = 0; i < expressSerialNumber.Length; i++)
				{
					letter += ((i + 1) * Convert.ToInt32(expressSerialNumber[i])) % 26;
				}
				return string.Format("2{0}{1}{2}", Convert.ToChar((byte)'A' + (letter % 26)),
					LicenseLevelNumber(expressLicenseLevel), expressSerialNumber);
			}
			catch (Exception)
			{
				// Any failure, including a level LicenseLevelNumber rejects such as "Demo", comes
				// out as this one generic message.
				throw new Exception(@"Unable to retrieve license information.");
			}
		}

		// find license level of express instance, note that connector express instances likely have demo licenses
		// so in that case use the serial number from kofax express windows preference pane for the level number

		internal static string LicenseLevel(ICbApplication licenseData)
		{
			// if part number is empty then this is an express license
			if (string.IsNullOrEmpty(licenseData.PartNumber))
			{
				return "Demo";
			}

			// verify the part number is reasonable for windows connector license
			if (7 <= licenseData.PartNumber.Length)
			{
				// Characters 3 to 6 of the part number, in upper case, pick the level. Part
				// numbers that are shorter or unrecognised fall back to the level the license data
				// reports.
				switch (licenseData.PartNumber.Substring(3, 4).ToUpper())
				{
					case "DS00":
					case "DSC0":
						return "Desktop";
					case "WS00":
					case "WSC0":
						return "Workgroup";
					case "KS00":
					case "KSC0":
						return "Workstation";
					case "LS00":
					case "LSC0":
						return "LV";
					case "MS00":
					case "MSC0":
						return "MV";
					case "HS00":
					case "HSC0":
						return "HV";
					case "SS00":
					case "SSC0":
						return "SHV";
				}
			}
			return licenseData.LicenseLevel;
		}

		private static int LicenseLevelNumber(string expressLicenseLevel)
		{
			// The numbers do not follow the order of the checks: Workstation maps to 6, after
			// SHV's 5. Matching ignores case, and any other text throws.
			if (0 == string.Compare(expressLicenseLevel, "Desktop", StringComparison.OrdinalIgnoreCase))
			{
				return 0;
			}
			if (0 == string.Compare(expressLicenseLevel, "Workgroup", StringComparison.OrdinalIgnoreCase))
			{
				return 1;
			}
			if (0 == string.Compare(expressLicenseLevel, "Workstation", StringComparison.OrdinalIgnoreCase))
			{
				return 6;
			}
			if (0 == string.Compare(expressLicenseLevel, "LV", StringComparison.OrdinalIgnoreCase))
			{
				return 2;
			}
			if (0 == string.Compare(expressLicenseLevel, "MV", StringComparison.OrdinalIgnoreCase))
			{
				return 3;
			}
			if (0 == string.Compare(expressLicenseLevel, "HV", StringComparison.OrdinalIgnoreCase))
			{
				return 4;
			}
			if (0 == string.Compare(expressLicenseLevel, "SHV", StringComparison.OrdinalIgnoreCase))
			{
				return 5;
			}
			throw new Exception("Unhandled license level: " + expressLicenseLevel);
		}

		public static string Format(string str)
		{
			var result = new StringBuilder();
			var index = -1;
			// Drops spaces and hyphens and puts a hyphen before every sixth kept character, so "ab
			// cde-fghij k" becomes "abcde-fghij-k".
			foreach (var ch in str)
			{
				if (Convert.ToChar(32) != ch && '-' != ch)
				{
					// index starts at -1, so the first five kept characters take 0 to 4, and the
					// sixth wraps to 0 after writing a hyphen.
					if (5 <= (index += 1))
					{
						index = 0;
						result.Append('-');
					}
					result.Append(ch);
				}
			}
			return result.ToString();
		}

		public static string TagPath(string path)
		{
			foreach (var specialFolder in new[]
			{
				Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.DesktopDirectory,
				Environment.SpecialFolder.Personal
			})
			{
				var folder = Environment.GetFolderPath(specialFolder);
				// Compares only the folder's length of characters, ignoring case, and uses the
				// first of the three folders that prefixes the path. A path under the documents
				// folder becomes "%Personal%" plus the remainder.
				if (0 == string.Compare(folder, 0, path, 0, folder.Length, true))
				{
					return string.Format("%{0}%", specialFolder) + path.Substring(folder.Length);
				}
			}
			return path;
		}

		public static string ExpandPathTag(string taggedPath)
		{
			if (0 < taggedPath.Length && '%' == taggedPath[0])
			{
				// Reverses TagPath for any SpecialFolder name, taking the first enum value whose
				// tag prefixes the path and ignoring case. A leading '%' with no known tag throws.
				foreach (Environment.SpecialFolder specialFolder in Enum.GetValues(typeof(Environment.SpecialFolder)))
				{
					var tag = string.Format("%{0}%", specialFolder);
					if (0 == string.Compare(tag, 0, taggedPath, 0, tag.Length, true))
					{
						return Environment.GetFolderPath(specialFolder) + taggedPath.Substring(tag.Length);
					}
				}
				throw new Exception(string.Format("Unexpected path tag: {0}", taggedPath));
			}
			return taggedPath;
		}

		public static bool In(int value, int minimum, int maximum)
		{
			// Both bounds are inclusive: In(5, 1, 5) is true.
			return (minimum <= value) && (value <= maximum);
		}

		public static bool In(decimal value, decimal minimum, decimal maximum)
		{
			return (minimum <= value) && (value <= maximum);
		}

		public static bool In(float value, float minimum, float maximum)
		{
			return (minimum <= value) && (value <= maximum);
		}

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);

		/// <summary>Sets the window to be totally on top of all other windows</summary>
		public static void SetWindowTopMost(IntPtr hWnd)
		{
			var HWND_TOPMOST = new IntPtr(-1);
			// 0x0001 = SWP_NOSIZE
			// 0x0002 = SWP_NOMOVE
			SetWindowPos(hWnd, HWND_TOPMOST, 0, 0, 0, 0, 0x0001 | 0x0002);
			SetForegroundWindow(hWnd);
		}


		public static string GetTempFileName(string path, ref int fileNameNumber, string fileExtension)
		{
			// Decrements before each try, so fileNameNumber 1000 first tests "000000999" plus the
			// extension. Through ref, the next call resumes below the last name returned. Once the
			// counter passes zero, it throws.
			while (0 <= --fileNameNumber)
			{
				var candidate = Path.Combine(path, string.Format("{0:D9}{1}", fileNameNumber, fileExtension));
				if (!File.Exists(candidate))
				{
					return candidate;
				}
			}
			throw new Exception("No temp file name available.");
		}

		public static string GetValue(IDictionary<string, string> table, string key)
		{
			try
			{
				// A missing key, like any other exception from the lookup, yields an empty string.
				return table[key];
			}
			catch (Exception)
			{
			}
			return string.Empty;
		}

		public static string GetValue(IList<string> values, int index)
		{
			// Out-of-range indexes, a null list and null entries all give an empty string.
			if (values != null && index < values.Count && values[index] != null)
			{
				return values[index];
			}
			return string.Empty;
		}

		public static DateTime ToDate(string dateFormat, string value)
		{
			var year = -1;
			var day = -1;
			var month = -1;

			// Each format token reads the same character positions from value. With "YYYYMMDD",
			// the year comes from characters 0-3, the month from 4-5 and the day from 6-7. Other
			// format characters are skipped one at a time.
			for (var i = 0; i < dateFormat.Length; )
			{
				try
				{
					if (i <= dateFormat.Length - 2 && "DD" == dateFormat.Substring(i, 2))
					{
						day = Convert.ToInt32(value.Substring(i, 2));
						i += 2;
					}
					else if (i <= dateFormat.Length - 2 && "MM" == dateFormat.Substring(i, 2))
					{
						month = Convert.ToInt32(value.Substring(i, 2));
						i += 2;
					}
					else if (i <= dateFormat.Length - 4 && "YYYY" == dateFormat.Substring(i, 4))
					{
						year = Convert.ToInt32(value.Substring(i, 4));
						i += 4;
					}
					else
					{
						++i;
					}
				}
				catch (Exception)
				{
					throw new Exception("Invalid date.");
				}
			}
			// All three parts must appear in the format. A field that cannot be parsed fails
			// earlier as "Invalid date.".
			if ((-1 == day) || (-1 == month) || (-1 == year))
			{
				throw new Exception("Unexpected date format.");
			}
			return new DateTime(year, month, day);
		}

		public static string DefaultPrinter
		{
			get { return "{Default Printer}"; }
		}

		public static string UserName
		{
			get { return Environment.UserName; }
		}

		public static string ComputerName
		{
			get { return Environment.MachineName; }
		}

		public static object GetProperty(object obj, string propertyName)
		{
			// Reads the property by name through reflection, so a wrong name fails at run time,
			// not at compile time.
			return obj.GetType().InvokeMember(propertyName, BindingFlags.GetProperty, null, obj, null);
		}

		public static string FormatSizeCm(SizeF cm)
		{
			return FormatSizeCm(cm.Width) + " x " + FormatSizeCm(cm.Height);
		}

		public static string FormatSizeCm(float cm)
		{
			return string.Format("{0:0.00}", CmToLocal(cm));
		}

		public static decimal CmToLocal(float value)
		{
			return CmToLocal(value, 2);
		}

		public static decimal CmToLocal(float value, int decimals)
		{
			// Regions that do not use metric units get inches: 2.54 cm becomes 1.00.
			var metric = RegionInfo.CurrentRegion.IsMetric ? 1f : 2.54f;
			// The digit string sets the rounding scale: decimals 2 takes "100". So in metric 1.234
			// becomes (int)(123.4+0.5)=123, divided by 100, which is 1.23.
			var fraction = Convert.ToSingle(@"10000000000".Substring(0, 1 + decimals));
			return Convert.ToDecimal((int)((fraction * value / metric) + 0.5) / fraction);
		}

		public static float LocalToCm(decimal value) // could be Metric, could be Imperial or other
		{
			var metric = RegionInfo.CurrentRegion.IsMetric ? 1f : 2.54f;
			// The inverse of CmToLocal, but with no rounding.
			return (float)value * metric;
		}

		public static int CmToPixelsH(Graphics graphics, float cm)
		{
			// Converts to inches and scales by the horizontal DPI, truncating: 2.54 cm at 96 DPI
			// is 96 pixels.
			return (int)((cm / 2.54) * graphics.DpiX);
		}

		public static int CmToPixelsV(Graphics graphics, float cm)
		{
			return (int)((cm / 2.54) * graphics.DpiY);
		}

		public static void ShowMenu(Form form, Control control, ContextMenuStrip popupMenu)
		{
			var controlLocation = new Point(0, control.Height);
			// Adds each ancestor's location until the form is reached, which places the control's
			// bottom-left corner in the form's client coordinates. The control must lie inside the
			// form.
			for (Control parent = control; form != parent; parent = parent.Parent)
			{
				controlLocation.Offset(parent.Location);
			}
			popupMenu.Show(form.PointToScreen(controlLocation));
		}

		public static DateTime ExportDate(IDictionary<string, string> releaseData)
		{
			// The first call stores the current time in sortable "s" format. Later calls parse
			// that stored value, so every caller for the same release sees the same time.
			if (!releaseData.Keys.Contains(@"CB_ExportDate"))
			{
				releaseData.Add(@"CB_ExportDate", DateTime.Now.ToString(@"s"));
			}
			return DateTime.Parse(releaseData[@"CB_ExportDate"]);
		}

		public static string ExportId(IDictionary<string, string> releaseData, string exporterId)
		{
			// Returns the lowest free numbered key and adds it as "Reserved". If "_0" and "_1" are
			// taken, it returns "CB_Export_<exporterId>_2" and later calls skip it.
			for (var id = 0; ; ++id)
			{
				var exportKey = string.Format(@"{0}_{1}_{2}", @"CB_Export", exporterId, id);
				if (!releaseData.Keys.Contains(exportKey))
				{
					// save id to keep it unique
					releaseData.Add(exportKey, "Reserved");
					return exportKey;
				}
			}
		}

		public static string GetKey(IDictionary<string, string> releaseData, string key)
		{
			var exportKey = string.Format(@"{0}_{1}", @"CB_Export", key);
			if (!releaseData.Keys.Contains(exportKey))
			{
				return null;
			}
			return releaseData[exportKey];
		}

		public static void SetKey(IDictionary<string, string> releaseData, string key, string value)
		{
			var exportKey = string.Format(@"{0}_{1}", @"CB_Export", key);
			// Removing first lets Add replace an existing value without a duplicate-key exception.
			if (releaseData.Keys.Contains(exportKey))
			{
				releaseData.Remove(exportKey);
			}
			releaseData.Add(exportKey, value);
		}

		public static System.Drawing.Imaging.ImageCodecInfo GetImageCodecInfo(string mimeType)
		{
			foreach (var encoder in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders())
			{
				// Needs an exact, case-sensitive MIME type such as "image/jpeg".
				if (encoder.MimeType == mimeType)
				{
					return encoder;
				}
			}
			throw new Exception(string.Format(@"Cannot find encoder of type '{0}'.", mimeType));
		}
	}

	/// <summary>
	/// Sets a form's wait cursor at construction and restores the saved cursor in Close or Dispose,
	/// so it suits a using block. A null form makes both steps no-ops.
	/// </summary>
	class WaitCursor : IDisposable
	{
		readonly Form m_Form;
		readonly Cursor m_Cursor;

		public WaitCursor(Form form)
		{
			m_Form = form;
			if (null != m_Form)
			{
				m_Cursor = m_Form.Cursor;
				m_Form.Cursor = Cursors.WaitCursor;
			}
		}

		public void Dispose()
		{
			Close();
		}

		internal void Close()
		{
			if (null != m_Form)
			{
				m_Form.Cursor = m_Cursor;
			}
		}
	}
}
