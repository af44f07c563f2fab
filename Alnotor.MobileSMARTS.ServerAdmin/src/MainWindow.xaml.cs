/*
 * Shows the local server and its app instances as a tree and lets the user start, stop and restart
 * the Windows service, edit and apply main and per-app settings, and control each app's data and
 * print services. The window is its own DataContext, so the XAML binds directly to its properties,
 * and each change is announced by raising PropertyChanged by name. Slow work runs on one
 * background worker kept in _pendingThread, and NoPendingOperation is false while that worker
 * runs. Results, cursor resets and errors are passed back to the UI thread with Dispatcher.Invoke.
 * Errors are logged and shown through CurrentError, while the apply handlers save first and then
 * offer a restart only if the Windows service is started.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Collections.ObjectModel;

using Alnotor.MobileSMARTS.ServerAdmin.ServerTree;
using System.Windows;
using Alnotor.Infrastructure;
using System.ServiceProcess;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace Alnotor.MobileSMARTS.ServerAdmin
{
    /// <summary>
    /// Service state as reported by LocalServerManager.WinServiceStatus. MainServerServiceStarted
    /// tests for Started, MainServerServiceStartReady tests for Stoped, and the apply handlers
    /// offer a restart only when the state is Started.
    /// </summary>
    public enum LocalServerStatus
    {
        NotInstalled,
        Stoped,
        Started,
        WebServiceError
    }

    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Property names are passed as strings, so renaming a property without renaming its string
        /// here leaves its bindings reading a stale value.
        /// </summary>
        void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Holds the last error text only: each StdCatch call, and a failed status read in
        /// WinServiceStatus, replaces it rather than appending to it.
        /// </summary>
        string _currentError = "";
        /// <summary>
        /// One manager serves every service start and stop, every status read and the app listing
        /// in this window.
        /// </summary>
        LocalServerManager _serverManager;



        public MainWindow()
        {
            _serverManager = new LocalServerManager();

            // InitializeComponent must run before the editors are added, because it is what
            // creates SelectedEditorPanel.
            InitializeComponent();

            // Both editors are created once, receive this window, and stay in the panel for the
            // window's lifetime; this constructor only adds them.
            _mainServerEditor = new MainServerEditor(this);
            SelectedEditorPanel.Children.Add(_mainServerEditor);
            _appInstanceEditor = new AppInstanceEditor(this);
            SelectedEditorPanel.Children.Add(_appInstanceEditor);
        }





        /// <summary>
        /// Dirty flag for the main server settings. It is set true by OnMainServerSourceUpdated and
        /// false after a save. The setter also raises ServerSettings so that bindings read
        /// MainServerSettings.Current again.
        /// </summary>
        public bool MainServerParametersUpdated
        {
            set
            {
                _mainServerParametersUpdated = value;
                OnPropertyChanged("MainServerParametersUpdated");
                OnPropertyChanged("ServerSettings");
            }
            get { return _mainServerParametersUpdated; }
        }


        


        /// <summary>
        /// When Enter is pressed, the text box's current Text is written to its bound source at
        /// once instead of waiting for the binding's own update trigger. Other keys, and text boxes
        /// whose Text has no binding (GetBindingExpression returns null), are ignored.
        /// </summary>
        void TextBox_KeyEnterUpdate(object sender,KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                TextBox tBox = (TextBox)sender;
                DependencyProperty prop = TextBox.TextProperty;
                BindingExpression binding = BindingOperations.GetBindingExpression(tBox, prop);
                if (binding != null) { binding.UpdateSource(); }
            }
        }

        /// <summary>
        /// WPF raises SourceUpdated only for bindings that have NotifyOnSourceUpdated set, so only
        /// those controls mark the main settings as changed.
        /// </summary>
        public void OnMainServerSourceUpdated(object sender, DataTransferEventArgs args)
        {
            MainServerParametersUpdated = true;
        }

        /// <summary>
        /// This marks the selected app as changed, but the SelectedAppSettingsChanged setter does
        /// nothing when no app node is selected.
        /// </summary>
        public void OnChildServerSourceUpdated(object sender, DataTransferEventArgs args)
        {
            SelectedAppSettingsChanged = true;
        }

        /// <summary>
        /// MainServerSettings.Current is read on each access, so raising ServerSettings makes
        /// bindings pick up whatever it holds at that moment.
        /// </summary>
        public MainServerSettings ServerSettings { get { return MainServerSettings.Current; } }

        

        /// <summary>
        /// Tree source that holds at most one root node. It stays null until the first load
        /// installs a tree.
        /// </summary>
        ObservableCollection<MainServerTreeNode> _localServer;
        public ObservableCollection<MainServerTreeNode> LocalServer { get { return _localServer; } }

        /// <summary>
        /// Runs on the UI thread. The first load adds the root node; later loads replace index 0,
        /// so the collection never grows past one item. Selecting the new root raises
        /// SelectedItemChanged, which makes MainServerSelected true after each reload.
        /// </summary>
        void UpdateServerTree(MainServerTreeNode newTree)
        {
            try
            {
                if (_localServer == null) { _localServer = new ObservableCollection<MainServerTreeNode>(); }
                if (_localServer.Count == 0)
                {
                    _localServer.Add(newTree);
                }
                else
                {
                    _localServer[0] = newTree;
                }

                // This must be raised because the collection may have only just been created, and
                // until now the binding saw null.
                OnPropertyChanged("LocalServer");

                // Item containers are generated by the TreeView after the collection changes, so
                // this call can return null; in that case nothing is selected.
                TreeViewItem tvMainItem = TreeViewServers.ItemContainerGenerator.ContainerFromItem(newTree) as TreeViewItem;
                if (tvMainItem != null) { tvMainItem.IsSelected = true; }
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }

        /// <summary>
        /// Reads the app list and builds a new root node with one child per AppInstance, then
        /// installs it on the UI thread. It runs on the reload worker, or with inThread false on
        /// the caller's thread, which can be a service worker.
        /// </summary>
        void UpdateServerTreeInternal()
        {
            try
            {
                MainServerTreeNode mainServer = new MainServerTreeNode();
                mainServer.DisplayString = "Сервер Mobile SMARTS";

                AppInstanceCollection insts = _serverManager.GetServerApps();                
                mainServer.Servers.Clear();
                foreach (AppInstance s in insts)
                {
                    mainServer.Servers.Add(new ServerAppTreeNode(s));
                }

                // Invoke blocks this thread until UpdateServerTree has run on the UI thread, so
                // the finally block clears the pending flag only after the tree is installed.
                if (!this.Dispatcher.CheckAccess())
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        UpdateServerTree(mainServer);
                    }));
                }
                else
                {
                    UpdateServerTree(mainServer);
                }
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
            finally
            {
                // Because this is in finally, the pending flag is cleared even when GetServerApps
                // throws. On service workers it is set true here, and then again in their own
                // finally.
                NoPendingOperation = true;
            }           
        }

        /// <summary>
        /// With inThread true, the reload starts in the background unless the previous worker is
        /// still alive; in that case the request is dropped, not queued. With inThread false, the
        /// reload runs synchronously, which is how service workers reload the tree within their own
        /// operation.
        /// </summary>
        void UpdateServerTree(bool inThread = true)
        {
            if (inThread == true)
            {
                // Join(0) returns at once and is true only if the thread has already finished.
                if (_pendingThread != null && !_pendingThread.Join(0))
                {
                    //если предыдущий поток ещё жив
                    return;
                }
                NoPendingOperation = false;
                _pendingThread = new Thread(() => { UpdateServerTreeInternal(); });
                // A background thread does not keep the process running, so closing the window
                // does not wait for an unfinished load.
                _pendingThread.IsBackground = true;
                _pendingThread.Start();
            }
            else
            {
                UpdateServerTreeInternal();
            }
        }

        

        /// <summary>
        /// The last worker started by a reload, or by a start, stop or restart of the service. Each
        /// of those paths checks it with Join(0) and starts no new worker while it is alive.
        /// </summary>
        Thread _pendingThread;

        #region управление состоянием окна
        bool _noPendingOperation = true;

        /// <summary>
        /// The setter switches to the UI thread when called from a worker. Invoke blocks until the
        /// field and the notification have been updated there.
        /// </summary>
        public bool NoPendingOperation
        {
            get
            {
                return _noPendingOperation;
            }
            set
            {
                if (!this.Dispatcher.CheckAccess())
                {
                    this.Dispatcher.Invoke((Action)delegate()
                    {
                        _noPendingOperation = value;
                        OnPropertyChanged("NoPendingOperation");  
                    });
                    
                }
                else
                {
                    _noPendingOperation = value;
                    OnPropertyChanged("NoPendingOperation");
                }
            }
        }

        /// <summary>
        /// Bindings read this after the service workers raise it. A failed read does not throw into
        /// the binding: it puts the exception text into CurrentError and returns a fixed fallback
        /// text.
        /// </summary>
        public string WinServiceStatus
        {
            get
            {
                try
                {
                    return _serverManager.WinServiceStatusDescription;
                }
                catch (Exception ex)
                {
                    CurrentError = ex.Message;
                    return "ошибка определения статуса";                    
                }

            }
        }

        /// <summary>
        /// Computed on every read, so it only refreshes when TreeViewServers_SelectedItemChanged
        /// raises it.
        /// </summary>
        public bool MainServerSelected
        {
            get
            {
                MainServerTreeNode nodeSelected = TreeViewServers.SelectedItem as MainServerTreeNode;
                return nodeSelected != null;
            }
        }

        /// <summary>
        /// True only when the selected item is an app node; it is false for the root and when
        /// nothing is selected.
        /// </summary>
        public bool ChildServerSelected
        {
            get
            {
                ServerAppTreeNode nodeSelected = TreeViewServers.SelectedItem as ServerAppTreeNode;
                return nodeSelected != null;
            }
        }

        /// <summary>
        /// An exception counts as not started. For example, NotInstalled, WebServiceError or a
        /// failed read make both this property and MainServerServiceStartReady false.
        /// </summary>
        public bool MainServerServiceStarted
        {
            get
            {
                try
                {
                    return _serverManager.WinServiceStatus == LocalServerStatus.Started;
                }
                catch { return false; }
                
            }
        }

        /// <summary>
        /// True only for Stoped, so a service that is not installed, or whose state cannot be read,
        /// is not reported as ready to start.
        /// </summary>
        public bool MainServerServiceStartReady
        {
            get
            {
                try
                {
                    return _serverManager.WinServiceStatus == LocalServerStatus.Stoped;
                }
                catch { return false; }
            }
        }

        #endregion
        #region обработчик ошибки
        /// <summary>
        /// Logs the exception and shows the preamble followed by the exception message, switching
        /// to the UI thread when needed. The two parts are joined with no separator, so preamble
        /// "A: " and message "B" give "A: B".
        /// </summary>
        void StdCatch(string preambleStr,Exception ex)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke((Action)delegate()
                {
                    Log.Write(preambleStr, ex);
                    CurrentError = preambleStr + ex.Message;
                });

            }
            else
            {
                Log.Write(preambleStr, ex);
                CurrentError = preambleStr + ex.Message;
            }   
        }

        /// <summary>
        /// Used by every handler and worker in this window. The text shown is just ex.Message, and
        /// it is assigned on the UI thread because Invoke runs it there.
        /// </summary>
        void StdCatch( Exception ex)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke((Action)delegate()
                {
                    Log.Write(ex);
                    CurrentError = ex.Message;
                });

            }
            else
            {
                Log.Write(ex);
                CurrentError = ex.Message;
            }            
        }

        /// <summary>
        /// Unlike NoPendingOperation, this setter does no thread switch; StdCatch switches to the
        /// UI thread itself before assigning.
        /// </summary>
        public string CurrentError
        {
            get { return _currentError; }
            set
            {
                _currentError = value;
                
                OnPropertyChanged("CurrentError");
            }
        }
        #endregion
        #region Заполнение интерфеса данными


        /// <summary>
        /// Bindings to this window's properties resolve only once DataContext is set here. The
        /// first load then runs in the background, so the tree stays empty until that load
        /// finishes.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = this;
            UpdateServerTree(true);
        }

        MainServerEditor _mainServerEditor;
        AppInstanceEditor _appInstanceEditor;

        /// <summary>
        /// Runs on each selection change and raises both selection flags. For an app node it also
        /// subscribes to that node's changes, raises the app properties and passes the stored
        /// impersonation passwords to the app editor.
        /// </summary>
        private void TreeViewServers_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            OnPropertyChanged("MainServerSelected");
            OnPropertyChanged("ChildServerSelected");

            if ((sender as TreeView).SelectedItem is ServerAppTreeNode)
            {
                ServerAppTreeNode selectedNode = (sender as TreeView).SelectedItem as ServerAppTreeNode;
                // Removing the handler before adding it keeps a reselected node from being
                // subscribed twice; removing a handler that is not attached has no effect. Nodes
                // selected earlier stay subscribed.
                selectedNode.PropertyChanged -= node_PropertyChanged;
                selectedNode.PropertyChanged += node_PropertyChanged;
                OnPropertyChanged("SelectedAppTreeNode");
                OnPropertyChanged("SelectedAppHasDataServer");
                OnPropertyChanged("SelectedAppHasPrintServer");

                // The editor gets both passwords through these calls on every app selection, not
                // through the notifications raised above.
                _appInstanceEditor.InitDataServicePassword(SelectedAppTreeNode.DataConfig.ImpersonatePassword);
                _appInstanceEditor.InitPrintServicePassword(SelectedAppTreeNode.PrintConfig.ImpersonatePassword);
            }
        }

        /// <summary>
        /// Whichever node sends the change, this raises SelectedAppTreeNode, so bindings read the
        /// currently selected node again.
        /// </summary>
        void node_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("SelectedAppTreeNode");
        }
        #endregion

        #region Дёргаем севис
        /// <summary>
        /// Sets the wait cursor and returns if a worker is still alive. Otherwise a worker starts
        /// the service and reloads the tree on its own thread, then resets the cursor, raises the
        /// three status properties on the UI thread and clears the pending flag.
        /// </summary>
        public void ButtonStartWinService_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                if (_pendingThread != null && !_pendingThread.Join(0))
                {
                    return;
                }
                NoPendingOperation = false;
                _pendingThread = new Thread(() =>
                {
                    try
                    {

                        _serverManager.StartWinService();

                        // Passing false reloads the tree on this worker, after the start has
                        // finished, and starts no second thread.
                        UpdateServerTree(false);

                    }
                    catch (Exception ex)
                    {
                        StdCatch(ex);
                    }
                    finally
                    {
                        // The cursor and the binding notifications must change on the UI thread.
                        // Invoke waits for that, and only then is the pending flag cleared.
                        this.Dispatcher.Invoke((Action)delegate()
                        {
                            Mouse.OverrideCursor = null;
                            OnPropertyChanged("MainServerServiceStartReady");
                            OnPropertyChanged("MainServerServiceStarted");
                            OnPropertyChanged("WinServiceStatus");
                        });

                        NoPendingOperation = true;
                    }

                });
                _pendingThread.IsBackground = true;
                _pendingThread.Start();
            }
            catch (Exception ex)
            {
                // Catches failures in starting the thread itself; failures inside the worker are
                // handled by the worker's own catch.
                StdCatch(ex);
            }

        }

        /// <summary>
        /// Same flow as the start handler but calls StopWinService; if the stop throws, the tree
        /// reload is skipped and only the status properties are raised again.
        /// </summary>
        public void ButtonStopWinService_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                if (_pendingThread != null && !_pendingThread.Join(0))
                {
                    return;
                }
                NoPendingOperation = false;
                _pendingThread = new Thread(() =>
                {
                    try
                    {

                        _serverManager.StopWinService();

                        UpdateServerTree(false);

                    }
                    catch (Exception ex)
                    {
                        StdCatch(ex);
                    }
                    finally
                    {
                        this.Dispatcher.Invoke((Action)delegate()
                        {
                            Mouse.OverrideCursor = null;
                            OnPropertyChanged("MainServerServiceStartReady");
                            OnPropertyChanged("MainServerServiceStarted");
                            OnPropertyChanged("WinServiceStatus");
                        });

                        NoPendingOperation = true;
                    }

                });
                _pendingThread.IsBackground = true;
                _pendingThread.Start();
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }


        /// <summary>
        /// Stop and start run on a single worker. NoPendingOperation is set false before the alive
        /// check, and if a worker is running, that worker sets it back to true when it finishes.
        /// </summary>
        public void ButtonRestartWinService_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;



            NoPendingOperation = false;
            if (_pendingThread != null && !_pendingThread.Join(0))
            {
                return;
            }
            _pendingThread = new Thread(() =>
            {
                try
                {

                    // If the stop throws, the start is never reached, and control goes straight to
                    // the catch and then the finally.
                    _serverManager.StopWinService();
                    _serverManager.StartWinService();

                }
                catch (Exception ex)
                {
                    StdCatch(ex);
                }
                finally
                {
                    // The tree and the service's state are read again whether the start succeeded
                    // or not: the stop before it may have changed them.
                    UpdateServerTree(false);

                    this.Dispatcher.Invoke((Action)delegate()
                    {
                        Mouse.OverrideCursor = null;
                        OnPropertyChanged("MainServerServiceStartReady");
                        OnPropertyChanged("MainServerServiceStarted");
                        OnPropertyChanged("WinServiceStatus");
                    });

                    NoPendingOperation = true;
                }

            });
            _pendingThread.IsBackground = true;
            _pendingThread.Start();


        }

        /// <summary>
        /// Saves the settings, clears the dirty flag and updates the web service reference, then
        /// offers a restart only if the service is Started. The restart runs synchronously on the
        /// UI thread. The finally block resets the cursor on every path, the early returns
        /// included.
        /// </summary>
        public void ButtonApplyMainServerSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MainServerSettings.Current.Save();
                MainServerParametersUpdated = false;

                // Runs after the save and before the status check, so it happens even when the
                // service is stopped or not installed.
                _serverManager.UpdateWebServiceReference();

                if (_serverManager.WinServiceStatus != LocalServerStatus.Started)
                {
                    return;
                }

                if (MessageBox.Show("Изменения вступят только после перезапуска службы. Перезапустить службу?",
                    "Изменение параметров службы.", MessageBoxButton.YesNo, MessageBoxImage.Question)
                    == MessageBoxResult.No)
                {
                    return;
                }

                Mouse.OverrideCursor = Cursors.Wait;

                _serverManager.StopWinService();
                _serverManager.StartWinService();

            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Saves the selected app's settings and clears its dirty flag. If the Windows service is
        /// started and the app has a data or print server, one question covers both, and each
        /// server the app has is then stopped and started synchronously.
        /// </summary>
        public void ButtonApllyAppSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                // With no app selected, nothing is saved and the dirty flag is left as it is.
                if (SelectedAppTreeNode == null) { return; }
                SelectedAppTreeNode.SaveSettings();

                SelectedAppSettingsChanged = false;

                if (_serverManager.WinServiceStatus != LocalServerStatus.Started)
                {
                    return;
                }

                // For example, an app in local server mode with its print service disabled gets
                // the question, but only its data service is restarted.
                if (SelectedAppHasDataServer || SelectedAppHasPrintServer)
                {
                    if (MessageBox.Show("Изменения вступят в силу только при перезапуске серверов. Перезапустить серверы сейчас?",
                        "Перезапуск серверов", MessageBoxButton.YesNo, MessageBoxImage.Question)
                        == MessageBoxResult.Yes)
                    {
                        if (SelectedAppHasDataServer)
                        {
                            _serverManager.StopDataService(SelectedAppTreeNode.Instance);
                            _serverManager.StartDataService(SelectedAppTreeNode.Instance);
                        }

                        if (SelectedAppHasPrintServer)
                        {
                            _serverManager.StopPrintService(SelectedAppTreeNode.Instance);
                            _serverManager.StartPrintService(SelectedAppTreeNode.Instance);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }

        /// <summary>
        /// After confirmation, binds the app's data service to its database folder. A restart is
        /// offered only if the app has a data server and the Windows service is started.
        /// SelectedAppTreeNode is raised even when the restart is declined, but not when the bind
        /// throws.
        /// </summary>
        public void ButtonMoveDataServiceToInstanceFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedAppTreeNode == null) { return; }

                if (MessageBox.Show("Перенести сервер данных Mobile SMARTS в папку базы данных?",
                        "Перенос сервера данных", MessageBoxButton.YesNo, MessageBoxImage.Question)
                        != MessageBoxResult.Yes)
                {
                    return;
                }

                SelectedAppTreeNode.Instance.BindDataServiceToDBFolder();

                if (SelectedAppHasDataServer
                        && MainServerServiceStarted
                        )
                {

                    if (MessageBox.Show("Изменения вступят в силу только при перезапуске сервера. Перезапустить сервер сейчас?",
                        "Перезапуск сервера", MessageBoxButton.YesNo, MessageBoxImage.Question)
                        == MessageBoxResult.Yes)
                    {
                        _serverManager.StopDataService(SelectedAppTreeNode.Instance);
                        _serverManager.StartDataService(SelectedAppTreeNode.Instance);
                    }
                }

                OnPropertyChanged("SelectedAppTreeNode");
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }

        /// <summary>
        /// The reverse of the move above: after confirmation the data service is unbound from the
        /// database folder, and the restart offer and the final notification follow the same rules.
        /// </summary>
        public void ButtonUnbindDataServiceDBFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                if (SelectedAppTreeNode == null) { return; }

                if (MessageBox.Show("Прекратить использование сервера данных в папке базы?",
                            "Отмена использования сервера в папке базы", MessageBoxButton.YesNo, MessageBoxImage.Question)
                            != MessageBoxResult.Yes)
                {
                    return;
                }

                SelectedAppTreeNode.Instance.UnbindDataServiceFromDBFolder();

                if (SelectedAppHasDataServer
                        && MainServerServiceStarted
                        )
                {

                    if (MessageBox.Show("Изменения вступят в силу только при перезапуске сервера. Перезапустить сервер сейчас?",
                        "Перезапуск сервера", MessageBoxButton.YesNo, MessageBoxImage.Question)
                        == MessageBoxResult.Yes)
                    {
                        _serverManager.StopDataService(SelectedAppTreeNode.Instance);
                        _serverManager.StartDataService(SelectedAppTreeNode.Instance);
                    }
                }

                OnPropertyChanged("SelectedAppTreeNode");
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }


        /// <summary>
        /// The print service version of the data service move. The restart is offered only when the
        /// app has an enabled print service and the Windows service is started.
        /// </summary>
        public void ButtonMovePrintServiceToInstanceFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedAppTreeNode == null) { return; }

                if (MessageBox.Show("Перенести сервер печати Mobile SMARTS в папку базы данных?",
                        "Перенос сервера печати", MessageBoxButton.YesNo, MessageBoxImage.Question)
                        != MessageBoxResult.Yes)
                {
                    return;
                }

                SelectedAppTreeNode.Instance.BindPrintServiceToDBFolder();

                if (SelectedAppHasPrintServer
                        && MainServerServiceStarted
                        )
                {

                    if (MessageBox.Show("Изменения вступят в силу только при перезапуске сервера. Перезапустить сервер сейчас?",
                        "Перезапуск сервера", MessageBoxButton.YesNo, MessageBoxImage.Question)
                        == MessageBoxResult.Yes)
                    {
                        _serverManager.StopPrintService(SelectedAppTreeNode.Instance);
                        _serverManager.StartPrintService(SelectedAppTreeNode.Instance);
                    }
                }

                OnPropertyChanged("SelectedAppTreeNode");
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }

        /// <summary>
        /// Unbinds the print service from the database folder after confirmation, using the same
        /// restart condition as the move above.
        /// </summary>
        public void ButtonUnbindPrintServiceDBFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                if (SelectedAppTreeNode == null) { return; }

                if (MessageBox.Show("Прекратить использование сервера печати в папке базы?",
                            "Отмена использования сервера в папке базы", MessageBoxButton.YesNo, MessageBoxImage.Question)
                            != MessageBoxResult.Yes)
                {
                    return;
                }

                SelectedAppTreeNode.Instance.UnbindPrintServiceFromDBFolder();

                if (SelectedAppHasPrintServer
                        && MainServerServiceStarted
                        )
                {

                    if (MessageBox.Show("Изменения вступят в силу только при перезапуске сервиса. Перезапустить сервис сейчас?",
                        "Перезапуск сервисов", MessageBoxButton.YesNo, MessageBoxImage.Question)
                        == MessageBoxResult.Yes)
                    {
                        _serverManager.StopPrintService(SelectedAppTreeNode.Instance);
                        _serverManager.StartPrintService(SelectedAppTreeNode.Instance);
                    }
                }

                OnPropertyChanged("SelectedAppTreeNode");
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }


        /// <summary>
        /// Starts the selected app's data service synchronously, then resets the node's shown
        /// status to Unknown and asks for a new check. If the start throws, the status is not
        /// reset.
        /// </summary>
        public void ButtonStartDataService_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ServerAppTreeNode selApp = SelectedAppTreeNode;
                if (selApp == null) { return; }

                _serverManager.StartDataService(selApp.Instance);

                selApp.DataServerStatus.SetStatusCode(WebServerStatus.StatusCode.Unknown);
                selApp.DataServerStatus.RequestCheckStatus();
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
            
        }

        /// <summary>
        /// Same as the start handler but stops the data service; the status is reset only after the
        /// stop returns without throwing.
        /// </summary>
        public void ButtonStopDataService_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ServerAppTreeNode selApp = SelectedAppTreeNode;
                if (selApp == null) { return; }

                _serverManager.StopDataService(selApp.Instance);

                selApp.DataServerStatus.SetStatusCode(WebServerStatus.StatusCode.Unknown);
                selApp.DataServerStatus.RequestCheckStatus();
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }

        /// <summary>
        /// Starts the print service and resets the print status instead of the data status; the
        /// same order applies.
        /// </summary>
        public void ButtonStartPrintService_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ServerAppTreeNode selApp = SelectedAppTreeNode;
                if (selApp == null) { return; }

                _serverManager.StartPrintService(selApp.Instance);

                selApp.PrintServerStatus.SetStatusCode(WebServerStatus.StatusCode.Unknown);
                selApp.PrintServerStatus.RequestCheckStatus();
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }

        /// <summary>
        /// Stops the print service, then resets the print status to Unknown and requests a new
        /// check.
        /// </summary>
        public void ButtonStopPrintService_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ServerAppTreeNode selApp = SelectedAppTreeNode;
                if (selApp == null) { return; }

                _serverManager.StopPrintService(selApp.Instance);

                selApp.PrintServerStatus.SetStatusCode(WebServerStatus.StatusCode.Unknown);
                selApp.PrintServerStatus.RequestCheckStatus();
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }
        #endregion

        #region Свойства выбранного компонента



        /// <summary>
        /// This property is true when the instance's cache settings are in local server mode. That
        /// single flag decides both whether a data server restart is offered and whether the data
        /// server counts in the restart condition.
        /// </summary>
        public bool SelectedAppHasDataServer
        {
            get
            {
                if (SelectedAppTreeNode == null) { return false; }
                return SelectedAppTreeNode.Instance.CacheSettings.LocalServerMode;
            }
        }


        /// <summary>
        /// Both conditions must hold. Because &amp;&amp; short-circuits, ServerSettings is not read
        /// when HasServerSettings is false.
        /// </summary>
        public bool SelectedAppHasPrintServer
        {
            get
            {
                if (SelectedAppTreeNode == null) { return false; }
                return SelectedAppTreeNode.Instance.CacheSettings.HasServerSettings
                    && SelectedAppTreeNode.Instance.CacheSettings.ServerSettings.PrintService.Enabled;
            }
        }

        /// <summary>
        /// Returns the same value as SelectedAppHasPrintServer; it does not query the running print
        /// service.
        /// </summary>
        public bool SelectedAppPrintServerStarted { get { return SelectedAppHasPrintServer; } }

    

        


        /// <summary>
        /// The flag is stored on the selected node, so each app keeps its own dirty state and a new
        /// selection shows that node's flag. With no selection the setter ignores the value and
        /// raises nothing, and the getter returns false.
        /// </summary>
        public bool SelectedAppSettingsChanged
        {
            set
            {
                if (SelectedAppTreeNode == null) { return; }
                SelectedAppTreeNode.SettingsChanged = value;
                OnPropertyChanged("SelectedAppSettingsChanged");
                OnPropertyChanged("SelectedAppTreeNode");
            }
            get
            {
                if (SelectedAppTreeNode == null) { return false; }
                return SelectedAppTreeNode.SettingsChanged;
            }
        }

        #endregion        

        /// <summary>
        /// Read from the tree on each access. It is null when nothing is selected or when the root
        /// is selected, and every handler that uses it returns early in that case.
        /// </summary>
        public ServerAppTreeNode SelectedAppTreeNode {
            get {
                return TreeViewServers.SelectedItem as ServerAppTreeNode;
            }
        }

        /// <summary>
        /// Starts false, so the main settings count as unchanged until a bound source is updated.
        /// </summary>
        private bool _mainServerParametersUpdated;
    }
}
