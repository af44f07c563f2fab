/*
 * Hosts up to two local web servers for one application instance, a data server and a print
 * server, and tracks their state so callers can read a status while starts and stops are running.
 * Start methods build the host from the instance settings, prepare its Web.config, start it and
 * then send the serialized instance to the service over HTTP on localhost. Stop methods undo this
 * and drop the host, so the next start builds a new one. UpdateByNewInstance compares old and new
 * settings, stops the servers whose parameters changed, swaps the stored instance and settings,
 * and may start them again. Each server has its own lock guarding a changing flag and a last
 * exception, which the status methods read to pick Deactivated, Changing, Active, Error or
 * Inactive.
 */
using System;
using System.IO;
using Cassini;
using Alnotor.Infrastructure;
using Alnotor.Common;
using System.Diagnostics;

namespace Alnotor.MobileSMARTS.ManagerService
{
    /// <summary>
    /// Disposing stops both servers, and the finalizer also calls Dispose.
    /// </summary>
    public class AppInstanceServerNode : IDisposable
    {
        /// <summary>
        /// 200 seconds, used for the initialize and dispose calls to the hosted services, including
        /// in the restart handlers. Connection probes use a 5 second timeout instead.
        /// </summary>
        private const int _waitServiceRespondTimeout = 200000; //ms

        /// <summary>
        /// The only way to build a node, since the constructor is private. Settings are read once
        /// from the instance here and replaced only by UpdateByNewInstance.
        /// </summary>
        public static AppInstanceServerNode CreateNode(AppInstance appInst)
        {
            return new AppInstanceServerNode(appInst);
        }

        private AppInstance _appInst;
        private AppInstanceSettings _appSettings;

        /// <summary>
        /// Hosts are null until the first start and again after each stop or parameter change. The
        /// start methods create them on demand.
        /// </summary>
        private Server _dataServer;
        private Server _printServer;
        /// <summary>
        /// True only after the host started and both the data and update services accepted the
        /// serialized instance. It is cleared by a stop, by a failed restart and when a new host is
        /// built.
        /// </summary>
        private bool _dataServerStarted;
        /// <summary>
        /// Set while StartDataServer or StopDataServer runs, so the status reports Changing instead
        /// of probing a half-started host. It is read and written under _lockDataStatusObject.
        /// </summary>
        private bool _dataServerStatusChanging;
        private object _lockDataStatusObject = new object();
        /// <summary>
        /// Last failure from a start or a connection probe. It is cleared at the beginning of each
        /// StartDataServer and reported as Error by GetDataServerStatus.
        /// </summary>
        private Exception _dataServerStatusException;

        /// <summary>
        /// Print server counterparts of the data server state above, guarded by
        /// _lockPrintStatusObject.
        /// </summary>
        private bool _printServerStarted;
        private bool _printServerStatusChanging;
        private object _lockPrintStatusObject = new object();
        private Exception _printServerStatusException;

        private AppInstanceServerNode(AppInstance appInst)
        {
            _appInst = appInst;
            _appSettings = _appInst.GetSettings();
        }

        ~AppInstanceServerNode()
        {
            Dispose();
        }

        /// <summary>
        /// Picks a status in a fixed order. Deactivated comes first when the settings do not enable
        /// the data service, then Changing, then Active if the started host answers a probe, then
        /// Error if an exception is recorded, and Inactive otherwise. The probe runs inside the
        /// lock, so a call can wait up to the 5 second probe timeout, and a probe exception is
        /// stored before the Error check. Example: a started host whose probe throws gives Error
        /// with that exception's message in the same call.
        /// </summary>
        public virtual WebServerStatus GetDataServerStatus()
        {
            WebServerStatus lStatus = new WebServerStatus();

            bool lDataServerEnabled = false;
            if (this.InstanceSettings.HasServerSettings)
            {
                if (this.InstanceSettings.ServerSettings.DataService.Enabled)
                {
                    lDataServerEnabled = true;
                }
            }

            if (!lDataServerEnabled)
            {
                lStatus.Code = WebServerStatus.StatusCode.Deactivated;
                return lStatus;
            }

            lock (_lockDataStatusObject)
            {
                if (_dataServerStatusChanging)
                {
                    lStatus.Code = WebServerStatus.StatusCode.Changing;
                    return lStatus;
                }

                if (_dataServerStarted)
                {
                    if (CheckDataServerConnection())
                    {
                        lStatus.Code = WebServerStatus.StatusCode.Active;
                        return lStatus;
                    }
                }

                // Also reached when the probe returned false without throwing. In that case only
                // an earlier recorded failure gives Error.
                if (_dataServerStatusException != null)
                {
                    lStatus.Code = WebServerStatus.StatusCode.Error;
                    lStatus.ErrDescription = _dataServerStatusException.Message;
                    return lStatus;
                }
                else
                {
                    lStatus.Code = WebServerStatus.StatusCode.Inactive;
                    return lStatus;
                }

            }
        }

        /// <summary>
        /// Same decision order as GetDataServerStatus, using the print service settings, lock and
        /// probe.
        /// </summary>
        public virtual WebServerStatus GetPrintServerStatus()
        {
            WebServerStatus lStatus = new WebServerStatus();
            bool lPrintServerEnabled = false;

            if (this.InstanceSettings.HasServerSettings)
            {
                if (this.InstanceSettings.ServerSettings.PrintService.Enabled)
                {
                    lPrintServerEnabled = true;
                }
            }

            if (!lPrintServerEnabled)
            {
                lStatus.Code = WebServerStatus.StatusCode.Deactivated;
                return lStatus;
            }

            lock (_lockPrintStatusObject)
            {
                if (_printServerStatusChanging)
                {
                    lStatus.Code = WebServerStatus.StatusCode.Changing;
                    return lStatus;
                }

                if (_printServerStarted)
                {
                    if (CheckPrintServerConnection())
                    {
                        lStatus.Code = WebServerStatus.StatusCode.Active;
                        return lStatus;
                    }
                }

                if (_printServerStatusException != null)
                {
                    lStatus.Code = WebServerStatus.StatusCode.Error;
                    lStatus.ErrDescription = _printServerStatusException.Message;
                    return lStatus;
                }
                else
                {
                    lStatus.Code = WebServerStatus.StatusCode.Inactive;
                    return lStatus;
                }
            }
        }

        /// <summary>
        /// True whenever LocalServerMode is set and ServerSettings exist. Otherwise it is true only
        /// when the print service is enabled. Null settings give false.
        /// </summary>
        public bool HasServer
        {
            get
            {
                if (InstanceSettings == null) return false;
                if (InstanceSettings.ServerSettings == null) return false;

                if (InstanceSettings.LocalServerMode) return true;

                if (InstanceSettings.HasServerSettings)
                {
                    if (InstanceSettings.ServerSettings.PrintService.Enabled)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Stops the data server first, then the print server. Each stop does nothing when its
        /// server is not started.
        /// </summary>
        public void Dispose()
        {
            StopDataServer();
            StopPrintServer();
        }

        /// <summary>
        /// Reports a change when the instance name or any of the four proxy values differ from the
        /// current ones. Both server comparisons begin with this check.
        /// </summary>
        private bool CommonCheckServerParametersUpdated(AppInstance inst, AppInstanceSettings settings)
        {
            if (inst.Name != this.Instance.Name)
                return true;

            if (InstanceSettings.ProxyServer != settings.ProxyServer ||
                InstanceSettings.ProxyPassword != settings.ProxyPassword ||
                InstanceSettings.ProxyPort != settings.ProxyPort ||
                InstanceSettings.ProxyUser != settings.ProxyUser)
                return true;

            return false;
        }

        /// <summary>
        /// Decides whether the data server must be rebuilt. Any common change or a mode change
        /// counts. If only one side has ServerSettings, it counts only when that side's data
        /// service is enabled; if neither side has them, nothing changed. Otherwise the two data
        /// service settings are compared with IsEqualTo. Example: current ServerSettings null and
        /// new ones with the data service enabled returns true.
        /// </summary>
        private bool DataServerParametersUpdated(AppInstance inst, AppInstanceSettings settings)
        {
            if (CommonCheckServerParametersUpdated(inst, settings))
                return true;

            if (InstanceSettings.Mode != settings.Mode)
                return true;

            if (InstanceSettings.ServerSettings == null)
            {
                if (settings.ServerSettings == null)
                    return false;

                if (settings.ServerSettings.DataService.Enabled)
                    return true;

                return false;
            }
            else
            {
                if (settings.ServerSettings == null)
                {
                    if (InstanceSettings.ServerSettings.DataService.Enabled)
                        return true;

                    return false;
                }
            }

            return !InstanceSettings.ServerSettings.DataService.IsEqualTo(settings.ServerSettings.DataService);
        }

        /// <summary>
        /// Same rules as DataServerParametersUpdated, applied to the print service settings.
        /// </summary>
        private bool PrintServerParametersUpdated(AppInstance inst, AppInstanceSettings settings)
        {
            if (CommonCheckServerParametersUpdated(inst, settings))
                return true;

            if (InstanceSettings.Mode != settings.Mode)
                return true;

            if (InstanceSettings.ServerSettings == null)
            {
                if (settings.ServerSettings == null)
                    return false;

                if (settings.ServerSettings.PrintService.Enabled)
                    return true;

                return false;
            }
            else
            {
                if (settings.ServerSettings == null)
                {
                    if (InstanceSettings.ServerSettings.PrintService.Enabled)
                        return true;

                    return false;
                }
            }

            return !InstanceSettings.ServerSettings.PrintService.IsEqualTo(settings.ServerSettings.PrintService);
        }

        /// <summary>
        /// Applies a new version of the instance without throwing, because every failure is caught
        /// and logged.
        /// </summary>
        public void UpdateByNewInstance(AppInstance newInst)
        {
            try
            {
                AppInstanceSettings lNewSettings = newInst.GetSettings();

                // Both comparisons must run before _appSettings is replaced, because they compare
                // against InstanceSettings.
                bool lDataServerPararmsUpdated = DataServerParametersUpdated(newInst, lNewSettings);
                bool lPrintServerParamsUpdated = PrintServerParametersUpdated(newInst, lNewSettings);

                bool lDataServerOldEnabled = true;
                bool lPrintServerOldEnabled = true;

                if (_appSettings.ServerSettings != null)
                {
                    if (_appSettings.Mode == AppInstanceMode.Server)
                    {
                        if (_appSettings.ServerSettings.DataService != null)
                            lDataServerOldEnabled = !_appSettings.ServerSettings.DataService.Enabled;
                        if (_appSettings.ServerSettings.PrintService != null)
                            lPrintServerOldEnabled = !_appSettings.ServerSettings.PrintService.Enabled;
                    }
                }

                // Read before the stops below, because StopDataServer clears the state that
                // IsDataServerStarted reports.
                lDataServerOldEnabled = lDataServerOldEnabled || this.IsDataServerStarted;
                lPrintServerOldEnabled = lPrintServerOldEnabled || this.IsPrintServerStarted;

                // Stopping and dropping the host makes the next StartDataServer build a new one
                // from the new settings. Servers with unchanged parameters keep running untouched.
                if (lDataServerPararmsUpdated)
                {
                    this.StopDataServer();
                    _dataServer = null;
                }

                if (lPrintServerParamsUpdated)
                {
                    this.StopPrintServer();
                    _printServer = null;
                }

                // Swapped only after the stops, so stop logging and the service calls still use
                // the old instance.
                _appInst = newInst;
                _appSettings = lNewSettings;

                // Data and print starts have separate handlers, so a failed data start does not
                // prevent the print start.
                try
                {
                    if (lDataServerPararmsUpdated)
                    {
                        if (lDataServerOldEnabled)
                        {
                            this.StartDataServer();
                        }
                    }
                }
                catch (Exception exDS)
                {
                    Log.Write(
                        String.Format("Ошибка запуска сервера данных базы данных '{0}' Mobile SMARTS",
                                   this.Instance.Name
                    ), exDS);
                }

                try
                {
                    if (lPrintServerParamsUpdated)
                    {
                        if (lPrintServerOldEnabled)
                        {
                            this.StartPrintServer();
                        }
                    }
                }
                catch (Exception exPS)
                {
                    Log.Write(
                        String.Format("Ошибка запуска сервера печати базы данных '{0}' Mobile SMARTS",
                                   this.Instance.Name
                    ), exPS);
                }

            }
            catch (Exception ex)
            {
                Log.Write(
                    String.Format("Ошибка обновления информации для базы данных '{0}'",
                                   this.Instance.Name
                ), ex);
            }

        }

        /// <summary>
        /// Current instance. It changes only in UpdateByNewInstance.
        /// </summary>
        public AppInstance Instance
        {
            get
            {
                return _appInst;
            }
        }

        public AppInstanceSettings InstanceSettings
        {
            get
            {
                return _appSettings;
            }
        }

        /// <summary>
        /// False when no host exists, whatever the started flag holds.
        /// </summary>
        public bool IsDataServerStarted
        {
            get
            {
                if (_dataServer == null)
                    return false;

                return (_dataServerStarted);
            }
        }

        public bool IsPrintServerStarted
        {
            get
            {
                if (_printServer == null)
                    return false;

                return (_printServerStarted);
            }
        }

        /// <summary>
        /// Starts the data server first, then the print server. A data start failure is rethrown,
        /// so the print server is then not started.
        /// </summary>
        public void StartServers()
        {
            StartDataServer();
            StartPrintServer();
        }

        /// <summary>
        /// Returns the directory two levels above the folder holding the WebConfigInitializer
        /// assembly. It returns an empty string if any level is missing or any step throws.
        /// Example: an assembly at C:\a\b\c\bin\x.dll gives C:\a\b. With an empty result, the
        /// Path.Combine calls in the start methods yield a relative folder name.
        /// </summary>
        private string GetRelativeServerDir()
        {
            try
            {
                DirectoryInfo lDllDirInfo = Directory.GetParent(
                    new Uri(
                        typeof(WebConfigInitializer)
                        .Assembly.CodeBase
                    ).LocalPath
                );

                if (lDllDirInfo == null)
                    return "";

                lDllDirInfo = lDllDirInfo.Parent;

                if (lDllDirInfo == null)
                    return "";

                lDllDirInfo = lDllDirInfo.Parent;

                if (lDllDirInfo == null)
                    return "";

                return lDllDirInfo.FullName;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Handler for the data host's restart event. It sends the serialized instance to the data
        /// service on the same port again, but unlike StartDataServer it does not initialize the
        /// update service. On failure it stops the host and clears the started flag without
        /// recording an exception, so the status then reports Inactive unless an earlier failure is
        /// still recorded.
        /// </summary>
        private void OnDataServerRestart(Server server)
        {
            try
            {
                Log.Write(String.Format("Перезапуск сервера данных '{0}'", _appInst.Name));
                string lSettings = _appInst.Serialize();

                DataServiceWebClient lDataService = new DataServiceWebClient("localhost", server.Port);
                lDataService.Timeout = _waitServiceRespondTimeout;
                lDataService.InitializeService(lSettings);
                Log.Write(String.Format("Сервера данных '{0}' перезапущен", _appInst.Name));
            }
            catch (Exception ex)
            {
                Log.Write(String.Format("Ошибка перезапуска сервера данных '{0}'. Сервер будет остановлен.", _appInst.Name), ex);
                server.Stop();
                _dataServerStarted = false;
            }
        }

        /// <summary>
        /// Print counterpart of OnDataServerRestart, with the same failure handling.
        /// </summary>
        private void OnPrintServerRestart(Server server)
        {
            try
            {
                Log.Write(String.Format("Перезапуск сервера печати '{0}'", _appInst.Name));
                string lSettings = _appInst.Serialize();

                PrintingServiceWebClient lPrintService = new PrintingServiceWebClient("localhost", server.Port);
                lPrintService.Timeout = _waitServiceRespondTimeout;

                lPrintService.InitializeService(lSettings);
                Log.Write(String.Format("Сервер печати '{0}' перезапущен", _appInst.Name));
            }
            catch (Exception ex)
            {
                Log.Write(String.Format("Ошибка перезапуска сервера печати '{0}'. Сервер будет остановлен.", _appInst.Name), ex);
                server.Stop();
                _printServerStarted = false;
            }
        }



        /// <summary>
        /// Probes the data service with a 5 second timeout. A missing host gives false. An
        /// exception is stored as the current failure so the status methods can report it.
        /// </summary>
        private bool CheckDataServerConnection()
        {
            try
            {
                if (_dataServer == null)
                    return false;

                DataServiceWebClient lDataService = new DataServiceWebClient("localhost", _dataServer.Port);
                lDataService.Timeout = 5000;

                return lDataService.CheckConnection("");
            }
            catch (Exception ex)
            {
                _dataServerStatusException = ex;
                return false;
            }
            
        }

        /// <summary>
        /// Print counterpart of CheckDataServerConnection.
        /// </summary>
        private bool CheckPrintServerConnection()
        {
            try
            {
                if (_printServer == null)
                    return false;

                PrintingServiceWebClient lPrintService = new PrintingServiceWebClient("localhost", _printServer.Port);
                lPrintService.Timeout = 5000;

                return lPrintService.CheckConnection("");
            }
            catch (Exception ex)
            {
                _printServerStatusException = ex;
                return false;
            }
        }

        /// <summary>
        /// Starts the data server, creating the host on first use. It returns quietly when the
        /// settings yield no host or the host is already started. On failure the exception is
        /// recorded for GetDataServerStatus and rethrown. The finally block clears the changing
        /// flag on every path.
        /// </summary>
        public void StartDataServer()
        {
            try
            {
                lock (_lockDataStatusObject)
                {
                    // Clearing the old failure here means a status query during the start reports
                    // Changing, and afterwards the status reflects only this attempt.
                    _dataServerStatusChanging = true;
                    _dataServerStatusException = null;
                }

                if (_dataServer == null)
                {
                    // Null when the settings do not call for a local data server. The restart
                    // handler is attached once for each new host.
                    _dataServer = CreateDataServer(_appInst, _appSettings);
                    if (_dataServer != null)
                    {
                        _dataServer.OnServerRestart += OnDataServerRestart;
                    }
                    // A new host has not been started yet, whatever the flag held for the previous
                    // one.
                    _dataServerStarted = false;
                }

                if (_dataServer == null)
                    return;

                if (_dataServerStarted)
                    return;

                Log.Write(String.Format("Запуск сервера данных базы данных '{0}'", this.Instance.Name));

                // Web.config for the instance's data service folder is built from two source
                // folders: the DataService folder beside the program and the platform one.
                string lDataServicePath = Path.Combine(GetRelativeServerDir(), "DataService");
                string lPlatformDataServicePath = FolderInfo.GetPlatformDataServiceDir();
                string[] lServicesWeb = new string[] { lDataServicePath, lPlatformDataServicePath };

                WebConfigInitializer.Initialize(_appInst.Folders.DataServicePath, lServicesWeb, "Web.config");

                // учтем возможные обновления платформы с момента последнего запуска
                // app.config,exe, bin dll'ки

                string lSettings = _appInst.Serialize();  

                // The host must be running before the services can be reached over HTTP on its
                // port.
                _dataServer.Start();

                try
                {
                    // The data service receives the serialized instance first, then the update
                    // service on the same port receives it too.
                    DataServiceWebClient lDataService = new DataServiceWebClient("localhost", _dataServer.Port);
                    lDataService.Timeout = _waitServiceRespondTimeout;
                    lDataService.InitializeService(lSettings);

                    UpdateServiceWebClient lUpdateService = new UpdateServiceWebClient("localhost", _dataServer.Port);
                    lUpdateService.Timeout = _waitServiceRespondTimeout;
                    lUpdateService.InitializeService(lSettings);
                }
                catch
                {
                    // A failed data or update service initialisation stops the host so it is not
                    // left running uninitialised with the started flag still false.
                    _dataServer.Stop();
                    throw;
                }

                // Set only after both initializations succeed, so a failed start leaves the flag
                // false.
                _dataServerStarted = true;

                string lMsg = String.Format("Сервер данных базы данных '{0}' запущен", this.Instance.Name);
                Log.Write(lMsg);
                // Console output failures are ignored, since the log entry above is already
                // written.
                try
                {
                    Console.WriteLine(lMsg);
                }
                catch (Exception) { }
            }
            catch (Exception ex)
            {
                // Recorded so GetDataServerStatus reports Error after the rethrow.
                lock (_lockDataStatusObject)
                {
                    _dataServerStatusException = ex;
                    _dataServerStatusChanging = false;
                }
                throw;
            }
            finally
            {
                lock (_lockDataStatusObject)
                {
                    _dataServerStatusChanging = false;
                }
            }
        }

        /// <summary>
        /// Does nothing unless the host exists and was started. It asks the update service, then
        /// the data service, to dispose themselves; failures there are only logged, so the host is
        /// still stopped. The host is then dropped so the next start rebuilds it. Stopping records
        /// no exception.
        /// </summary>
        public void StopDataServer()
        {
            if (!_dataServerStarted)
                return;

            if (_dataServer == null)
                return;

            try
            {
                lock (_lockDataStatusObject)
                {
                    _dataServerStatusChanging = true;
                }
                // The update service is disposed before the data service, the reverse of the start
                // order.
                Log.Write(String.Format("Остановка сервера обновлений базы данных '{0}'", this.Instance.Name));
                try
                {
                    UpdateServiceWebClient lUpdateService = new UpdateServiceWebClient("localhost", _dataServer.Port);
                    lUpdateService.Timeout = _waitServiceRespondTimeout;
                    lUpdateService.DisposeService();
                }
                catch (Exception ex)
                {
                    Log.Write(String.Format("Ошибка остановки сервера обновлений базы данных '{0}'", this.Instance.Name), ex);
                }

                Log.Write(String.Format("Остановка сервера данных базы данных '{0}'", this.Instance.Name));
                try
                {
                    DataServiceWebClient lDataService = new DataServiceWebClient("localhost", _dataServer.Port);
                    lDataService.Timeout = _waitServiceRespondTimeout;
                    lDataService.DisposeService();
                }
                catch (Exception ex)
                {
                    Log.Write(String.Format("Ошибка остановки сервера данных базы данных '{0}'", this.Instance.Name), ex);
                }

                // Stopped even when the dispose calls above failed.
                _dataServer.Stop();
                _dataServer = null;
                _dataServerStarted = false;

                Log.Write(String.Format("Сервер данных базы данных '{0}' остановлен", this.Instance.Name));
            }
            finally
            {
                lock (_lockDataStatusObject)
                {
                    _dataServerStatusChanging = false;
                }
            }
        }

        /// <summary>
        /// Same sequence as StartDataServer for the print host, with two differences. Only the
        /// printing service is initialized, and the instance is serialized after the host starts.
        /// </summary>
        public void StartPrintServer()
        {
            try
            {
                lock (_lockPrintStatusObject)
                {
                    _printServerStatusChanging = true;
                    _printServerStatusException = null;
                }

                if (_printServer == null)
                {
                    _printServer = CreatePrintServer(_appInst, _appSettings);
                    if (_printServer != null)
                    {
                        _printServer.OnServerRestart += OnPrintServerRestart;
                    }
                    _printServerStarted = false;
                }

                if (_printServer == null)
                    return;

                if (_printServerStarted)
                    return;

                Log.Write(String.Format("Запуск сервера печати базы данных '{0}'", this.Instance.Name));

                // Same Web.config preparation as the data server, built from the PrintService
                // sources into the instance's print service folder.
                string lPrintServicePath = Path.Combine(GetRelativeServerDir(), "PrintService");
                string lPlatformPrintServicePath = FolderInfo.GetPlatformPrintServiceDir();
                string[] lServicesWeb = new string[] { lPrintServicePath, lPlatformPrintServicePath };

                WebConfigInitializer.Initialize(
                    _appInst.Folders.PrintServicePath,
                    lServicesWeb,
                    "Web.config"
                );

                _printServer.Start();

                try
                {
                    string lSettings = _appInst.Serialize();
                    PrintingServiceWebClient lPrintService = new PrintingServiceWebClient("localhost", _printServer.Port);
                    lPrintService.Timeout = _waitServiceRespondTimeout;
                    lPrintService.InitializeService(lSettings);
                }
                catch(Exception ex)
                {
                    // A failed initialization stops the host so it does not keep running while the
                    // started flag is false. The exception then reaches the outer handler, which
                    // records it.
                    _printServer.Stop();
                    throw ex;
                }

                _printServerStarted = true;

                Log.Write(String.Format("Сервер печати базы данных '{0}' запущен", this.Instance.Name)); 
            }
            catch(Exception ex)
            {
                lock (_lockPrintStatusObject)
                {
                    _printServerStatusChanging = false;
                    _printServerStatusException = ex;
                }
                throw;
            }
            finally
            {
                lock (_lockPrintStatusObject)
                {
                    _printServerStatusChanging = false;
                }
            }
        }

        /// <summary>
        /// Unlike StopDataServer, it sends no dispose call to the service and stops the host
        /// directly. The host is dropped so the next start rebuilds it.
        /// </summary>
        public void StopPrintServer()
        {
            if (!_printServerStarted)
                return;

            if (_printServer == null)
                return;

            try
            {
                lock (_lockPrintStatusObject)
                {
                    _printServerStatusChanging = true;
                }
                Log.Write(String.Format("Остановка сервера печати базы данных '{0}'", this.Instance.Name));
                _printServer.Stop();
                _printServer = null;
                Log.Write(String.Format("Сервер печати базы данных '{0}' остановлен", this.Instance.Name));
                _printServerStarted = false;
            }
            finally
            {
                lock (_lockPrintStatusObject)
                {
                    _printServerStatusChanging = false;
                }
            }
        }

        /// <summary>
        /// Process-wide cache for DefaultServerPath, guarded by its own lock.
        /// </summary>
        private static object _lockDefaultServerPath = new object();
        private static string _defaultServerPath;

        /// <summary>
        /// The directory two levels above the folder holding this assembly, computed on the first
        /// call and cached. Example: C:\a\b\c\bin\m.dll gives C:\a\b. It throws when the folder
        /// structure is too shallow.
        /// </summary>
        public static string DefaultServerPath
        {
            get
            {
                lock (_lockDefaultServerPath)
                {
                    if (!string.IsNullOrEmpty(_defaultServerPath))
                        return _defaultServerPath;

                    _defaultServerPath = Path.GetDirectoryName(new Uri(typeof(AppInstanceServerNode).Assembly.CodeBase).LocalPath);

                    DirectoryInfo lDllDirInfo = Directory.GetParent(_defaultServerPath);
                    if (lDllDirInfo == null)
                        throw new Exception("Неверная структура каталогов приложения.");

                    lDllDirInfo = lDllDirInfo.Parent;
                    if (lDllDirInfo == null)
                        throw new Exception("Неверная структура каталогов приложения.");

                    _defaultServerPath = lDllDirInfo.FullName;

                    return _defaultServerPath;
                }
            }
        }

        /// <summary>
        /// Returns null, meaning nothing to start, when there are no server settings,
        /// LocalServerMode is off or the data service is disabled. The host folder is the
        /// instance's data service folder, or the DataService folder under DefaultServerPath when
        /// the service is not in the instance folder.
        /// </summary>
        private static Server CreateDataServer(AppInstance ai, AppInstanceSettings settings)
        {
            if (!settings.HasServerSettings)
                return null;

            if (!settings.LocalServerMode)
                return null;

            if (!settings.ServerSettings.DataService.Enabled)
                return null;

            string lPath = ai.Folders.DataServicePath;

            if (!ai.Folders.IsDataServiceInCurrentFolder)
            {
                lPath = Path.Combine(DefaultServerPath, "DataService");
            }

            Server lServer = CreateServer(
                "Alnotor.MobileSMARTS.DataService.dll",
                "Сервер данных " + ai.Name,
                settings.ServerSettings.DataService.Port,
                "/MobileSMARTS",
                lPath,
                true);

            // Maps the host's Documents and Connections paths to the instance's main data and
            // connection folders.
            lServer.AddMappedPath("Documents", ai.Folders.MainDataFolder);
            lServer.AddMappedPath("Connections", ai.Folders.MainConnectionFolder);

            return lServer;
        }

        /// <summary>
        /// Like CreateDataServer, but gated on ServerMode and the print service. The host gets no
        /// mapped paths and is created with isData false.
        /// </summary>
        private static Server CreatePrintServer(AppInstance ai, AppInstanceSettings settings)
        {
            if (!settings.HasServerSettings)
                return null;

            if (!settings.ServerMode)
                return null;

            if (!settings.ServerSettings.PrintService.Enabled)
                return null;

            string lPath = ai.Folders.PrintServicePath;

            if (!ai.Folders.IsPrintServiceInCurrentFolder)
            {
                lPath = Path.Combine(DefaultServerPath, "PrintService");
            }

            Server lServer = CreateServer(
                "Alnotor.MobileSMARTS.PrintingService.dll",
                "Сервер печати " + ai.Name,
                settings.ServerSettings.PrintService.Port,
                "/MobileSMARTS",
                lPath,
                false);

            return lServer;
        }

        /// <summary>
        /// Returns the file's product version. If the file cannot be read or has no product
        /// version, this assembly's file version is used instead.
        /// </summary>
        private static string GetServiceDllVersionString(string dllFilePath)
        {
            string lRes = null;
            try
            {
                FileVersionInfo lVerInfo = FileVersionInfo.GetVersionInfo(dllFilePath);
                lRes = lVerInfo.ProductVersion;
            }
            catch
            {
            }

            if (string.IsNullOrEmpty(lRes))
            {
                lRes = AssemblyFileInfo.GetFileVersion(typeof(AppInstanceServerNode).Assembly, false);
            }

            return lRes; 
        }

        /// <summary>
        /// The version string comes from the service DLL in the host folder's bin subfolder.
        /// Example: host path D:\h\DataService with Alnotor.MobileSMARTS.DataService.dll reads
        /// D:\h\DataService\bin\Alnotor.MobileSMARTS.DataService.dll.
        /// </summary>
        private static Server CreateServer(string serviceDllName, string serverName, ushort port, string urlPath, string hostPath, bool isData)
        {
            string lVerString = GetServiceDllVersionString(Path.Combine(Path.Combine(hostPath, "bin"), serviceDllName));
            
            return new Server(
                port,
                serverName,
                urlPath,
                hostPath,
                lVerString,
                isData);
        }

        /// <summary>
        /// Builds the shared instance description, then overlays the live started state only for
        /// the servers it marks as enabled.
        /// </summary>
        public AppInstanceInfo CreateAppInstanceInfo(string serversBaseAddress)
        {
            AppInstanceInfo lRes = ManagerCoreBase.CreateAppInstanceInfo(this.Instance, this.InstanceSettings, serversBaseAddress);

            if (lRes.IsDataServerEnabled)
            {
                lRes.IsDataServerActive = this.IsDataServerStarted;
            }
            
            if (lRes.IsPrintServerEnabled)
            {
                lRes.IsPrintServerActive = this.IsPrintServerStarted;
            }

            // A description that cannot be loaded is skipped, so the info is still returned
            // without it.
            try
            {
                lRes.AppDescription = AppDescription.LoadFromFolder(_appInst.Folder);
            }
            catch
            {
            }

            return lRes;
        } 
    }    
}
