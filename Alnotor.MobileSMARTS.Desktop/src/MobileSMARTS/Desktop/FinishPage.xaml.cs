/*
 * Final wizard page that offers product, support and 1C buttons and may launch 1C:Enterprise to
 * run the processing for the current instance. Close_Executed and Open1C_Click both call Open1C
 * and then send ApplicationCommands.Close to the parent element. Open1C finds the connected base
 * among the installed 1C bases, picks a platform executable and starts it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Diagnostics;
using Alnotor.Infrastructure;
using System.IO;

namespace Alnotor.MobileSMARTS.Desktop
{
	public partial class FinishPage : UserForm
	{
		public FinishPage()
		{
			InitializeComponent();
			// By default 1C is launched on close; the host can turn this off through the public
			// setter.
			NeedOpenBase = true;
		}

		private void Close_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
			e.Handled = true;
		}
		private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// Open1C returns early, after at most a message box, when it can't launch, so closing
			// still goes ahead.
			if (NeedOpenBase)
				Open1C();

			ApplicationCommands.Close.Execute(true, this.Parent as System.Windows.IInputElement);
		}

		private void AppPage_Click(object sender, RoutedEventArgs e)
		{
			// A missing description or an empty link falls back to a fixed vendor page.
			if (App.AppDescription != null && !String.IsNullOrEmpty(App.AppDescription.AppLink))
				App.OpenPage(App.AppDescription.AppLink, "");
			else
				App.OpenPage(@"http://vendor.example", "");
		}
		private void Support_Click(object sender, RoutedEventArgs e)
		{
			if (App.AppDescription != null && !String.IsNullOrEmpty(App.AppDescription.AppSupportLink))
				App.OpenPage(App.AppDescription.AppSupportLink, "");
			else
				App.OpenPage(@"http://vendor.example/support", "");
		}

		public string AppLinkText
		{
			get
			{
				if (App.AppDescription == null || String.IsNullOrEmpty(App.AppDescription.AppName))
					return "Страница продукта на сайте";
				else
					return "Страница «" + App.AppDescription.AppName + "» на сайте";
			}
		}

        public bool NeedOpenBase { get; set; }

        public bool NeedShowOneCRun
        {
            get { return App.OneCMode; }
        }

        private void Open1C_Click(object sender, RoutedEventArgs e)
		{
		    Open1C();
            ApplicationCommands.Close.Execute(true, this.Parent as System.Windows.IInputElement);
		}

        private void Open1C()
        {
            var conInfo = App.GetOneCConnectionInfo(true);
            conInfo.Initialize();
            var conStr = conInfo.ConnectedBaseConString;
            
            // An empty connection string from the initialised connection info means there is no
            // base to open, so nothing happens and no message is shown.
            if (String.IsNullOrEmpty(conStr)) 
                return;

            string user = "";
            string pass = "";

            //поиск настроек
            var bases = OneCBase.GetInstalledBases(true);
            // Paths are compared trimmed and case-insensitively, so the same base typed with other
            // spacing or case still matches; the first match wins.
            var ocBase = bases.Where(b => b.Path.Trim().ToLower() == conStr.Trim().ToLower()).FirstOrDefault();
            if (ocBase == null)
            {
                MessageBox.Show("База 1С, указанная в подключении не найдена на этом ПК. Возможно Вы удалили её в списке 1С, либо это база была настроена на другом компьютере.\r\nОткройте нужную базу вручную и запустите обработку «Главная»!");
                return;
            }

            string processingFile = OneCConnectionInfoObject.GetProcessingFilePath(ocBase, true);

            //поиск 1С
            string onecStart = "";
            // Bases marked 8.1 need that exact platform; every other version uses whatever
            // Find1CEStartPath returns.
            if (ocBase.OneCVersion == "8.1")
            {
                OneCInstance desiredPlatform = OneCInstance.LoadCurrentPlatform(8, 1);
                if (desiredPlatform != null)
                    onecStart = desiredPlatform.Path;
            }
            else
                onecStart = OneCInstance.Find1CEStartPath();

            if (String.IsNullOrEmpty(onecStart))
            {
                MessageBox.Show("Автоматический поиск не нашел установленных версий «1С:Предприятия»!\r\nОткройте нужную базу вручную и запустите обработку «Главная»!");
                return;
            }


            //запуск 1С с выполнением обработки
            System.Diagnostics.ProcessStartInfo psi = new ProcessStartInfo()
            {
                FileName = onecStart,
                Arguments = String.Format("enterprise {3}\"{4}\" /N\"{0}\";/P\"{1}\" /execute\"{2}\" /c\"{5}|{6}\"",
                    user, pass, processingFile, ocBase.IsServer ? "/s" : "/f", ocBase.ConnectionString, App.Instance.Id, App.Instance.Folders.BackupPath)
            };

            // The command line is enterprise, then /s for a server base or /f for a file base with
            // its connection string, /N and /P with the empty user and password, /execute with the
            // processing file, and /c with the instance Id and backup path joined by '|'. The
            // process is not awaited, so the page closes right after it starts.
            Process.Start(psi);
        }
	}
}
