// Stand-in for System.Devices.RemoteDevice.DeviceRegistryKey (a key of a Windows CE terminal's
// registry over RAPI). The registry is the XML file <folder>.registry.xml: nested <key name="..">
// elements holding <value name=".." type="string|dword|qword|multi|binary"> elements. Every call
// reads the file, and every change writes it back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace System.Devices
{
	public partial class RemoteDevice
	{
		public class DeviceRegistryKey : IDisposable
		{
			private readonly RemoteDevice device;
			private readonly string[] path;

			internal DeviceRegistryKey(RemoteDevice device, params string[] path)
			{
				this.device = device;
				this.path = path;
			}

			public string Name { get { return string.Join("\\", path); } }

			public DeviceRegistryKey OpenSubKey(string name)
			{
				return OpenSubKey(name, false);
			}

			/// <summary>The sub key, or null when it does not exist.</summary>
			public DeviceRegistryKey OpenSubKey(string name, bool writable)
			{
				DeviceRegistryKey key = new DeviceRegistryKey(device, Combine(name));
				return key.Find(Load(), false) == null ? null : key;
			}

			/// <summary>Opens the sub key, creating it (and the keys above it) when missing.</summary>
			public DeviceRegistryKey CreateSubKey(string name)
			{
				DeviceRegistryKey key = new DeviceRegistryKey(device, Combine(name));
				XmlDocument doc = Load();
				key.Find(doc, true);
				Save(doc);
				return key;
			}

			public object GetValue(string name, object defaultValue)
			{
				XmlElement value = FindValue(Find(Load(), false), name);
				if (value == null)
					return defaultValue;
				switch (value.GetAttribute("type"))
				{
					case "dword": return int.Parse(value.InnerText);
					case "qword": return long.Parse(value.InnerText);
					case "multi": return value.ChildNodes.Cast<XmlNode>().Select(n => n.InnerText).ToArray();
					case "binary":
						string hex = value.InnerText;
						byte[] bytes = new byte[hex.Length / 2];
						for (int i = 0; i < bytes.Length; i++)
							bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
						return bytes;
					default: return value.InnerText;
				}
			}

			/// <summary>Writes a value: int as dword, long as qword, string[] as multi-string, byte[] as binary, anything else as its text.</summary>
			public void SetValue(string name, object data)
			{
				XmlDocument doc = Load();
				XmlElement key = Find(doc, false);
				if (key == null)
					throw new IOException("Registry key does not exist: " + Name);
				XmlElement value = FindValue(key, name);
				if (value == null)
				{
					value = doc.CreateElement("value");
					value.SetAttribute("name", name);
					key.AppendChild(value);
				}
				value.RemoveAll();
				value.SetAttribute("name", name);
				if (data is int)
				{
					value.SetAttribute("type", "dword");
					value.InnerText = data.ToString();
				}
				else if (data is long)
				{
					value.SetAttribute("type", "qword");
					value.InnerText = data.ToString();
				}
				else if (data is string[])
				{
					value.SetAttribute("type", "multi");
					foreach (string s in (string[])data)
						value.AppendChild(doc.CreateElement("string")).InnerText = s;
				}
				else if (data is byte[])
				{
					value.SetAttribute("type", "binary");
					value.InnerText = BitConverter.ToString((byte[])data).Replace("-", "");
				}
				else
				{
					value.SetAttribute("type", "string");
					value.InnerText = Convert.ToString(data);
				}
				Save(doc);
			}

			public void DeleteValue(string name)
			{
				XmlDocument doc = Load();
				XmlElement value = FindValue(Find(doc, false), name);
				if (value == null)
					throw new ArgumentException("No such value: " + name);
				value.ParentNode.RemoveChild(value);
				Save(doc);
			}

			public string[] GetValueNames()
			{
				XmlElement key = Find(Load(), false);
				if (key == null)
					return new string[0];
				return key.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "value").Select(e => e.GetAttribute("name")).ToArray();
			}

			/// <summary>
			/// Close and Dispose do nothing in this stub, because every call loads and saves the
			/// XML file itself; the library's key holds an open handle on the device registry and
			/// releases it here.
			/// </summary>
			public void Close()
			{
			}

			public void Dispose()
			{
			}

			private string[] Combine(string name)
			{
				return path.Concat((name ?? "").Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)).ToArray();
			}

			private XmlDocument Load()
			{
				XmlDocument doc = new XmlDocument();
				if (File.Exists(device.RegistryFile))
					doc.Load(device.RegistryFile);
				else
					doc.AppendChild(doc.CreateElement("registry"));
				return doc;
			}

			private void Save(XmlDocument doc)
			{
				doc.Save(device.RegistryFile);
			}

			private XmlElement Find(XmlDocument doc, bool create)
			{
				XmlElement current = doc.DocumentElement;
				foreach (string part in path)
				{
					XmlElement next = current.ChildNodes.OfType<XmlElement>()
						.FirstOrDefault(e => e.Name == "key" && string.Equals(e.GetAttribute("name"), part, StringComparison.OrdinalIgnoreCase));
					if (next == null)
					{
						if (!create)
							return null;
						next = doc.CreateElement("key");
						next.SetAttribute("name", part);
						current.AppendChild(next);
					}
					current = next;
				}
				return current;
			}

			private static XmlElement FindValue(XmlElement key, string name)
			{
				if (key == null)
					return null;
				return key.ChildNodes.OfType<XmlElement>()
					.FirstOrDefault(e => e.Name == "value" && string.Equals(e.GetAttribute("name"), name, StringComparison.OrdinalIgnoreCase));
			}
		}
	}
}
