/*
 * Keeps one process-wide manager instance and drives its start and stop. Initialize runs
 * UpdateServers on a background thread, Deinitialize calls StopServers synchronously, and a shared
 * flag under one lock lets each happen only once per cycle.
 */
using System.Threading;
using Alnotor.Infrastructure;

namespace Alnotor.MobileSMARTS.ManagerService
{
    public class ManagerCore : ManagerCoreBase
	{
        private static object _lockInstance = new object();
	    private static ManagerCore _instance = null;

        private bool _initialized;
        private AppsManager _appsManager;
        private Thread _initializationThread;
        private readonly object _lockInitialization = new object();

        private ManagerCore()
		{
            _appsManager = new AppsManager();
		}

        ~ManagerCore()
        {
            Dispose();
        }

        public static ManagerCore Instance
        {
            get
            {
                // The lock ensures that concurrent first reads create only one instance; every
                // later read still takes the lock.
                lock (_lockInstance)
                {
                    if (_instance == null)
                        _instance = new ManagerCore();
                    return _instance;
                }
            }
        }

		public override void Initialize()
		{
            lock (_lockInitialization)
            {
                if (_initialized)
                    return;
                // Initialize returns as soon as the thread starts, so the flag is already true
                // while UpdateServers may still be running.
                _initializationThread = new Thread(() =>
                                                       {
                                                           UpdateServers();
                                                       });
                // A background thread does not keep the process alive at shutdown.
                _initializationThread.IsBackground = true;
                _initializationThread.Start();
                _initialized = true;
            }
		}

	    public override void Deinitialize()
	    {
            lock (_lockInitialization)
            {
                if (!_initialized)
                    return;

                StopServers();

                // Clearing the flag lets a later Initialize start a fresh thread.
                _initialized = false;
            }
	    }
    }
}
