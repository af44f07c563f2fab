/*
 * Locates installed 1C:Enterprise 8 executables through the Windows registry. LoadV8PlatformsList
 * builds, once, a cached list of platform folders taken from the installer folder values.
 * LoadCurrentPlatform resolves the executable registered for a major and minor version through its
 * COM class and matches it against that list. Find1CEStartPath reads the shell open command of
 * 1cestart.exe.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Alnotor.MobileSMARTS.Desktop
{
	public class OneCInstance
	{
		/// <summary>
		/// Access mask for reading a key; KEY_WOW64_64KEY requests the 64-bit registry view even
		/// from a 32-bit process.
		/// </summary>
		const int KEY_READ = 0x20019;
		const int KEY_WOW64_64KEY = 0x0100;

		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern int RegOpenKeyEx(UIntPtr hKey, string subKey, int ulOptions, int samDesired, out UIntPtr hkResult);

		static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002);

		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern int RegQueryInfoKey(UIntPtr hkey, IntPtr pNull1, IntPtr pNull2, IntPtr pNull3, IntPtr pNull4, IntPtr pNull5, IntPtr pNull6, out uint lpcValues, IntPtr pNull8, IntPtr pNull9, IntPtr pNull10, IntPtr pNull11);

		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern uint RegEnumValue(UIntPtr hKey, uint dwIndex, System.Text.StringBuilder lpValueName, ref uint lpcValueName, IntPtr lpReserved, IntPtr lpType, IntPtr lpData, IntPtr lpcbData);

		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern uint RegCloseKey(UIntPtr hKey);

		/// <summary>
		/// Filled by the first LoadV8PlatformsList call and read again by LoadCurrentPlatform.
		/// </summary>
		static List<OneCInstance> v8PlatformsList = null;

		public Version Version { get; set; }
		public string Path { get; set; }

		public override string ToString()
		{
			if (Version != null)
			{
				return Version.ToString();
			}
			return "";
		}

		public static List<OneCInstance> LoadV8PlatformsList()
		{
			if (v8PlatformsList != null)
				return v8PlatformsList;
            // Assigned before the lookup so that, even after an error, later calls return this
            // same and possibly partial list instead of searching again.
            v8PlatformsList = new List<OneCInstance>();
            try
			{
				UIntPtr res;
				RegOpenKeyEx(HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\Folders", 0, KEY_READ | KEY_WOW64_64KEY, out res);
				uint lpcValues;
				RegQueryInfoKey(res, System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero, out lpcValues, System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero);

				// Value names here are folder paths. Each call resets the length to the buffer's
				// 1024-character capacity, because the call overwrites it with the name's length.
				StringBuilder sb = new StringBuilder(1024);
				var v8PlatformsPathList = new string[lpcValues];
				for (uint i = 0; i < lpcValues; i++)
				{
					uint nameLength = (uint)sb.Capacity;
					RegEnumValue(res, i, sb, ref nameLength, System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero);
					v8PlatformsPathList[i] = sb.ToString();
				}
				RegCloseKey(res);

				foreach (var i in v8PlatformsPathList)
				{
					// Only folders ending in bin\ under a 1cv8 path count. The version is the text
					// from the first "8." to the next backslash, which is the version folder's
					// name; text that Version cannot parse skips the folder.
					if (i.EndsWith(@"bin\") && i.Contains("1cv8"))
					{
						int pos = i.IndexOf("8.");
						if (pos >= 0)
						{
							int cutposend = i.IndexOf("\\", pos);
							if (cutposend >= 0)
							{
								var ver = i.Substring(pos, cutposend - pos);
								Version v = null;
								try
								{
									v = new Version(ver);
								}
								catch
								{
									continue;
								}
								OneCInstance coinst = new OneCInstance();
								coinst.Version = v;
								coinst.Path = System.IO.Path.Combine(i, "1cv8.exe");
								v8PlatformsList.Add(coinst);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Write("Получение установленных версий 1С 8.х", ex);
			}
			return v8PlatformsList;
		}

        public static OneCInstance LoadCurrentPlatform(int major, int minor)
		{
			string onecpath = "";

		    // Major 8 and minor 3 give "83", so the ProgID looked up is V83.Application.
		    string vstring = string.Format("{0}{1}", major, minor);

            try
            {
                var crRoot = Microsoft.Win32.Registry.ClassesRoot;
                var v82Key = crRoot.OpenSubKey("V" + vstring + ".Application\\CLSID");
			    if (v82Key != null)
                {
				    string v82CLSID = v82Key.GetValue("").ToString();
				    v82Key.Close();
				    Microsoft.Win32.RegistryKey v82CLSID32Key = null;
				    try
				    {
                        v82CLSID32Key = crRoot.OpenSubKey(string.Format("CLSID\\{0}\\LocalServer32", v82CLSID));
				    }
				    catch
				    {
				    }
				    // When the CLSID is not found in the default view, the Wow6432Node copy, which
				    // holds 32-bit registrations, is tried.
				    if (v82CLSID32Key == null)
					    v82CLSID32Key = crRoot.OpenSubKey(string.Format("Wow6432Node\\CLSID\\{0}\\LocalServer32", v82CLSID));

				    if (v82CLSID32Key != null)
                    {
					    onecpath = v82CLSID32Key.GetValue("").ToString();
					    v82CLSID32Key.Close();
				    }
				    if (string.IsNullOrEmpty(onecpath) || !File.Exists(onecpath))
                    {
					    onecpath = "";
				    }
                }
			}
            catch (Exception ex)
            {
                Log.Write(string.Format("Ошибка поиска пути 1С:{0}", vstring), ex);
                onecpath = "";
            }
            if (string.IsNullOrEmpty(onecpath) || !File.Exists(onecpath))
            {
                return null;
            }

            LoadV8PlatformsList();

            // Paths are compared case-insensitively. A match returns the cached instance with its
            // full version; otherwise a new instance carries only major.minor.
            var existingInstance = (from o in v8PlatformsList where o.Path.ToLower() == onecpath.ToLower() select o).FirstOrDefault();
            if (existingInstance != null)
                return existingInstance;

            existingInstance = new OneCInstance();
            existingInstance.Version = new Version(major, minor);
            existingInstance.Path = onecpath;
            return existingInstance;
		}

		public static string Find1CEStartPath()
		{
			var crRoot = Microsoft.Win32.Registry.ClassesRoot;
			string onecpath = "";
			string onecpathcommand = "";
			try
			{
				var v81Key = crRoot.OpenSubKey(@"Applications\1cestart.exe\shell\open\command");
				onecpathcommand = v81Key.GetValue("").ToString();
				v81Key.Close();
				// For a command such as "C:\1C\1cestart.exe" "%1", the split puts the quoted path
				// at index 1; an unquoted command is used whole.
				var parts = onecpathcommand.Split('"');
				if (parts.Length >= 2)
				{
					onecpath = parts[1];
				}
				else
				{
					onecpath = onecpathcommand;
				}
				if (!File.Exists(onecpath))
				{
					onecpath = "";
				}
			}
			catch (Exception ex)
			{
				// A missing registry key also ends here, through access on the null key, and
				// yields an empty path.
				if (onecpathcommand != null)
					Log.Write("Ошибка извлечения пути из " + onecpathcommand, ex);
				onecpath = "";
			}
			return onecpath;
		}
	}
}
