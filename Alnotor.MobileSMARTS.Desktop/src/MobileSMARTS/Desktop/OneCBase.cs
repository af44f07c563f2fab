/*
 * Reads the registered 1C information bases from the ibases.v8i files in the user's application
 * data folder. Each entry becomes a OneCBase with its section name, its Connect string and a
 * platform version. Entries are compared and hashed by that Connect string, and ConnectionString
 * reduces it to a file path or a server\base form.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Alnotor.MobileSMARTS.Desktop
{
	public class OneCBase
	{
		public string Name { get; private set; }
		public string Path { get; private set; }

		public bool IsServer
		{
			get
			{
				if (Path == null)
					return false;
				if (Path.StartsWith("Srvr="))
					return true;
				return false;
			}
		}
		/// <summary>
		/// For a file base, returns the text between the first pair of quotes:
		/// File="C:\Bases\Trade"; gives C:\Bases\Trade. A server base joins the first two quoted
		/// values: Srvr="host";Ref="trade"; gives host\trade. Unbalanced quotes give an empty
		/// string.
		/// </summary>
		public string ConnectionString
		{
			get
			{
				if (string.IsNullOrEmpty(Path))
					return "";
				int qoutePos = Path.IndexOf('"');
				int qouteEnd = -1;
				if (qoutePos >= 0)
				{
					qoutePos++;
					qouteEnd = Path.IndexOf('"', qoutePos);
					if (qouteEnd >= 0)
					{
						if (!IsServer)
							return Path.Substring(qoutePos, qouteEnd - qoutePos);
						string srvName = Path.Substring(qoutePos, qouteEnd - qoutePos);
						qouteEnd++;
						qoutePos = Path.IndexOf('"', qouteEnd);
						if (qoutePos >= 0)
						{
							qoutePos++;
							qouteEnd = Path.IndexOf('"', qoutePos);
							if (qouteEnd >= 0)
							{
								string baseName = Path.Substring(qoutePos, qouteEnd - qoutePos);
								return srvName + "\\" + baseName;
							}
						}
					}
				}
				return "";
			}
		}

        public string OneCVersion
        {
            get;
            set;
        }

		public OneCBase(string strName, string strPath)
		{
			Name = strName;
			Path = strPath;
		}

		public override string ToString()
		{
			return string.Format("({0}) {1}", OneCVersion, Name);
		}

		public override bool Equals(object obj)
		{
			if (!(obj is OneCBase))
			{
				return false;
			}
			if (Path == ((OneCBase)obj).Path)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		public override int GetHashCode()
		{
			return Path.GetHashCode();
		}

		/// <summary>
		/// The 8.1 list is read first, and only when with81 is set; the 1CEStart list is appended
		/// after it. A missing file or a read error on either file just leaves its entries out, so
		/// the result is never null.
		/// </summary>
		public static List<OneCBase> GetInstalledBases(bool with81 = true)
		{
			string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			string strOneC81DataFile = System.IO.Path.Combine(appDataFolder, "1C\\1Cv81\\ibases.v8i");

            List<OneCBase> resultBases = null;
            if (with81)
            {
                if (File.Exists(strOneC81DataFile))
                {
                    try
                    {
                        resultBases = GetBasesList(strOneC81DataFile, "8.1");
                    }
                    catch
                    {
                    }
                }
            }

            if (resultBases == null)
                resultBases = new List<OneCBase>();

			strOneC81DataFile = System.IO.Path.Combine(appDataFolder, "1C\\1CEStart\\ibases.v8i");

			if (File.Exists(strOneC81DataFile))
			{
				try
				{
					List<OneCBase> newBases = GetBasesList(strOneC81DataFile, "8.2/8.3");
					resultBases.AddRange(newBases);
				}
				catch
				{
				}
			}

            return resultBases;
		}

		private static List<OneCBase> GetBasesList(string strBasesFile, string defOneC)
		{
			List<OneCBase> arrayBase = new List<OneCBase>();
			string currentBaseName = null;
            OneCBase currentBase = null;
            string currentoneC = defOneC;
			int startIndex = 0;
			int endIndex = 0;
			using (var reader = File.OpenText(strBasesFile))
			{
				string readstring = null;
				while ((readstring = reader.ReadLine()) != null)
				{
					// A [Name] header starts a new entry: later Connect lines take this name, and
					// the version falls back to the default until a Version line appears.
					if (readstring.StartsWith("["))
					{
						startIndex = 1;
						endIndex = readstring.IndexOf(']', startIndex);
						if (endIndex > 0)
							currentBaseName = readstring.Substring(startIndex, endIndex - startIndex);
						currentBase = null;
						currentoneC = defOneC;
					}
					else if (readstring.Contains("Version="))
					{
						// Skips the eight characters of "Version=". A version line after Connect
						// updates the base already added; one before Connect applies to the next
						// Connect in the same section.
						var ver = readstring.Substring(8).Trim();
						if (!string.IsNullOrEmpty(ver))
						{
							currentoneC = ver;
							if (currentBase != null)
							{
								currentBase.OneCVersion = currentoneC;
							}
						}
					}
					else if (readstring.StartsWith("Connect="))
					{
						currentBase = new OneCBase(currentBaseName, readstring.Substring(8)) { OneCVersion = currentoneC};
						arrayBase.Add(currentBase);
					}
				}
			}
			return arrayBase;
		}
	}
}
