/*
 * Keeps the list of registered Mobile SMARTS databases, each paired with a node that runs its data
 * and print servers, and answers queries and start or stop requests for them. A file monitor
 * reports changes to settings.xml files, and each report triggers UpdateServers, which rebuilds
 * the list. Every access to _instances goes through _lockInstances. The _updatingInstances flag
 * lets status queries answer "update in progress" while a rebuild is running. Start and stop
 * requests are checked while the caller waits and then carried out on background threads, and
 * replies are serialized to XML strings.
 */
using System;
using System.IO;
using System.Threading;
using Alnotor.DataCollection.Xml;
using Alnotor.Infrastructure;

namespace Alnotor.MobileSMARTS.ManagerService
{
	public abstract class ManagerCoreBase : IDisposable
	{
		#region Constructors

		/// <summary>
		/// Nothing is loaded here; _instances stays empty until UpdateServers runs.
		/// </summary>
		public ManagerCoreBase()
		{
			_manager = new AppsManager();
		    _appsMonitor = new AppsFilesMonitor(_manager.GetAppInstancesListPath(), "settings.xml", 3000);
		    _appsMonitor.SetOnChanged(OnFileChanged);
	    }

	    ~ManagerCoreBase()
	    {
	        // Runs on the finalizer thread. Dispose sets its fields to null once they are
	        // released, so calling it a second time after an explicit Dispose does nothing.
	        Dispose();
	    }

	    private void OnFileChanged(string fileName, WatcherChangeTypes changeType)
	    {
	        // Any change reported by the monitor, whatever the file or change type, triggers a
	        // full rescan of all databases.
	        Log.Write("Обнаружено изменение конфигурационных файлов баз данных Mobile SMARTS.");
            UpdateServers();
	    }

        /// <summary>
        /// Server nodes are released under the lock, so an update or query in progress finishes
        /// first; the monitor is released outside the lock. Every exception is swallowed.
        /// </summary>
        public virtual void Dispose()
        {
            try
            {
                lock (_lockInstances)
                {
                    if (_instances != null)
                    {
                        _instances.Dispose();
                        _instances = null;
                    }
                }

                if (_appsMonitor != null)
                {
                    _appsMonitor.Dispose();
                    _appsMonitor = null;
                }
            }
            catch
            {
            }
        }
		#endregion

		#region Methods

        public abstract void Initialize();

        public abstract void Deinitialize();

        public static AppInstanceInfo CreateAppInstanceInfo(AppInstance Instance, AppInstanceSettings InstanceSettings, string serversBaseAddress)
        {
            AppInstanceInfo result = new AppInstanceInfo();

            result.Name = Instance.Name;
            result.Id = Instance.Id;
            result.Comment = Instance.Comment;
            result.AppId = Instance.AppId;
            result.AppName = Instance.AppName;
            result.AppComment = "";
            result.AppMode = InstanceSettings.Mode;
            result.IsDataServerActive = false;
            result.IsDataServerEnabled = false;
            result.DataServerUrl = "";
            result.DataServerPort = 0;

            Uri webManagerAddress = null;
            try
            {
                webManagerAddress = new Uri(serversBaseAddress);
                result.MSServerIp = webManagerAddress.DnsSafeHost;
            }
            catch
            {
            }

            if (InstanceSettings.HasServerSettings && InstanceSettings.ServerSettings.DataService.Enabled)
            {
                try
                {
                    // The UriBuilder is created before any result field is set, so a failure
                    // leaves the data server fields at their disabled defaults.
                    UriBuilder ub = new UriBuilder(webManagerAddress.Scheme, webManagerAddress.Host, InstanceSettings.ServerSettings.DataService.Port, "/MobileSMARTS/DataStorage.asmx");
                    result.IsDataServerEnabled = true;
                    result.DataServerUrl = ub.ToString();
                    result.DataServerPort = InstanceSettings.ServerSettings.DataService.Port;
                }
                catch
                { }
            }

            result.IsPrintServerActive = false;
            result.IsPrintServerEnabled = false;
            result.PrintServerUrl = "";
            result.PrintServerPort = 0;

            if (InstanceSettings.HasServerSettings && InstanceSettings.ServerSettings.PrintService.Enabled)
            {
                try
                {
                    UriBuilder ub = new UriBuilder(webManagerAddress.Scheme, webManagerAddress.Host, InstanceSettings.ServerSettings.PrintService.Port, "/MobileSMARTS/PrintingService.asmx");

                    result.PrintServerUrl = ub.ToString();
                    result.IsPrintServerEnabled = true;
                    result.PrintServerPort = InstanceSettings.ServerSettings.PrintService.Port;
                }
                catch { }
            }

            return result;
        }

        /// <summary>
        /// Returns at once with UpdateInProcess while a rebuild is running, without waiting for the
        /// lock. Otherwise an unknown id, or a database that is not in local server mode, becomes
        /// an Other status carrying the exception message. The status is always returned as XML,
        /// not as an exception.
        /// </summary>
        public virtual string GetDataServerStatus(string id)
        {
            WebServerStatus status = new WebServerStatus();

            if (_updatingInstances)
            {
                status.Code = WebServerStatus.StatusCode.UpdateInProcess;
            }
            else
            {
                try
                {
                    lock (_lockInstances)
                    {
                        AppInstanceServerNode node = _getInstanceNode(id);
                        status = node.GetDataServerStatus();
                    }
                }
                catch (Exception ex)
                {
                    status.Code = WebServerStatus.StatusCode.Other;
                    status.ErrDescription = ex.Message;
                    Log.Write("Ошибка определения статуса. ", ex);
                }
            }

            XmlSerializer xmlSer = new XmlSerializer();

            return xmlSer.Serialize(status);
        }

        /// <summary>
        /// Same flow as GetDataServerStatus, but for the print server.
        /// </summary>
        public virtual string GetPrintServerStatus(string id)
        {
            WebServerStatus status = new WebServerStatus();

            if (_updatingInstances)
            {
                status.Code = WebServerStatus.StatusCode.UpdateInProcess;
            }
            else
            {
                try
                {
                    lock (_lockInstances)
                    {
                        AppInstanceServerNode node = _getInstanceNode(id);
                        status = node.GetPrintServerStatus();
                    }
                }
                catch (Exception ex)
                {
                    status.Code = WebServerStatus.StatusCode.Other;
                    status.ErrDescription = ex.Message;
                    Log.Write("Ошибка определения статуса. ", ex);
                }
            }

            XmlSerializer xmlSer = new XmlSerializer();

            return xmlSer.Serialize(status);
        }

		public virtual string GetServerAppInstanceInfos(string serverAddress)
		{
		    lock (_lockInstances)
		        return AppsManager.SaveObjectToString(_instances.GetServerInstanceInfoList(serverAddress));
		}

		public virtual string GetAppInstanceInfoById(string serverAddress, string id)
		{
            lock (_lockInstances)
            {
                // An unknown id gives null rather than an exception.
                AppInstanceInfo info = _instances.GetInstanceInfoById(serverAddress, id);

                if (info == null)
                    return null;

                return AppsManager.SaveObjectToString(info);
            }
		}

        /// <summary>
        /// Throws for an unknown id and for a database that is not in local server mode. Every
        /// caller shown holds _lockInstances when it calls this.
        /// </summary>
        private AppInstanceServerNode _getInstanceNode(string id)
        {
            AppInstanceServerNode sio = _instances.FindById(id);

            if (sio == null)
                throw new Exception(string.Format("База данных с идентификатором {0} не найдена.", id));

            if (!sio.InstanceSettings.LocalServerMode)
                throw new Exception(string.Format("База данных '{0}' не находится в серверном режиме.", sio.Instance.Name));

            return sio;
        }


		/// <summary>
		/// Unlike _getInstanceNode, this does not require server mode. It returns the raw bytes of
		/// AppDescription.xml from the database folder and throws if the database or the file is
		/// missing.
		/// </summary>
		public virtual byte[] GetAppDescriptionFileById(string id)
		{
            lock (_lockInstances)
            {
                AppInstanceServerNode sio = _instances.FindById(id);

                if (sio == null)
                    throw new Exception(string.Format("База данных с идентификатором {0} не найдена.", id));

                string fileName = Path.Combine(sio.Instance.Folder, "AppDescription.xml");
                if (!File.Exists(fileName))
                    throw new Exception(string.Format("Файл описания базы данных с идентификатором {0} не найден.", id));

                return File.ReadAllBytes(fileName);
            }
		}

        /// <summary>
        /// Problems found while the caller waits (unknown id, data service disabled) are thrown to
        /// the caller, and a server that is already running makes this a no-op. The start itself
        /// runs on a background thread, so the method returns before the server is up; poll
        /// GetDataServerStatus to see the result.
        /// </summary>
        public virtual void StartDataServer(string id)
        {
            lock (_lockInstances)
            {
                AppInstanceServerNode serverNode = _getInstanceNode(id);

                if (!serverNode.InstanceSettings.HasServerSettings || !serverNode.InstanceSettings.ServerSettings.DataService.Enabled)
                    throw new Exception("База не использует сервер данных.");

                if (serverNode.IsDataServerStarted)
                    return;

                // The thread blocks until this method releases the lock. It then looks up the node
                // and repeats the checks, because _instances may have been rebuilt in between. Its
                // errors are only logged.
                new Thread(delegate(object obj)
                {
                    try
                    {
                        lock (_lockInstances)
                        {
                            serverNode = _getInstanceNode(id);
                            if (!serverNode.InstanceSettings.HasServerSettings || !serverNode.InstanceSettings.ServerSettings.DataService.Enabled)
                                throw new Exception("База не использует сервер данных.");

                            if (serverNode.IsDataServerStarted)
                                return;
                            serverNode.StartDataServer();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Ошибка запуска сервера данных. ", ex);
                    }
                })
                { IsBackground = true }
                    .Start();
            }
        }

        /// <summary>
        /// Same two-stage pattern as StartDataServer: checks while the caller waits, then the stop
        /// on a background thread after the checks are repeated.
        /// </summary>
        public virtual void StopDataServer(string id)
        {
            lock (_lockInstances)
            {
                AppInstanceServerNode serverNode = _getInstanceNode(id);

                if (!serverNode.InstanceSettings.HasServerSettings || !serverNode.InstanceSettings.ServerSettings.DataService.Enabled)
                    throw new Exception("База не использует сервер данных.");

                if (!serverNode.IsDataServerStarted)
                    return;

                new Thread(delegate(object obj)
                {
                    try
                    {
                        lock (_lockInstances)
                        {
                            serverNode = _getInstanceNode(id);
                            if (!serverNode.InstanceSettings.HasServerSettings || !serverNode.InstanceSettings.ServerSettings.DataService.Enabled)
                                throw new Exception("База не использует сервер данных.");

                            if (!serverNode.IsDataServerStarted)
                                return;

                            serverNode.StopDataServer();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Ошибка остановки сервера данных. ", ex);
                    }
                })
                { IsBackground = true }
                    .Start();
            }
        }

        /// <summary>
        /// Same two-stage pattern as StartDataServer, applied to the print service.
        /// </summary>
        public virtual void StartPrintServer(string id)
        {
            lock (_lockInstances)
            {
                AppInstanceServerNode serverNode = _getInstanceNode(id);

                if (!serverNode.InstanceSettings.HasServerSettings || !serverNode.InstanceSettings.ServerSettings.PrintService.Enabled)
                    throw new Exception("База не использует сервер печати.");

                if (serverNode.IsPrintServerStarted)
                    return;

                new Thread(delegate(object obj)
                {
                    try
                    {
                        lock (_lockInstances)
                        {
                            serverNode = _getInstanceNode(id);
                            if (!serverNode.InstanceSettings.HasServerSettings || !serverNode.InstanceSettings.ServerSettings.PrintService.Enabled)
                                throw new Exception("База не использует сервер печати.");

                            if (serverNode.IsPrintServerStarted)
                                return;
                            serverNode.StartPrintServer();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Ошибка запуска сервера печати. ", ex);
                    }
                })
                { IsBackground = true }
                    .Start();
            }
        }

        /// <summary>
        /// Same two-stage pattern as StopDataServer, applied to the print service.
        /// </summary>
        public virtual void StopPrintServer(string id)
        {
            lock (_lockInstances)
            {
                AppInstanceServerNode serverNode = _getInstanceNode(id);

                if (!serverNode.InstanceSettings.HasServerSettings || !serverNode.InstanceSettings.ServerSettings.PrintService.Enabled)
                    throw new Exception("База не использует сервер печати.");

                if (!serverNode.IsPrintServerStarted)
                    return;

                new Thread(delegate(object obj)
                {
                    try
                    {
                        lock (_lockInstances)
                        {
                            serverNode = _getInstanceNode(id);
                            if (!serverNode.InstanceSettings.HasServerSettings || !serverNode.InstanceSettings.ServerSettings.PrintService.Enabled)
                                throw new Exception("База не использует сервер печати.");

                            if (!serverNode.IsPrintServerStarted)
                                return;

                            serverNode.StopPrintServer();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Ошибка остановки сервера печати. ", ex);
                    }
                })
                { IsBackground = true }
                    .Start();
            }
        }
		#endregion

		#region Instances

		/// <summary>
		/// The whole rebuild holds _lockInstances, so queries and start or stop requests wait for
		/// it, except the status methods, which see the flag instead. Databases no longer
		/// registered are removed first; the rest are then added or updated in parallel on the
		/// thread pool. The work items do not take the lock themselves and run under the lock held
		/// by this thread.
		/// </summary>
		protected virtual void UpdateServers()
		{
		    lock(_lockInstances)
		        try
		        {
		            _updatingInstances = true;
		            _appsMonitor.StartAppsWatcher();

                    AppInstanceCollection appInstances = _manager.GetAppInstances(true);

                    RemoveAbsentAppInstances(appInstances);

		            // One event per database; with zero databases the array is empty and both
		            // loops are skipped.
		            var arrWait = new AutoResetEvent[appInstances.Count];

		            WaitCallback threadMeth = null;
		            for (int i = 0; i < appInstances.Count; i++)
		            {
		                arrWait[i] = new AutoResetEvent(false);
                        // One delegate is shared by all work items. Each item receives its index
                        // as state instead of capturing the loop variable i, which would already
                        // have moved on by the time the item runs.
                        if (threadMeth == null)
                            threadMeth = delegate(object obj)
                                             {
                                                 int index = (int)obj;
                                                 try
                                                 {
                                                     UpdateAppInstance(appInstances[index]);
                                                 }
                                                 finally
                                                 {
                                                     // The event is set in finally, so the wait below
                                                     // returns even if updating this database throws.
                                                     arrWait[index].Set();
                                                 }
                                             };
                        ThreadPool.QueueUserWorkItem(threadMeth, i);
                    }
                    // Waits for every update in array order, closing each event once it has fired.
                    foreach (AutoResetEvent wait in arrWait)
                    {
                        wait.WaitOne();
                        wait.Close();
                    }


                    // Watchers are refreshed from the new list only after every update has
                    // finished; if an exception occurs earlier, this step is skipped.
                    _appsMonitor.UpdateWatchers(appInstances);
		        }
		        catch (Exception ex)
		        {
		            Log.Write("Ошибка обновления установленных баз данных Mobile SMARTS.", ex);
		        }
                finally
                {
                    _updatingInstances = false;
                }
		}

		protected virtual void StopServers()
		{
		    lock (_lockInstances)
		    {
		        try
		        {
		            // Errors while clearing are logged, not thrown.
		            _instances.Clear();
		        }
		        catch (Exception ex)
		        {
                    Log.Write("Ошибка остановки серверов.", ex);
		        }
		    }
		}

        private void AddInstanceNode(AppInstance inst)
        {
            try
            {
                Log.Write(string.Format("Найдена новая база данных Mobile SMARTS '{0}'", inst.Name));
                // Servers start right away only for nodes that have them. A failure is logged so
                // that one faulty database does not stop the others from being added.
                AppInstanceServerNode serverNode = _instances.Add(inst);
                if (serverNode.HasServer)
                    serverNode.StartServers();
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Ошибка добавления новой базы данных Mobile SMARTS '{0}'", inst.Name), ex);
            }
        }

		private void UpdateAppInstance(AppInstance inst)
		{
            // Ids not yet in the list are added as new nodes; known ids are updated in place.
            AppInstanceServerNode sio = _instances.FindById(inst.Id);
            if (sio == null)
            {
                AddInstanceNode(inst);
                return;
            }

		    Log.Write(string.Format("Обновляются сведения о базе '{0}'", inst.Name));
            sio.UpdateByNewInstance(inst);
		}

        private void RemoveAbsentAppInstances(AppInstanceCollection currentInstances)
        {
            // The index advances only when a node is kept, because RemoveAt shifts later nodes
            // down. Example: with [A, B, C] and B gone, i = 1 removes B, C moves to index 1, and C
            // is checked next without incrementing i.
            for (int i = 0; i < _instances.Count;)
            {
                AppInstanceServerNode node = _instances.Get(i);

                AppInstance inst = currentInstances.FindById(node.Instance.Id);
                if (inst == null)
                {
                    Log.Write(string.Format("База данных '{0}' разрегистрированна или удалена.", node.Instance.Name));
                    _instances.RemoveAt(i);
                }
                else
                {
                    ++i;
                }
            }
        }

	    #endregion

		#region Variables

        /// <summary>
        /// Matches the prefix of the service paths built in CreateAppInstanceInfo.
        /// </summary>
        public const string RELATIVE_SERVER_PATH = "/MobileSMARTS";

	    protected AppsManager _manager;

		/// <summary>
		/// Guards _instances. While UpdateServers holds it, its thread-pool items also work on
		/// _instances.
		/// </summary>
		private object _lockInstances = new object();

		private AppInstanceServerNodeList _instances = new AppInstanceServerNodeList();

	    /// <summary>
	    /// Written only by UpdateServers while it holds the lock; read without the lock by the
	    /// status methods.
	    /// </summary>
	    private bool _updatingInstances;

	    /// <summary>
	    /// Watches the database list folder for settings.xml changes and calls OnFileChanged;
	    /// UpdateServers restarts it and refreshes its watchers.
	    /// </summary>
	    private AppsFilesMonitor _appsMonitor;
		#endregion
	}
}
