/*
 * Controls the local server from the admin tool in two ways. The Windows service is queried,
 * started and stopped through ServiceController under a fixed name. Each database's data and print
 * servers are started, stopped and queried through a manager service client. That client is built
 * in the constructor from the address in MainServerSettings.Current, and UpdateWebServiceReference
 * must rebuild it whenever that address changes, because every data/print call and the ping in
 * WinServiceStatus go through it. Data and print server statuses come back as serialized XML and
 * are deserialized into WebServerStatus.
 */
using System;
using System.ServiceProcess;
using Alnotor.Infrastructure;
using Alnotor.DataCollection.Xml;

namespace Alnotor.MobileSMARTS.ServerAdmin.ServerTree
{
    /// <summary>
    /// The local Mobile SMARTS server: its Windows service (through ServiceController) and, through
    /// the manager service the Windows service hosts, the data and print servers of its databases.
    /// </summary>
    public class LocalServerManager
    {
        /// <summary>
        /// The service is looked up by this exact name; when no service has it, WinServiceStatus
        /// reports NotInstalled.
        /// </summary>
        public const string WinServiceName = "Mobile SMARTS Сервер";

        /// <summary>
        /// Upper bound for WaitForStatus in StartWinService and StopWinService. If the target state
        /// is not reached within 60 seconds, WaitForStatus throws the System.ServiceProcess timeout
        /// exception to the caller.
        /// </summary>
        static readonly TimeSpan _winServiceTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Shared by every data/print call and by the ping; UpdateWebServiceReference replaces the
        /// whole client rather than changing its address.
        /// </summary>
        ManagerService _managerService;

        public LocalServerManager()
        {
            UpdateWebServiceReference();
        }

        /// <summary>Points the manager service client at the address of the saved main server settings.</summary>
        public void UpdateWebServiceReference()
        {
            _managerService = ManagerService.CreateManagerService(MainServerSettings.Current.ManagerServiceAddress);
        }

        /// <summary>The registered databases the local server serves (those in local server mode).</summary>
        public AppInstanceCollection GetServerApps()
        {
            AppInstanceCollection result = new AppInstanceCollection();
            // A database whose settings cannot be read is logged and skipped, so one broken
            // database does not drop the others from the list.
            foreach (AppInstance inst in new AppsManager().GetAppInstances(true))
            {
                try
                {
                    if (inst.GetSettings().LocalServerMode)
                        result.Add(inst);
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format("Не удалось прочитать настройки базы '{0}'.", inst.Name), ex);
                }
            }
            return result;
        }

        #region служба Windows
        /// <summary>
        /// NotInstalled when there is no such service; a running service whose manager service does
        /// not answer is WebServiceError.
        /// </summary>
        public LocalServerStatus WinServiceStatus
        {
            get
            {
                ServiceControllerStatus status;
                using (ServiceController sc = new ServiceController(WinServiceName))
                {
                    // Reading Status of a service that does not exist throws
                    // InvalidOperationException, and that is what marks the service NotInstalled.
                    try
                    {
                        status = sc.Status;
                    }
                    catch (InvalidOperationException)
                    {
                        return LocalServerStatus.NotInstalled;
                    }
                }

                // Any state other than Running, including StartPending and StopPending, counts as
                // stopped; the ping is attempted only on a running service.
                if (status != ServiceControllerStatus.Running)
                    return LocalServerStatus.Stoped;

                try
                {
                    // A running service may still not answer through the manager service; any
                    // exception from the ping is logged and mapped to WebServiceError instead of
                    // propagating.
                    _managerService.Ping();
                }
                catch (Exception ex)
                {
                    Log.Write("Сервер Mobile SMARTS не отвечает. ", ex);
                    return LocalServerStatus.WebServiceError;
                }
                return LocalServerStatus.Started;
            }
        }

        public string WinServiceStatusDescription
        {
            get
            {
                // Each read re-queries the service and, when it is running, pings the manager
                // service, so this getter does I/O every time. The default branch covers
                // WebServiceError.
                switch (WinServiceStatus)
                {
                    case LocalServerStatus.NotInstalled: return "служба не установлена";
                    case LocalServerStatus.Stoped: return "служба остановлена";
                    case LocalServerStatus.Started: return "служба запущена";
                    default: return "служба запущена, сервер не отвечает";
                }
            }
        }

        public void StartWinService()
        {
            using (ServiceController sc = new ServiceController(WinServiceName))
            {
                // Returns early when the service is already running, so a repeated call does not
                // call Start again.
                if (sc.Status == ServiceControllerStatus.Running)
                    return;
                sc.Start();
                // Blocks the caller for up to 60 seconds until the service reports Running.
                sc.WaitForStatus(ServiceControllerStatus.Running, _winServiceTimeout);
            }
        }

        public void StopWinService()
        {
            using (ServiceController sc = new ServiceController(WinServiceName))
            {
                // Mirrors StartWinService: returns at once when already stopped, otherwise blocks
                // until Stopped or the 60-second timeout.
                if (sc.Status == ServiceControllerStatus.Stopped)
                    return;
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, _winServiceTimeout);
            }
        }
        #endregion

        #region серверы данных и печати баз
        public void StartDataService(AppInstance inst)
        {
            // The manager service identifies the database only by its Id; the same holds for the
            // three calls below.
            _managerService.StartDataServer(inst.Id);
        }

        public void StopDataService(AppInstance inst)
        {
            _managerService.StopDataServer(inst.Id);
        }

        public void StartPrintService(AppInstance inst)
        {
            _managerService.StartPrintServer(inst.Id);
        }

        public void StopPrintService(AppInstance inst)
        {
            _managerService.StopPrintServer(inst.Id);
        }

        public WebServerStatus GetDataServiceStatus(AppInstance inst)
        {
            // The manager service hands the status back as serialized XML, which is deserialized
            // and cast to WebServerStatus; a failing call or cast surfaces to the caller, which is
            // ServerStatus's polling loop.
            return (WebServerStatus)new XmlSerializer().Deserialize(_managerService.GetDataServerStatus(inst.Id));
        }

        public WebServerStatus GetPrintServiceStatus(AppInstance inst)
        {
            return (WebServerStatus)new XmlSerializer().Deserialize(_managerService.GetPrintServerStatus(inst.Id));
        }
        #endregion
    }
}
