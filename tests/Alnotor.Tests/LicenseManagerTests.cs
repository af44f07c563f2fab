using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Alnotor.Infrastructure;
using Alnotor.Licensing;
using Alnotor.Licensing.LM;
using Alnotor.Warehouse;
using Special.Configuration;
using Xunit;

namespace Alnotor.Tests
{
	/// <summary>The licence manager (005) and Alnotor.Licensing. Its forms need a display (xvfb-run -a).</summary>
	[Collection("LicenseManager")]
	public class LicenseManagerTests : IDisposable
	{
		const string LicenceXml =
			"<License Uid=\"L-1\" AppId=\"Driver1C\" Application=\"1С Драйвер ТСД\">" +
			"<Device DeviceId=\"TSD-001\" EndDate=\"2099-12-31\" SupportUntilDate=\"2099-06-30\"><App Id=\"Driver1C\" Name=\"1С Драйвер ТСД\" /><Field Name=\"rdpEnabled\" Value=\"true\" /></Device>" +
			"<Device DeviceId=\"tsd-002\"><App Id=\"Driver1C\" Name=\"1С Драйвер ТСД\" /></Device>" +
			"<Signature>{0}</Signature></License>";

		readonly string temp = Path.Combine(Path.GetTempPath(), "alnotor-lm-" + Guid.NewGuid().ToString("N"));
		string configPath, savedConfig;

		public LicenseManagerTests()
		{
			Directory.CreateDirectory(temp);
			System.Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, Path.Combine(temp, "data"));
		}

		public void Dispose()
		{
			System.Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, null);
			Directory.Delete(temp, true);
			if (configPath != null)
			{
				if (savedConfig == null) File.Delete(configPath);
				else File.WriteAllText(configPath, savedConfig);
			}
		}

		/// <summary>
		/// A registered instance in a temp folder: three terminals in its storage, each record
		/// saying by hand that it is licensed, and a licence file (unsigned: no key exists) in its
		/// licence folder for two of them, the second spelt in lower case. It becomes the program's
		/// current instance.
		/// </summary>
		AppInstance NewInstance()
		{
			var app = new AppInstance { Id = Guid.NewGuid().ToString(), AppId = "Driver1C", AppName = "1С Драйвер ТСД", Name = "licences", Folder = Path.Combine(temp, "base") };
			Directory.CreateDirectory(app.Folders.LicenseFolder);
			new AppsManager().AddInstance(app);
			File.WriteAllText(Path.Combine(app.Folders.MainDataFolder, StorageConnector.DevicesFileName), "<DeviceInfoCollection>" +
				string.Concat(new[] { "TSD-001", "TSD-002", "TSD-003" }.Select(id => "<DeviceInfo><DeviceId>" + id + "</DeviceId><Licensed>true</Licensed></DeviceInfo>")) + "</DeviceInfoCollection>");
			File.WriteAllText(Path.Combine(app.Folders.LicenseFolder, "license_Driver1C.xml"), string.Format(LicenceXml, "AAAA"));
			Program.CurrentInstance = app;
			Program.Start();
			return app;
		}

		static object Call(object target, string method, params object[] args)
		{
			Type type = target as Type ?? target.GetType();
			try
			{
				return type.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target is Type ? null : target, args);
			}
			catch (TargetInvocationException ex)
			{
				throw ex.InnerException;
			}
		}

		static T Field<T>(object target, string name)
		{
			return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
		}

		static Type ProgramType(string name)
		{
			return typeof(Program).Assembly.GetType(name, true);
		}

		[Fact]
		public void MainWindowListsTheStorageTerminalsWithTheirState()
		{
			var app = NewInstance();
			Assert.Equal(app.Id, ((AppInstance)Call(typeof(Program), "SearchAppInstance", app.Id)).Id);
			using (var form = (Form)Activator.CreateInstance(ProgramType("LicenseManagerProgram.MainForm")))
			{
				var views = Field<DataGridView>(form, "grid").Rows.Cast<DataGridViewRow>().Select(r => (LicensingView)r.DataBoundItem).ToList();
				// Listed (and asked for) under the stored codes, whatever the licence file's spelling.
				Assert.Equal(new[] { "TSD-001", "TSD-002", "TSD-003" }, views.Select(v => v.DeviceId));
				// The licence file lists the first two, but its signature fails; the records do
				// not count: none is licensed, so "Получить лицензию" offers them all.
				Assert.All(views, v => Assert.Equal("Демо режим", v.StateString));
				Assert.All(views, v => Assert.False(v.Licensed));
				Assert.Equal("1С Драйвер ТСД", views[0].Application);
				Assert.StartsWith("Лицензия не подтверждена!", views[1].DetailStatusString);
				Assert.Equal("Лицензия отсутствует", views[2].DetailStatusString);
				Assert.Contains("license_Driver1C.xml", views[0].FullInfoForCopy);
			}
		}

		[Fact]
		public void ConnectedTerminalIsListedFirstWhateverTheOrder()
		{
			NewInstance();
			Program.CurrentDeviceCode = "TSD-002";
			var list = new SortableLVList((List<LicensingView>)Call(ProgramType("LicenseManagerProgram.MainForm"), "LoadViews"));
			var id = System.ComponentModel.TypeDescriptor.GetProperties(typeof(LicensingView))["DeviceId"];
			((System.ComponentModel.IBindingList)list).ApplySort(id, System.ComponentModel.ListSortDirection.Descending);
			Assert.Equal(new[] { "TSD-002", "TSD-003", "TSD-001" }, list.Select(v => v.DeviceId));
			((System.ComponentModel.IBindingList)list).ApplySort(id, System.ComponentModel.ListSortDirection.Ascending);
			Assert.Equal(new[] { "TSD-002", "TSD-001", "TSD-003" }, list.Select(v => v.DeviceId));
		}

		[Fact]
		public void LicenceFileFromDiskIsReadButFailsTheSignatureCheckAndIsNotInstalled()
		{
			var app = NewInstance();
			string file = Path.Combine(temp, "license_TSD.xml");
			File.WriteAllText(file, string.Format(LicenceXml, Convert.ToBase64String(new byte[128])));

			string result = (string)Call(ProgramType("LicenseManagerProgram.FileManager"), "AddNewLicense", "", file, "");
			Assert.Contains("не относится к Mobile SMARTS", result);
			Assert.False(File.Exists(Path.Combine(app.Folders.LicenseFolder, Path.GetFileName(file))));

			// A broken file licenses no terminal, so the check of a terminal it lists fails.
			Assert.Throws<MissingDeviceIdException>(() => LicenseManager.CheckLicense(new[] { Path.GetDirectoryName(file) }, "TSD-001", app, "", "", LicenseManager.DeviceType.Full, false));
		}

		[Fact]
		public void GetLicenseReachesTheServerAndShowsItsRefusal()
		{
			NewInstance();
			using (var server = new RefusingServer())
			{
				// The first address is dead: the next one in the list is tried.
				SetLicenseServiceUrls("http://127.0.0.1:" + Platform.FreePort() + "/LicenseService.asmx;" + server.Url);
				using (var form = (Form)Activator.CreateInstance(ProgramType("LicenseManagerProgram.GetLicense"), "TSD-003"))
				{
					// The first tick looks for a licence issued before: refused, so none.
					Call(form, "timer1_Tick", null, EventArgs.Empty);
					Assert.Equal(1, server.Requests);
					Assert.False(Field<System.Windows.Forms.Timer>(form, "timer1").Enabled);

					// An empty key is refused before any call.
					string shown = CloseMessageBoxDuring(() => Call(form, "TryGetLicense"));
					Assert.Equal("Получение лицензии", shown);
					Assert.Equal(1, server.Requests);

					Field<TextBox>(form, "tbCode").Text = "KEY-1";
					Call(form, "TryGetLicense");
					Assert.Equal(2, server.Requests);
					string text = Field<RichTextBox>(form, "rtbInfo").Text;
					Assert.Contains("KEY-1", text);
					Assert.Contains("IsOEMActivationCode отклонён", text);
				}
			}
		}

		[Fact]
		public void PickTerminalDialogReturnsTheChosenOne()
		{
			var licences = new[] { "TSD-002", "TSD-003" }.Select(id =>
			{
				var l = (object)Activator.CreateInstance(ProgramType("LicenseManagerProgram.License"));
				l.GetType().GetField("terminalId").SetValue(l, id);
				return l;
			}).ToList();
			var listType = typeof(List<>).MakeGenericType(ProgramType("LicenseManagerProgram.License"));
			var list = (System.Collections.IList)Activator.CreateInstance(listType);
			foreach (var l in licences) list.Add(l);

			using (var pick = (Form)Activator.CreateInstance(ProgramType("LicenseManagerProgram.terminalWithoutLicense"), list))
			{
				pick.Show();
				var view = Field<ListView>(pick, "terminalList");
				Assert.Equal(2, view.Items.Count);
				view.Items[1].Selected = true;
				Call(pick, "GoSelect_Click", null, EventArgs.Empty);
				Assert.Equal("TSD-003", pick.GetType().GetProperty("TerminalId").GetValue(pick));
			}
		}

		/// <summary>Runs action; closes the message box it shows and returns that box's caption.</summary>
		static string CloseMessageBoxDuring(System.Action action)
		{
			string caption = null;
			var timer = new System.Windows.Forms.Timer { Interval = 200 };
			timer.Tick += (s, e) =>
			{
				foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
				{
					if (f.GetType().Name.Contains("MessageBox"))
					{
						caption = f.Text;
						f.Close();
					}
				}
			};
			timer.Start();
			action();
			timer.Dispose();
			return caption;
		}

		/// <summary>Points the licence service setting of this process's .config at url (Dispose restores the file).</summary>
		void SetLicenseServiceUrls(string url)
		{
			configPath = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
			savedConfig = File.Exists(configPath) ? File.ReadAllText(configPath) : null;
			var config = new ConfigurationFile(configPath);
			var section = new ConfigurationFile.ConfigurationSettingsSection("appSettings");
			section["licenseServiceUrls"] = url;
			config.Join(section);
			config.SaveDocument();
		}

		/// <summary>The licence service stand-in (bin/LicenseServiceStub.exe) on a free loopback port.</summary>
		sealed class RefusingServer : IDisposable
		{
			readonly Process process;
			int requests;

			public RefusingServer()
			{
				int port = Platform.FreePort();
				Url = "http://127.0.0.1:" + port + "/LicenseService.asmx";
				var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Platform.Bin, "LicenseServiceStub.exe") + "\" --port " + port) { UseShellExecute = false, RedirectStandardOutput = true };
				process = Process.Start(info);
				var started = new ManualResetEvent(false);
				process.OutputDataReceived += (s, e) =>
				{
					if (e.Data == null) return;
					if (e.Data.StartsWith("LicenseService stand-in")) started.Set();
					if (e.Data.EndsWith("refused")) Interlocked.Increment(ref requests);
				};
				process.BeginOutputReadLine();
				Assert.True(started.WaitOne(30000), "the licence service stand-in did not start");
			}

			public string Url { get; private set; }

			/// <summary>Requests answered so far (read after a short wait for the output line).</summary>
			public int Requests
			{
				get
				{
					Thread.Sleep(300);
					return Volatile.Read(ref requests);
				}
			}

			public void Dispose()
			{
				if (!process.HasExited) process.Kill();
				process.Dispose();
			}
		}
	}
}
