/*
 * Derives the licensing status shown for one device, either from a single DeviceInfo or from a
 * list of DeviceLicensingInfo records. The constructor chosen sets the mode: with a DeviceInfo the
 * devices list stays empty, so every property takes its devices.Count == 0 branch and reads
 * DeviceInfo fields. In list mode, most properties filter the records through AppDevices or
 * ActiveAppDevices, which depend on the static instance's AppId, shared by every view. Nothing is
 * cached: each property read re-runs its queries against DateTime.Now.
 */
using System;
using System.Windows.Forms;
using Alnotor.Warehouse;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using Alnotor.Infrastructure;
using System.Text;

namespace Alnotor.Licensing.LM
{
	public class LicensingView
	{
		public static ImageList images;
		public static Image emptyBmp;

		/// <summary>
		/// Only DetailStatusString reads this, and only for an unlicensed view, where it takes
		/// precedence over the broken-file and missing-licence messages.
		/// </summary>
		public bool RemoteData { get; set; }

		public LicensingView(DeviceInfo di)
		{
			DeviceInfo = di;
		}

		/// <summary>
		/// DeviceInfo stays null in this mode, but properties touch DeviceInfo only when devices is
		/// empty, so this is sound while the list has records.
		/// </summary>
		public LicensingView(DeviceLicensingInfo firstInfo)
		{
			devices.Add(firstInfo);
		}

		public DeviceInfo DeviceInfo { get; private set; }

      /// <summary>
      /// Shared by all views; when null, AppDevices and ActiveOrNotDevices return the live Devices
      /// list unfiltered instead of a filtered copy.
      /// </summary>
      public static AppInstance instance;

		List<DeviceLicensingInfo> devices = new List<DeviceLicensingInfo>();
		public List<DeviceLicensingInfo> Devices { get { return devices; } }

		/// <summary>
		/// Records without a ParentLicense, whose licence is incompatible with the current AppId,
		/// or whose licence file is broken are dropped.
		/// </summary>
		public List<DeviceLicensingInfo> AppDevices
		{
			get
			{
				if (instance == null) return Devices;

				return Devices.Where(i => (i.ParentLicense != null) &&
					(i.ParentLicense.IsCompatibleByAppId(instance.AppId)) &&
					(!i.ParentLicense.BrokenFile)).ToList();
			}
		}

		/// <summary>
		/// The EndDate comparison is inclusive, so a record ending exactly now still counts as
		/// active.
		/// </summary>
		public List<DeviceLicensingInfo> ActiveAppDevices
		{
			get
			{
				return AppDevices.Where(i => (i.EndDate >= DateTime.Now) &&
					(!i.Banned)).ToList();
			}
		}

		/// <summary>
		/// Falls back in steps and matches on AppLicenseData.Id, not licence compatibility: current
		/// records for the app, else all app records, else all devices. For example, two expired
		/// records for the app return both.
		/// </summary>
		public List<DeviceLicensingInfo> ActiveOrNotDevices
		{
			get
			{
				if (instance == null) return Devices;

				var appdevs = Devices.Where(i => ((i.AppLicenseData != null) && (i.AppLicenseData.Id == instance.AppId))).ToList();
				if (appdevs.Count == 0) return Devices;

				var act = appdevs.Where(i => (i.EndDate >= DateTime.Now) &&
					(!i.Banned)).ToList();

				if (act.Count == 0) return appdevs;

				return act;
			}
		}

		/// <summary>
		/// DeviceInfo wins over the records; with neither available the result is an empty string.
		/// </summary>
		public string DeviceId
		{
			get
			{
				if (DeviceInfo != null) return DeviceInfo.DeviceId;
				if (devices.Count > 0) return devices[0].DeviceId;
				return "";
			}
		}

		/// <summary>
		/// A licensed view that spans more than one licence file gets the warning value rather than
		/// the OK one.
		/// </summary>
		public string StatusImage
		{
			get
			{
				if (Licensed)
				{
					if (MultiFile)
					{
						return "Предупреждение";
					}

					return "ОК";
				}
				else
				{
					return "Ошибка";
				}
			}
		}

		/// <summary>
		/// Banned is checked before DifferentApp and OutOfDate, so a current banned record reports
		/// blocked even when other records have expired.
		/// </summary>
		public string StateString
		{
			get
			{
				if (devices.Count == 0)
				{
					if (DeviceInfo.Licensed)
					{
						return "ОК";
					}
					else
					{
						return "Демо режим";
					}
				}
				else
				{
					if (Banned) return "Заблокировано";
					if (DifferentApp) return "Демо режим";
					if (OutOfDate) return "Кончился период";
					return "ОК";
				}
			}
		}

		/// <summary>
		/// Mirrors StateString: any of Banned, DifferentApp or OutOfDate makes the view unlicensed.
		/// </summary>
		public bool Licensed
		{
			get
			{
				if (devices.Count == 0)
				{
					if (DeviceInfo.Licensed)
					{
						return true;
					}
					else
					{
						return false;
					}
				}
				else
				{
					if (Banned || DifferentApp || OutOfDate) return false;
					return true;
				}
			}
		}

		/// <summary>
		/// True only when every record has a ParentLicense marked BrokenFile; one record with no
		/// ParentLicense or a sound file makes it false.
		/// </summary>
		public bool Broken
		{
			get
			{
				if (devices.Count == 0) return false;
				var broken = Devices.Where(d => ((d.ParentLicense == null) || !d.ParentLicense.BrokenFile)).FirstOrDefault();
				return broken == null;
			}
		}

		/// <summary>
		/// In DeviceInfo mode a missing field or text that bool.TryParse rejects yields false; in
		/// list mode any active app record with the flag is enough.
		/// </summary>
		public bool RFID
		{
			get
			{
				if (devices.Count == 0)
				{
					var obj = DeviceInfo.GetField("rfidEnabled");

					if (obj == null) return false;
					bool result = false;
					bool.TryParse(obj.ToString(), out result);
					return result;
				}
				else
				{
					var firstlicensed = ActiveAppDevices.Where(d => d.GetBoolField("rfidEnabled")).FirstOrDefault();
					if (firstlicensed == null) return false;
					return true;
				}
			}
		}

		public bool Checkmark
		{
			get
			{
				if (devices.Count == 0)
				{
					var obj = DeviceInfo.GetField("checkmarkEnabled");

					if (obj == null) return false;
					bool result = false;
					bool.TryParse(obj.ToString(), out result);
					return result;
				}
				else
				{
					var firstlicensed = ActiveAppDevices.Where(d => d.GetBoolField("checkmarkEnabled")).FirstOrDefault();
					if (firstlicensed == null) return false;
					return true;
				}
			}
		}

		/// <summary>
		/// Only banned records that have not yet ended count; a banned record whose EndDate has
		/// passed leaves this false.
		/// </summary>
		public bool Banned
		{
			get
			{
				if (devices.Count == 0) return false;

				var banned = AppDevices.Where(d => (d.Banned && d.EndDate >= DateTime.Now)).FirstOrDefault();
				if (banned == null) return false;
				return true;
			}
		}

		/// <summary>
		/// For example, one app record banned with EndDate yesterday: Banned is false and this is
		/// true, because no record is both unbanned and current. With no app records it is false,
		/// leaving that case to DifferentApp.
		/// </summary>
		public bool OutOfDate
		{
			get
			{
				if (devices.Count == 0) return false;
				if (AppDevices.Count == 0) return false;

				var firstlicensed = AppDevices.Where(d => !d.Banned && d.EndDate >= DateTime.Now).FirstOrDefault();
				if (firstlicensed != null) return false;
				return true;
			}
		}

		/// <summary>
		/// True when records exist but none passes the AppDevices filter, which also covers records
		/// that all have broken files or no ParentLicense. With instance null this is always false.
		/// </summary>
		public bool DifferentApp
		{
			get
			{
				if (devices.Count == 0) return false;
				if (AppDevices.Count == 0) return true;
				return false;
			}
		}

		public bool RDP
		{
			get
			{
				if (devices.Count == 0)
				{
					var obj = DeviceInfo.GetField("rdpEnabled");

					if (obj == null) return false;
					bool result = false;
					bool.TryParse(obj.ToString(), out result);
					return result;
				}
				else
				{
					var firstlicensed = ActiveAppDevices.Where(d => d.GetBoolField("rdpEnabled")).FirstOrDefault();
					if (firstlicensed == null) return false;
					return true;
				}
			}
		}

		/// <summary>
		/// DeviceInfo mode reads the same autoExchange field as AutoExchange; list mode instead
		/// needs an active record with an external system that has RemoteCallsEnabled.
		/// </summary>
		public bool Online
		{
			get
			{
				if (devices.Count == 0)
				{
					var obj = DeviceInfo.GetField("autoExchange");
					if (obj == null) return false;
					bool result = false;
					bool.TryParse(obj.ToString(), out result);
					return result;
				}
				else
				{
					var firstlicensed = ActiveAppDevices.Where(d => ((d.AppLicenseData != null) && (d.AppLicenseData.ExternalSystems != null) && (d.AppLicenseData.ExternalSystems.Where(g => g.RemoteCallsEnabled).FirstOrDefault() != null))).FirstOrDefault();
					if (firstlicensed == null) return false;
					return true;
				}
			}
		}

		public bool AutoExchange
		{
			get
			{
				if (devices.Count == 0)
				{
					var obj = DeviceInfo.GetField("autoExchange");
					if (obj == null) return false;
					bool result = false;
					bool.TryParse(obj.ToString(), out result);
					return result;
				}
				else
				{
					var firstlicensed = ActiveAppDevices.Where(d => d.GetBoolField("autoExchange")).FirstOrDefault();
					if (firstlicensed == null) return false;
					return true;
				}
			}
		}

		/// <summary>
		/// Counts distinct licence Uids among records whose licence has both a Uid and a FilePath;
		/// two or more distinct Uids make this true.
		/// </summary>
		public bool MultiFile
		{
			get
			{
				if (devices.Count == 0)
				{
					return false;
				}

				var licsarr = Devices.Where(d => (d.ParentLicense != null && !String.IsNullOrEmpty(d.ParentLicense.Uid) && !String.IsNullOrEmpty(d.ParentLicense.FilePath))).GroupBy(d => d.ParentLicense.Uid).Select((g) => { return new Pair<List<DeviceLicensingInfo>, string>(g.ToList(), g.First().ParentLicense.Uid); }).ToList();
				if (licsarr.Count > 1)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// External systems are deduplicated across active app records by their Type and Name,
		/// keeping the first occurrence's text in encounter order, joined with "; ".
		/// </summary>
		public string AvaibleExtSystems
		{
			get
			{
				if (devices.Count == 0)
				{
					return "";
				}

				var before = new List<string>();
				var ret = new List<string>();

				foreach (var d in ActiveAppDevices)
				{
					if ((d.AppLicenseData != null) && (d.AppLicenseData.ExternalSystems != null) && (d.AppLicenseData.ExternalSystems.Count != 0))
					{
						foreach (var ext in d.AppLicenseData.ExternalSystems)
						{
							var str = ext.Type + "_" + ext.Name;
							if (before.Contains(str)) continue;
							before.Add(str);
							ret.Add(ext.ToString());
						}
					}
				}

				return String.Join("; ", ret.ToArray());
			}
		}

		/// <summary>
		/// Takes the first ActiveOrNotDevices record with an Id or NameValue. Without an Id the
		/// NameValue is returned as is; an Id found by Apps.FindById gives that app's Name, and an
		/// unknown Id is shown inside a formatted label.
		/// </summary>
		public string Application
		{
			get
			{
				if (devices.Count == 0)
				{
					return "";
				}

				if (ActiveOrNotDevices.Count == 0) return "";

				var appdata = ActiveOrNotDevices.Where(d => ((d.AppLicenseData != null) && (!String.IsNullOrEmpty(d.AppLicenseData.Id) || !String.IsNullOrEmpty(d.AppLicenseData.NameValue)))).FirstOrDefault();

				if (appdata == null) return "без указания продукта";

				if (String.IsNullOrEmpty(appdata.AppLicenseData.Id))
				{
					return appdata.AppLicenseData.NameValue;
				}

				var app = Apps.FindById(appdata.AppLicenseData.Id);
				if (app == null) return String.Format("нетиповой ({0})", appdata.AppLicenseData.Id);
				return app.Name;
			}
		}

		public string DetailStatusString
		{
			get
			{
				// Checked in this order, so multiple licences are reported even for a licensed
				// terminal. For unlicensed data, RemoteData hides the broken-file message. Broken
				// files count for no app, so they are not reported as another product's licence.
				if (Banned) return "Данный терминал забанен";
				if (DifferentApp && !Broken) return "Обнаружена лицензия от другого продукта";
				if (OutOfDate) return "Срок действия лицензии истек";
				if (MultiFile) return "Данный терминал имеет несколько лицензий. Перейдите в расширенный режим для просмотра подробной информации.";
				if (!Licensed)
				{
					if (RemoteData) return "Лицензия не подтверждена сервером терминалов";
					if (Broken) return "Лицензия не подтверждена! Возможно файл подвергся ручной правке или был поврежден при пересылке";
					return "Лицензия отсутствует";
				}
				return "";
			}
		}

		/// <summary>
		/// Uses the same Uid-and-FilePath filter as MultiFile, so NoFile is true exactly when
		/// MultiFile's grouping would be empty.
		/// </summary>
		public bool NoFile
		{
			get
			{
				if (devices.Count == 0) return true;
				var lics = Devices.Where(d => (d.ParentLicense != null && !String.IsNullOrEmpty(d.ParentLicense.Uid) && !String.IsNullOrEmpty(d.ParentLicense.FilePath))).FirstOrDefault();
				if (lics == null) return true;
				return false;
			}
		}

		/// <summary>
		/// Latest EndDate among app records, banned or expired ones included; DateTime.MaxValue
		/// means no expiry and returns at once. Null when there are no app records.
		/// </summary>
		public DateTime? EndDate
		{
			get
			{
				if (devices.Count == 0)
				{
					return null;
				}

				if (AppDevices.Count == 0) return null;
				var date = DateTime.MinValue;
				foreach (var d in AppDevices)
				{
					if (d.EndDate == DateTime.MaxValue) return DateTime.MaxValue;
					if (d.EndDate > date) date = d.EndDate;
				}

				return date;
			}
		}

		/// <summary>
		/// Same maximum scan as EndDate, but with no app records the result is DateTime.MinValue
		/// rather than null.
		/// </summary>
		public DateTime SupportUntilDate
		{
			get
			{
				if (devices.Count == 0)
				{
					return DateTime.MinValue;
				}

				var date = DateTime.MinValue;
				foreach (var d in AppDevices)
				{
					if (d.SupportUntilDate == DateTime.MaxValue) return DateTime.MaxValue;
					if (d.SupportUntilDate > date) date = d.SupportUntilDate;
				}

				return date;
			}
		}

		/// <summary>
		/// Prefers a path from an active app record and then any record; FirstOrDefault yields
		/// null, not an empty string, when no record has a path.
		/// </summary>
		public string FilePath
		{
			get
			{
				if (devices.Count == 0)
				{
					return "";
				}

				if (ActiveAppDevices.Count > 0)
				{
					return ActiveAppDevices.Where(d => ((d.ParentLicense != null) && !String.IsNullOrEmpty(d.ParentLicense.FilePath))).Select(d => d.ParentLicense.FilePath).FirstOrDefault();
				}

				if (Devices.Count > 0)
				{
					return Devices.Where(d => ((d.ParentLicense != null) && !String.IsNullOrEmpty(d.ParentLicense.FilePath))).Select(d => d.ParentLicense.FilePath).FirstOrDefault();
				}

				return "";
			}
		}

		/// <summary>
		/// GroupBy keeps the order in which each path first appears, so the result lists distinct
		/// paths in record order.
		/// </summary>
		public string[] AllFilePathes
		{
			get
			{
				if (devices.Count == 0)
				{
					return new string[0];
				}

				var licsarr = Devices.Where(d => (d.ParentLicense != null && !String.IsNullOrEmpty(d.ParentLicense.FilePath))).GroupBy(d => d.ParentLicense.FilePath).Select(g => g.First().ParentLicense.FilePath).ToList();

				return licsarr.ToArray();
			}
		}

		/// <summary>
		/// Date lines are skipped when the value is DateTime.MaxValue, and the detail line appears
		/// only for an unlicensed view.
		/// </summary>
		public string FullInfoForCopy
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				sb.AppendFormat("Код ТСД: {0}", DeviceId).AppendLine();
				sb.AppendFormat("Статус: {0}", StateString).AppendLine();
				if (EndDate != null && EndDate.Value != DateTime.MaxValue) sb.AppendFormat("Срок действия: до {0}", EndDate.Value.ToString("dd.MM.yyyy")).AppendLine();
				if (SupportUntilDate != DateTime.MaxValue) sb.AppendFormat("Поддержка обновлений: до {0}", SupportUntilDate.ToString("dd.MM.yyyy")).AppendLine();
				var avail = AvaibleExtSystems;
				if (!String.IsNullOrEmpty(avail)) sb.AppendFormat("Для учетных систем: {0}", avail).AppendLine();
				if (!Licensed) sb.AppendFormat("Подробнее: {0}", DetailStatusString).AppendLine();
				sb.AppendFormat("Расположение лицензии: {0}", String.Join("; ", AllFilePathes)).AppendLine();

				return sb.ToString();
			}
		}

	}
}
