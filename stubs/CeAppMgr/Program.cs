// Stand-in for ActiveSync's application manager CeAppMgr.exe together with the terminal's cab
// installer (wceload). Usage: CeAppMgr.exe "<setup.ini>" ["<setup.ini>" ...]. Each ini names its
// components ([CEAppManager] Component=) and each component its cabs (CabFiles=, beside the ini).
// Every cab is unpacked (gcab) and its _setup.xml carried out on the connected terminal of the
// System.Devices stand-in: folders made, files extracted, registry values written, and the
// application's InstallDir recorded under HKLM\SOFTWARE\Apps\<AppName>.
// Exit code 1: everything installed; 0: no terminal, a missing file or any failure.
using System;
using System.Collections.Generic;
using System.Devices;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Deployment.Compression.Cab;

namespace CeAppMgr
{
	static class Program
	{
		static int Main(string[] args)
		{
			try
			{
				RemoteDevice device = new RemoteDeviceManager().Devices.FirstConnectedDevice;
				if (device == null)
				{
					Console.Error.WriteLine("No terminal is connected.");
					return 0;
				}
				foreach (string ini in args)
				{
					Dictionary<string, Dictionary<string, string>> sections = ReadIni(ini);
					foreach (string component in Value(sections, "CEAppManager", "Component").Split(','))
					{
						foreach (string cab in Value(sections, component.Trim(), "CabFiles").Split(','))
							InstallCab(device, Path.Combine(Path.GetDirectoryName(Path.GetFullPath(ini)), cab.Trim()));
					}
				}
				return 1;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex);
				return 0;
			}
		}

		static Dictionary<string, Dictionary<string, string>> ReadIni(string path)
		{
			var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
			Dictionary<string, string> current = null;
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				if (line.StartsWith("[") && line.EndsWith("]"))
					sections[line.Substring(1, line.Length - 2).Trim()] = current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				else if (current != null && line.Contains("="))
					current[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
			}
			return sections;
		}

		static string Value(Dictionary<string, Dictionary<string, string>> sections, string section, string key)
		{
			Dictionary<string, string> values;
			string value;
			if (!sections.TryGetValue(section, out values) || !values.TryGetValue(key, out value) || value == "")
				throw new InvalidDataException(string.Format("[{0}] {1}= is missing", section, key));
			return value;
		}

		static void InstallCab(RemoteDevice device, string cabPath)
		{
			string unpacked = Path.Combine(Path.GetTempPath(), "ceappmgr-" + Guid.NewGuid().ToString("N"));
			try
			{
				new CabInfo(cabPath).Unpack(unpacked);
				XmlDocument setup = new XmlDocument();
				setup.Load(Path.Combine(unpacked, "_setup.xml"));

				// Only four of the %CEn% folder macros are expanded here, while wceload on the
				// terminal knows more of them; any other macro stays in the path as written.
				var macros = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
				{
					{ "%CE1%", "\\Program Files" }, { "%CE2%", "\\Windows" }, { "%CE5%", "\\My Documents" }, { "%CE11%", "\\Windows\\Start Menu\\Programs" }
				};
				XmlElement install = Characteristic(setup.DocumentElement, "Install");
				string appName = Parm(install, "AppName");
				string installDir = Expand(Parm(install, "InstallDir"), macros);
				macros["%InstallDir%"] = installDir;

				XmlElement files = Characteristic(setup.DocumentElement, "FileOperation");
				foreach (XmlElement dir in Children(files))
				{
					string dirPath = Expand(dir.GetAttribute("type"), macros);
					MakeDirs(device, dirPath);
					foreach (XmlElement file in Children(dir).Where(f => f.GetAttribute("type") != "MakeDir"))
					{
						XmlElement extract = Characteristic(file, "Extract");
						if (extract != null)
							device.CopyFileToDevice(Path.Combine(unpacked, Parm(extract, "Source")), dirPath + "\\" + file.GetAttribute("type"), true);
					}
				}

				XmlElement registry = Characteristic(setup.DocumentElement, "Registry");
				foreach (XmlElement key in Children(registry))
				{
					RemoteDevice.DeviceRegistryKey deviceKey = OpenKey(device, Expand(key.GetAttribute("type"), macros));
					foreach (XmlElement parm in key.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "parm"))
					{
						string value = Expand(parm.GetAttribute("value"), macros);
						// The registry datatypes "integer" and anything else are the only two
						// cases here, so a "binary" or "multiplestring" value, which the
						// terminal's setup would write as such, is stored as its text.
						if (parm.GetAttribute("datatype") == "integer")
							deviceKey.SetValue(parm.GetAttribute("name"), int.Parse(value));
						else
							deviceKey.SetValue(parm.GetAttribute("name"), value);
					}
				}

				RemoteDevice.DeviceRegistryKey appKey = device.DeviceRegistryLocalMachine.CreateSubKey("SOFTWARE\\Apps\\" + appName);
				appKey.SetValue("InstallDir", installDir);
				appKey.SetValue("Instl", 1);
			}
			finally
			{
				if (Directory.Exists(unpacked))
					Directory.Delete(unpacked, true);
			}
		}

		static IEnumerable<XmlElement> Children(XmlElement element)
		{
			return element == null ? Enumerable.Empty<XmlElement>() : element.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "characteristic");
		}

		static XmlElement Characteristic(XmlElement parent, string type)
		{
			return Children(parent).FirstOrDefault(e => e.GetAttribute("type") == type);
		}

		static string Parm(XmlElement parent, string name)
		{
			XmlElement parm = parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == "parm" && e.GetAttribute("name") == name);
			if (parm == null)
				throw new InvalidDataException("_setup.xml: no parm " + name);
			return parm.GetAttribute("value");
		}

		static string Expand(string text, Dictionary<string, string> macros)
		{
			foreach (var macro in macros)
				text = System.Text.RegularExpressions.Regex.Replace(text, System.Text.RegularExpressions.Regex.Escape(macro.Key), macro.Value.Replace("$", "$$"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			return text;
		}

		static void MakeDirs(RemoteDevice device, string path)
		{
			string current = "";
			foreach (string part in path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
			{
				current += "\\" + part;
				if (!device.DeviceFileExists(current))
					device.CreateDirectory(current);
			}
		}

		static RemoteDevice.DeviceRegistryKey OpenKey(RemoteDevice device, string path)
		{
			int slash = path.IndexOf('\\');
			string root = slash < 0 ? path : path.Substring(0, slash);
			string sub = slash < 0 ? "" : path.Substring(slash + 1);
			switch (root.ToUpperInvariant())
			{
				case "HKCR": return device.DeviceRegistryClassesRoot.CreateSubKey(sub);
				case "HKCU": return device.DeviceRegistryCurrentUser.CreateSubKey(sub);
				case "HKLM": return device.DeviceRegistryLocalMachine.CreateSubKey(sub);
				default: throw new InvalidDataException("_setup.xml: unknown registry root " + root);
			}
		}
	}
}
