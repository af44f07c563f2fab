using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Alnotor.Infrastructure;

namespace Alnotor.Licensing
{
	/// <summary>
	/// Reads and checks licence files. A licence file is XML:
	/// <code>
	/// &lt;License Uid="..." AppId="..." Application="..."&gt;
	///   &lt;Device DeviceId="..." EndDate="2027-12-31" SupportUntilDate="2027-12-31" Banned="false"&gt;
	///     &lt;App Id="..." Name="..."&gt;&lt;ExternalSystem Type="1c" Name="..." RemoteCallsEnabled="true" /&gt;&lt;/App&gt;
	///     &lt;Field Name="rdpEnabled" Value="true" /&gt;
	///   &lt;/Device&gt;
	///   &lt;Signature&gt;base64 RSA/SHA-256 signature of the element without Signature&lt;/Signature&gt;
	/// &lt;/License&gt;
	/// </code>
	/// </summary>
	public static class LicenseManager
	{
		public enum DeviceType
		{
			Full
		}

		/// <summary>
		/// The vendor's public key (RSAKeyValue XML) that signs licence files, embedded under this
		/// name. It is not part of this source tree, so no file passes VerifyLicense.
		/// </summary>
		const string PublicKeyResource = "Alnotor.Licensing.LicensePublicKey.xml";

		public static bool VerifyLicense(string path)
		{
			try
			{
				var doc = new XmlDocument();
				doc.PreserveWhitespace = true;
				doc.Load(path);
				XmlElement root = doc.DocumentElement;
				XmlElement sign = root == null ? null : root["Signature"];
				if (root.Name != "License" || sign == null)
					return false;
				RSA key = LoadPublicKey();
				if (key == null)
					return false;
				byte[] signature = Convert.FromBase64String(sign.InnerText.Trim());
				root.RemoveChild(sign);
				byte[] data = Encoding.UTF8.GetBytes(root.OuterXml);
				return key.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			}
			catch (Exception)
			{
				return false;
			}
		}

		static RSA LoadPublicKey()
		{
			using (Stream s = typeof(LicenseManager).Assembly.GetManifestResourceStream(PublicKeyResource))
			{
				if (s == null)
					return null;
				var rsa = new RSACryptoServiceProvider();
				rsa.FromXmlString(new StreamReader(s).ReadToEnd());
				return rsa;
			}
		}

		/// <summary>
		/// Reads a licence file as it stands; BrokenFile is set when its signature fails.
		/// </summary>
		public static LicensingInfo GetLicensingInfo(string path)
		{
			var doc = new XmlDocument();
			doc.Load(path);
			XmlElement root = doc.DocumentElement;
			if (root == null || root.Name != "License")
				throw new InvalidDataException(string.Format("Файл '{0}' не является файлом лицензии.", path));

			var info = new LicensingInfo();
			info.FilePath = path;
			info.Uid = root.GetAttribute("Uid");
			info.AppId = root.GetAttribute("AppId");
			info.Application = root.GetAttribute("Application");
			info.LicenseData = root.OuterXml;
			info.BrokenFile = !VerifyLicense(path);

			foreach (XmlElement d in root.GetElementsByTagName("Device"))
			{
				var dev = new DeviceLicensingInfo();
				dev.ParentLicense = info;
				dev.DeviceId = d.GetAttribute("DeviceId");
				dev.EndDate = ReadDate(d, "EndDate");
				dev.SupportUntilDate = ReadDate(d, "SupportUntilDate");
				dev.Banned = d.GetAttribute("Banned") == "true";
				XmlElement app = d["App"];
				if (app != null)
				{
					dev.AppLicenseData = new AppLicenseData();
					dev.AppLicenseData.Id = app.GetAttribute("Id");
					dev.AppLicenseData.NameValue = app.GetAttribute("Name");
					dev.AppLicenseData.ExternalSystems = new List<LicenseExternalSystem>();
					foreach (XmlElement ext in app.GetElementsByTagName("ExternalSystem"))
					{
						dev.AppLicenseData.ExternalSystems.Add(new LicenseExternalSystem
						{
							Type = ext.GetAttribute("Type"),
							Name = ext.GetAttribute("Name"),
							RemoteCallsEnabled = ext.GetAttribute("RemoteCallsEnabled") == "true"
						});
					}
				}
				foreach (XmlElement f in d.GetElementsByTagName("Field"))
					dev.Fields[f.GetAttribute("Name")] = f.GetAttribute("Value");
				info.Devices.Add(dev);
			}
			return info;
		}

		static DateTime ReadDate(XmlElement e, string name)
		{
			string value = e.GetAttribute(name);
			if (string.IsNullOrEmpty(value))
				return DateTime.MaxValue;
			return DateTime.Parse(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The licence files (*.xml) of the given folders; empty or missing folders are skipped.
		/// </summary>
		public static IEnumerable<string> GetLicenseFiles(params string[] folders)
		{
			var result = new List<string>();
			foreach (string folder in folders)
			{
				if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
					continue;
				foreach (string file in Directory.GetFiles(folder, "*.xml"))
					if (!result.Contains(file))
						result.Add(file);
			}
			return result;
		}

		/// <summary>
		/// Throws MissingDeviceIdException unless a licence file of the folders passes the signature
		/// check, fits the instance's product and lists the terminal unbanned and in date.
		/// </summary>
		public static void CheckLicense(string[] folders, string deviceId, AppInstance app, string userName, string environmentId, DeviceType deviceType, bool remote)
		{
			foreach (string file in GetLicenseFiles(folders))
			{
				try
				{
					LicensingInfo info = GetLicensingInfo(file);
					if (app != null && !info.IsCompatibleByAppId(app.AppId))
						continue;
					DeviceLicensingInfo dev = info.GetDevice(deviceId);
					if (dev != null && !dev.Banned && dev.EndDate >= DateTime.Now)
						return;
				}
				catch (Exception ex)
				{
					Log.Write(string.Format("Ошибка загрузки файла лицензии '{0}'", file), ex);
				}
			}
			throw new MissingDeviceIdException(deviceId);
		}
	}
}
