/*
 * Debounces file-system notifications for the list of databases and for each database's settings
 * file. Every watcher reports to OnFileEvent, which records only the latest file and change type
 * and restarts a one-shot timer. When no event has come for the delay, OnTimer passes that last
 * event to the handler on a thread-pool thread. _lock guards the watchers, the recorded event and
 * the disposed flag, and the handler is called outside the lock. StartAppsWatcher is called once,
 * UpdateWatchers whenever the instances change, and Dispose stops everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Alnotor.Infrastructure
{
    public delegate void AppsFilesChangedHandler(string fileName, WatcherChangeTypes changeType);

    /// <summary>
    /// Watches the list of registered databases and each database's settings file; after a change,
    /// once the files have stayed unchanged for the given delay, calls the handler once.
    /// </summary>
    public class AppsFilesMonitor : IDisposable
    {
        private readonly string _appsListPath;
        private readonly string _fileFilter;
        private readonly int _delay;
        private readonly object _lock = new object();
        /// <summary>
        /// Keys are full folder paths, compared without case.
        /// </summary>
        private readonly Dictionary<string, FileSystemWatcher> _instanceWatchers = new Dictionary<string, FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);
        private FileSystemWatcher _appsWatcher;
        private Timer _timer;
        private AppsFilesChangedHandler _onChanged;
        private string _lastFile;
        private WatcherChangeTypes _lastChange;
        private bool _disposed;

        /// <param name="appsListPath">The file (or folder) that lists the registered databases.</param>
        /// <param name="fileFilter">The file watched in each database's folder.</param>
        /// <param name="delay">Milliseconds of quiet before the handler is called.</param>
        public AppsFilesMonitor(string appsListPath, string fileFilter, int delay)
        {
            _appsListPath = appsListPath;
            _fileFilter = fileFilter;
            _delay = delay;
            // The timer is created stopped, and only OnFileEvent starts it.
            _timer = new Timer(OnTimer, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void SetOnChanged(AppsFilesChangedHandler onChanged)
        {
            _onChanged = onChanged;
        }

        /// <summary>Starts watching the list of databases (once).</summary>
        public void StartAppsWatcher()
        {
            lock (_lock)
            {
                // A second call, or a call after Dispose, does nothing.
                if (_disposed || _appsWatcher != null)
                    return;

                // A folder path is watched for every file in it. A file path is watched by its
                // name in the parent folder, which is created first because FileSystemWatcher
                // needs an existing directory.
                if (Directory.Exists(_appsListPath))
                {
                    _appsWatcher = CreateWatcher(_appsListPath, "*");
                }
                else
                {
                    string dir = Path.GetDirectoryName(_appsListPath);
                    // A bare file name with no folder part gets no watcher.
                    if (string.IsNullOrEmpty(dir))
                        return;
                    Directory.CreateDirectory(dir);
                    _appsWatcher = CreateWatcher(dir, Path.GetFileName(_appsListPath));
                }
            }
        }

        /// <summary>Watches the settings file in the folder of each of these databases, and no other.</summary>
        public void UpdateWatchers(IEnumerable<AppInstance> instances)
        {
            lock (_lock)
            {
                if (_disposed)
                    return;

                // Only existing folders are watched, and the set merges instances that share a
                // folder.
                var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (AppInstance instance in instances)
                {
                    if (!string.IsNullOrEmpty(instance.Folder) && Directory.Exists(instance.Folder))
                        folders.Add(Path.GetFullPath(instance.Folder));
                }

                // The keys are copied so entries can be removed while iterating.
                foreach (string folder in new List<string>(_instanceWatchers.Keys))
                {
                    if (!folders.Contains(folder))
                    {
                        _instanceWatchers[folder].Dispose();
                        _instanceWatchers.Remove(folder);
                    }
                }

                foreach (string folder in folders)
                {
                    if (!_instanceWatchers.ContainsKey(folder))
                        _instanceWatchers.Add(folder, CreateWatcher(folder, _fileFilter));
                }
            }
        }

        private FileSystemWatcher CreateWatcher(string dir, string filter)
        {
            var watcher = new FileSystemWatcher(dir, filter);
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size;
            watcher.Changed += OnFileEvent;
            watcher.Created += OnFileEvent;
            watcher.Deleted += OnFileEvent;
            watcher.Renamed += OnFileEvent;
            watcher.EnableRaisingEvents = true;
            return watcher;
        }

        private void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            lock (_lock)
            {
                if (_disposed)
                    return;
                _lastFile = e.FullPath;
                _lastChange = e.ChangeType;
                // Each event pushes the due time back. With a delay of 500 ms and events at 0, 300
                // and 600 ms, the handler runs once at about 1100 ms, with the event from 600 ms.
                _timer.Change(_delay, Timeout.Infinite);
            }
        }

        private void OnTimer(object state)
        {
            AppsFilesChangedHandler handler;
            string file;
            WatcherChangeTypes change;
            lock (_lock)
            {
                if (_disposed)
                    return;
                handler = _onChanged;
                file = _lastFile;
                change = _lastChange;
            }

            // Only the last event of a burst is reported, and the earlier file names are dropped.
            if (handler != null)
                handler(file, change);
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                    return;
                // The flag is set first, so later file events and timer callbacks return without
                // doing anything.
                _disposed = true;
                _timer.Dispose();
                if (_appsWatcher != null)
                    _appsWatcher.Dispose();
                foreach (FileSystemWatcher watcher in _instanceWatchers.Values)
                    watcher.Dispose();
                _instanceWatchers.Clear();
            }
        }
    }
}
