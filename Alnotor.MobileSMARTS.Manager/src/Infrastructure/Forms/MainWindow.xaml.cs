/*
 * Shows the registered application databases in a tree grouped by connection mode and runs actions
 * on the selected one. The constructor first handles command-line template installs and database
 * updates from App.StartupInfo, then builds the UI. TreeContent is built lazily by FillTree.
 * Actions that change the list set treeContent to null and raise TreeContent, so the binding reads
 * it again and the tree is rebuilt. SelectInstance then finds the entry again by Id. A window hook
 * restores the window when a second plain launch broadcasts WM_SHOWME, and a background thread
 * polls for platform updates.
 */
using System;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using System.Windows.Interop;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Alnotor.Infrastructure.Forms
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window, INotifyPropertyChanged
  {
    /// <summary>
    /// Set only on the UI thread through Dispatcher.Invoke from the update thread; once it is true,
    /// the polling loop started in Window_Loaded stops.
    /// </summary>
    private bool newVersionAvaible = false;
    public bool NewVersionAvaible
    {
      set
      {
        newVersionAvaible = value;
        OnPropertyChanged("NewVersionAvaible");
      }
      get
      {
        return newVersionAvaible;
      }

    }
    private CheckUpdate.SoftwareVersionDescription newVersionInfo = null;
    public CheckUpdate.SoftwareVersionDescription NewVersionInfo
    {
      set
      {
        newVersionInfo = value;
        OnPropertyChanged("NewVersionInfo");
      }
      get
      {
        return newVersionInfo;
      }

    }

    /// <summary>
    /// Created before the command-line handling in the constructor, which already uses it to look
    /// up templates and instances.
    /// </summary>
    AppsManager manager;
    public MainWindow()
    {
      PlatformComponents.GetComComponentVersion("AddIn.Cl.TerminalConnector");

      manager = new AppsManager();

      // Both calls read StartupInfo and return at once when the action does not match, so a plain
      // launch passes through. Any exception shows one message, and the window still opens.
      try
      {
        AddTemplateFromCommandLine();
        UpdateDBByTemplate();
      }
      catch (Exception ex)
      {
        MessageBox.Show("Произошла ошибка при добавлении шаблона: " + ex.Message, "Добавление шаблона Mobile SMARTS", MessageBoxButton.OK, MessageBoxImage.Error);
      }

      // The XAML binds to this window's own properties, such as TreeContent, SelectedInstance and
      // NewVersionAvaible.
      DataContext = this;

      InitializeComponent();

      // When SelectedInstance is set, the tree may not yet have a container for that item; this
      // handler retries the selection once containers are generated.
      appsView.ItemContainerGenerator.ItemsChanged += new ItemsChangedEventHandler(ItemContainerGenerator_ItemsChanged);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
      base.OnSourceInitialized(e);
      // The hook can only be attached here, because the window's native handle exists once the
      // source is initialized.
      HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
      source.AddHook(new HwndSourceHook(WndProc));
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
      try
      {
        // App broadcasts this message when a second plain launch finds the mutex taken. handled
        // stays false and zero is returned, so normal message processing continues.
        if (msg == App.NativeMethods.WM_SHOWME)
        {
          if (this.WindowState == System.Windows.WindowState.Minimized)
          {
            this.WindowState = System.Windows.WindowState.Normal;
          }
          this.Activate();
        }
      }
      catch
      { }
      return IntPtr.Zero;
    }

    public string[] OpenButtons
    {
      get
      {
        return new string[] { "One", "Two", "Three" };
      }
    }

    /// <summary>
    /// Scans every installed Windows service for an exact service-name match.
    /// </summary>
    private bool IsLocalMSServerInstalled()
    {
      ServiceController[] services = ServiceController.GetServices();
      foreach (ServiceController service in services)
      {
        if (service.ServiceName == "Mobile SMARTS Сервер")
          return true;
      }

      return false;
    }
    /// <summary>
    /// Makes an instance from the template and lets the user edit it in SettingsWindow.
    /// newappmode=RemoteServer switches to a remote connection with ServerSettings cleared; any
    /// other non-empty value uses NewAppMode. Local-server mode then falls back to Database when
    /// the service is not installed. Only after a successful install is the instance added to the
    /// manager and its settings saved.
    /// </summary>
    private void CreateNewDatabaseByTemplate(AppDescriptionTemplateReference adtrNew)
    {
      AppInstanceSettings settings;
      AppInstance newInstance = AppInstance.CreateFromTemplate(manager, adtrNew, out settings);


      SettingsWindow sw = new SettingsWindow();
      sw.AppDescr = adtrNew.AppDescription;
      sw.Title = "Создание базы данных";

      if (App.StartupInfo.HasNewAppMode)
      {
        if (App.StartupInfo.NewAppIsRemoteServer)
        {
          sw.Title = "Добавление подключения к базе данных";
          settings.Mode = AppInstanceMode.RemoteServer;
          settings.ServerSettings = null;
        }
        else
        {
          settings.Mode = App.StartupInfo.NewAppMode;
        }
      }

      // For example, with no newappmode option and template settings in local-server mode on a PC
      // without the service, the mode becomes Database.
      if (settings.LocalServerMode && !IsLocalMSServerInstalled())
        settings.Mode = AppInstanceMode.Database;


      sw.AllowEditFolder();

      sw.DataContext = newInstance;
      sw.Settings = settings;
      // On cancel, nothing is installed and the instance from CreateFromTemplate is never added to
      // the manager.
      var res = sw.ShowDialog();
      if (!res.HasValue || !res.Value)
        return;

      ProgressForm.OpenInThread();

      TemplateInstallCallbacks tic = null;
      try
      {
        // The callbacks returned through tic run only after the instance is added and saved. On
        // false, the progress form is closed before the warning; finally closes it on every path,
        // including an exception from the install.
        if (adtrNew.InstallByTemplate(newInstance, settings, ProgressForm.InstallationProcessCallBack, out tic))
        {
          manager.AddInstance(newInstance);
          newInstance.SaveSettings(settings);

          if (tic != null)
            tic.OnAfterInstall(newInstance, settings, false);
        }
        else
        {
          ProgressForm.CloseInThread();
          MessageBox.Show("Установка отменена правилами шаблона.\r\nПодробнее см. в логе", "Установка базы MobileSMARTS", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
      }
      finally
      {
        ProgressForm.CloseInThread();
      }
    }
    /// <summary>
    /// Returns the first installed template with equal AppId and AppVersion, in list order, or
    /// null.
    /// </summary>
    private AppDescriptionTemplateReference GetSameInstalledTemplate(AppDescriptionTemplateReference adtrNew)
    {
      var templates = manager.GetAppTemplateList();
      foreach (var reference in templates)
      {
        if ((adtrNew.AppDescription.AppId == reference.AppDescription.AppId) &&
            (adtrNew.AppDescription.AppVersion == reference.AppDescription.AppVersion))
          return reference;
      }
      return null;
    }

    /// <summary>
    /// Runs only for action NewAppByTemplate. It copies an unknown template into the templates
    /// folder and offers to update older local databases of the same AppId. Only when none was
    /// updated does it offer to create a new database.
    /// </summary>
    private void AddTemplateFromCommandLine()
    {
      if (App.StartupInfo.StartupType != App.ManagerStartupType.NewAppByTemplate)
        return;

      AppDescriptionTemplateReference adtrNew = new AppDescriptionTemplateReference(App.StartupInfo.TemplatePath);

      var existTemplate = GetSameInstalledTemplate(adtrNew);
      if (existTemplate == null) //Такого шаблона нет, копируем
      {
        string path = manager.GetTemplatesPath();
        // The copy is named from the source file name and the version's string form, so
        // "Shop.mstmpl" at version 1.2 becomes "Shop_1.2.mstmpl". An existing file of that name is
        // overwritten.
        var fileName = string.Format("{0}_{1}.mstmpl", Path.GetFileNameWithoutExtension(App.StartupInfo.TemplatePath), adtrNew.AppDescription.AppVersion.ToString());
        var destPath = Path.Combine(path, fileName);

        File.Copy(App.StartupInfo.TemplatePath, destPath, true);
        // Reloaded from the copy, so the new database and any updates refer to the installed file
        // rather than the command-line path.
        adtrNew = new AppDescriptionTemplateReference(destPath);
      }

      var instances = manager.GetAppInstances(adtrNew.AppDescription.AppId);
      int updatedCount = 0;
      if (instances.Count > 0)
      {
        foreach (var instance in instances)
        {
          // Remote connections are skipped, as are databases whose version already equals or
          // exceeds the template's. Each Yes answer counts as one update.
          if (instance.CacheSettings.RemoteServerMode)
            continue;
          var curversion = instance.GetAppDescription().AppVersion;
          var templateVersion = adtrNew.AppDescription.AppVersion;

          if (curversion >= templateVersion)
            continue;

          var text = string.Format("Найдена база '{0}, версия {1}'! Обновить её до версии '{2}'?", instance.Name, curversion, templateVersion);
          if (MessageBox.Show(text, "", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
          {
            UpdateDBByTemplate(adtrNew, instance);
            updatedCount++;
          }

        }
      }

      // IsSilentInstallTemplate skips the question below and goes straight on to creating the
      // database.
      if (updatedCount == 0)//Обновление не проводилось
      {
        if (existTemplate != null)// найден точно такой же шаблон
        {
          if (!App.StartupInfo.IsSilentInstallTemplate)
          {
            var text = string.Format("'{0}, версия {1}' уже был установлен ранее! Создать новую базу на основании шаблона?", adtrNew.AppDescription.AppName, adtrNew.AppDescription.AppVersion);
            if (MessageBox.Show(text, "", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
              return;
          }
          // The already installed template is used in place of the command-line file.
          adtrNew = existTemplate;
        }
        else
        {
          if (!App.StartupInfo.IsSilentInstallTemplate)
          {
            var text = string.Format("'{0}, версия {1}' установлен! Создать новую базу?", adtrNew.AppDescription.AppName, adtrNew.AppDescription.AppVersion);
            if (MessageBox.Show(text, "", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
              return;
          }
        }
        CreateNewDatabaseByTemplate(adtrNew);
      }

    }
    /// <summary>
    /// Called with no arguments from the constructor, where it acts only for action
    /// UpdateDBByTemplate and needs an instanceid option. It is also called with both arguments
    /// from AddTemplateFromCommandLine, which skips the command-line checks.
    /// </summary>
    private void UpdateDBByTemplate(AppDescriptionTemplateReference adtr = null, AppInstance instance = null)
    {
      if (adtr == null) // from command line
      {
        if (App.StartupInfo.StartupType != App.ManagerStartupType.UpdateDBByTemplate)
          return;
      }
      if (instance == null)
      {
        if ((string.IsNullOrEmpty(App.StartupInfo.InstanceId)))
        {
          if (!App.StartupInfo.IsSilentInstallTemplate)
            MessageBox.Show("Идентификатор базы для обновления не передан в коммандную строку!", "Обновление базы Mobile SMARTS",
              MessageBoxButton.OK, MessageBoxImage.Error);
          return;
        }

        var instances = manager.GetAppInstances(true);
        // Matched by exact Id against the instance list loaded with refresh true.
        instance = instances.Where(i => i.Id == App.StartupInfo.InstanceId).FirstOrDefault();
        if (instance == null)
        {
          if (!App.StartupInfo.IsSilentInstallTemplate)
            MessageBox.Show(string.Format("База с идентификатором '{0}' не найдена для обновления!", App.StartupInfo.InstanceId), "Обновление базы Mobile SMARTS",
              MessageBoxButton.OK, MessageBoxImage.Error);
          return;
        }
      }


      // The template comes from tmplpath when none is passed.
      var templateReference = adtr ?? new AppDescriptionTemplateReference(App.StartupInfo.TemplatePath);
      string message = "";
      // The result message is shown even in silent mode; only the missing-id and not-found errors
      // above are suppressed.
      Mouse.OverrideCursor = Cursors.Wait;
      var updated = templateReference.UpdateByTemplate(instance, true, false, null, out message);
      Mouse.OverrideCursor = null;
      if (updated)
        MessageBox.Show(string.Format("База данных Mobile SMARTS обновлена!\r\n{0}", message), "Обновление базы данных Mobile SMARTS", 
          MessageBoxButton.OK, MessageBoxImage.Information);
      else
        MessageBox.Show(string.Format("База данных Mobile SMARTS НЕ обновлена!\r\n{0}", message), "Обновление базы данных Mobile SMARTS", 
          MessageBoxButton.OK, MessageBoxImage.Error);

    }

    /// <summary>
    /// Reselects the stored instance once the tree has generated its item containers.
    /// </summary>
    void ItemContainerGenerator_ItemsChanged(object sender, ItemsChangedEventArgs e)
    {
      if (selectedInstance == null)
        return;

      TreeViewItem item = FindItem(appsView, selectedInstance);
      if (item != null)
      {
        var isSelected = (bool)item.GetValue(TreeViewItem.IsSelectedProperty);
        if (!isSelected)
        {
          item.SetValue(TreeViewItem.IsSelectedProperty, true);
        }
      }
    }

    /// <summary>
    /// A null value means stale: the getter calls FillTree on the next read.
    /// </summary>
    ObservableCollection<InstanceGroup> treeContent;
    public ObservableCollection<InstanceGroup> TreeContent
    {
      get
      {
        if (treeContent == null)
          FillTree(false);
        return treeContent;
      }
    }

    InstanceDisplay selectedInstance;
    /// <summary>
    /// Besides storing the value, the setter selects the matching TreeViewItem when one exists. It
    /// also raises the dependent properties, so the buttons bound to them update.
    /// </summary>
    public InstanceDisplay SelectedInstance
    {
      set
      {
        selectedInstance = value;
        if (value != null)
        {
          TreeViewItem item = FindItem(appsView, value);
          if (item != null)
          {
            var isSelected = (bool)item.GetValue(TreeViewItem.IsSelectedProperty);
            if (!isSelected)
            {
              item.SetValue(TreeViewItem.IsSelectedProperty, true);
            }
          }
        }
        OnPropertyChanged("SelectedInstance");
        OnPropertyChanged("AppInstanceSelected");
        OnPropertyChanged("AnyInstanceSelected");
        OnPropertyChanged("IsControlPanelAvaible");
      }
      get
      {
        return selectedInstance;
      }
    }

    /// <summary>
    /// Matched by Id rather than by reference, because FillTree creates new InstanceDisplay
    /// objects. No match, or no tree yet, clears the selection.
    /// </summary>
    private void SelectInstance(AppInstance inst)
    {
      if (treeContent == null)
      {
        SelectedInstance = null;
        return;
      }

      foreach (var items in treeContent)
      {
        foreach (var item in items.AppInstances)
        {
          if (item.Instance.Id == inst.Id)
          {
            SelectedInstance = item;
            return;
          }
        }
      }

      SelectedInstance = null;
    }
    /// <summary>
    /// Looks for a direct container first, then recurses into each child container. Only generated
    /// containers are searched, so unrealized items give null.
    /// </summary>
    private TreeViewItem FindItem(ItemsControl root, object val)
    {
      DependencyObject c = root.ItemContainerGenerator.ContainerFromItem(val);
      if (null != c)
      {
        return c as TreeViewItem;
      }

      for (int i = 0; i < root.Items.Count; i++)
      {
        var subRoot = root.ItemContainerGenerator.ContainerFromItem(root.Items[i]) as ItemsControl;
        if (subRoot != null)
        {
          TreeViewItem item = FindItem(subRoot, val);
          if (item != null)
            return item;

        }

      }
      return null;
    }

    private delegate bool SelectCustomInstance(AppInstance inst, AppInstanceSettings instSettings);
    /// <summary>
    /// Each call loads every instance's settings again. A failure adds the instance to
    /// errorInstances only if it is not already there, matched by reference, so an instance failing
    /// in all three passes is listed once. Failures are logged and do not stop the loop.
    /// </summary>
    private List<InstanceDisplay> GetCustomInstances(AppInstanceCollection instances, SelectCustomInstance selectRule, List<InstanceDisplay> errorInstances)
    {

      List<InstanceDisplay> result = new List<InstanceDisplay>();
      foreach (AppInstance inst in instances)
      {
        AppInstanceSettings instSettings;
        try
        {
          instSettings = inst.GetSettings();
          if (!selectRule(inst, instSettings))
            continue;
          result.Add(new InstanceDisplay(inst, null));
        }
        catch(Exception ex)
        {
          if (errorInstances.Find(err => err.Instance == inst) == null)
            errorInstances.Add(new InstanceDisplay(inst, ex.Message));
          Log.Write(string.Format("Ошибка загрузки настроек базы данных '{0}'.", inst.Name), ex);
        }
      }

      return result;
    }

    /// <summary>
    /// Groups are added in a fixed order: no server, local server, remote, then load errors. A
    /// group with no members is left out.
    /// </summary>
    private void FillTree(bool refresh = false)
    {
      treeContent = new ObservableCollection<InstanceGroup>();

      // refresh is true only from the Refresh command; other callers pass false.
      var allInstances = manager.GetAppInstances(refresh);

      var errorInstances = new List<InstanceDisplay>();

      var instances = GetCustomInstances(allInstances, (inst, instSettings) => !instSettings.ServerMode, errorInstances);
      if (instances.Count > 0)
      {
        var group = new InstanceGroup();
        group.Name = "Без сервера";
        group.AppInstances = instances;
        treeContent.Add(group);
      }
      instances = GetCustomInstances(allInstances, (inst, instSettings) => instSettings.LocalServerMode, errorInstances);
      if (instances.Count > 0)
      {
        var group = new InstanceGroup();
        group.Name = "Локальный сервер";
        group.AppInstances = instances;
        treeContent.Add(group);
      }

      instances = GetCustomInstances(allInstances, (inst, instSettings) => instSettings.RemoteServerMode, errorInstances);
      if (instances.Count > 0)
      {
        var group = new InstanceGroup();
        group.Name = "Удаленное подключение";
        group.AppInstances = instances;
        treeContent.Add(group);
      }

      if (errorInstances.Count > 0)
      {
        var group = new InstanceGroup();
        group.Name = "Загруженные с ошибками";
        group.AppInstances = errorInstances;
        treeContent.Add(group);
      }
    }

    /// <summary>
    /// Error entries count as selected for AnyInstanceSelected but not here, since their settings
    /// could not be loaded.
    /// </summary>
    public bool AppInstanceSelected
    {
      get { return (selectedInstance != null) && (!selectedInstance.IsError); }
    }
    public bool AnyInstanceSelected
    {
      get { return selectedInstance != null; }
    }

    /// <summary>
    /// After confirmation the instance is removed from the manager and the tree is rebuilt on the
    /// next read; the selection is not restored.
    /// </summary>
    private void Remove_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (SelectedInstance == null)
          return;
        if (MessageBox.Show(
          string.Format("Отключить базу данных '{0}'?", SelectedInstance.Instance.Name), "Удаление базы данных",
          MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
          return;

        manager.RemoveInstance(SelectedInstance.Instance);
        treeContent = null;
        OnPropertyChanged("TreeContent");
      }
      catch(Exception ex)
      {
        ConfigFormUtils.ProcessFormException("Ошибка отключения базы данных.", ex);
      }
    }
    /// <summary>
    /// An empty MainModule means a desktop utility. If it starts, nothing else happens; otherwise,
    /// as with a missing or unreadable main module, the popup menu opens.
    /// </summary>
    private void Open_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedInstance == null || SelectedInstance.IsError)
        return;
      AppDescription instDescr = null;
      try
      {
        instDescr = SelectedInstance.Instance.GetAppDescription();
      }
      catch
      { }
      string execPath = "";
      if (instDescr != null)
      {
        if (string.IsNullOrEmpty(instDescr.MainModule))//Полезная утилита
        {
          if (PlatformComponents.RunDesktopUtility(SelectedInstance.Instance))
            return;
        }
        else
          execPath = Path.Combine(SelectedInstance.Instance.Folder, instDescr.MainModule);
      }
      if (string.IsNullOrEmpty(execPath) || !File.Exists(execPath))
      {
        openPopupBox.OpenContextMenu();
        return;
      }

      // App.OpenPage passes the /id argument only when the path ends in "exe". The manager window
      // closes after the start.
      App.OpenPage(execPath, string.Format("/id {0}", SelectedInstance.Instance.Id));
      Close();
    }

    /// <summary>
    /// The cursor is reset in catch before the message box, so the error is not shown under a wait
    /// cursor; finally resets it on every path.
    /// </summary>
    private void UploadBase_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (SelectedInstance == null)
          return;
        Mouse.OverrideCursor = Cursors.Wait;
        var sc = new Warehouse.StorageConnector();
        sc.SelectCurrentApp(SelectedInstance.Instance.Id);
        sc.UploadBase();
      }
      catch (Exception ex)
      {
        Log.Write("Не удалась прямая выгрузка базы на ТСД", ex);
        Mouse.OverrideCursor = null;
        MessageBox.Show("Не удалась выгрузка базы на устройство!\r\n" + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      finally
      {
        Mouse.OverrideCursor = null;
      }
    }

    private void Instance_Selected(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      SelectedInstance = e.NewValue as InstanceDisplay;
    }
#region IPropertyChanged
    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged(string name)
    {
      PropertyChangedEventHandler handler = PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(name));
      }
    }
#endregion

    /// <summary>
    /// Edits a clone, so cancelling leaves the listed instance unchanged. On OK, only the settings,
    /// Name and Comment are copied back before the list is saved.
    /// </summary>
    private void Edit_Click(object sender, RoutedEventArgs e)
    {
      AppInstance oldSelectedInstance = SelectedInstance.Instance;
      var instance = SelectedInstance.Instance.Clone();

      SettingsWindow wnd = new SettingsWindow();
      try
      {
        wnd.AppDescr = instance.GetAppDescription();
      }
      catch { }
      wnd.DataContext = instance;
      var res = wnd.ShowDialog();
      if (!res.HasValue || !res.Value)
        return;

      var settings = wnd.Settings;
      if (settings != null)
      {
        SelectedInstance.Instance.SaveSettings(settings);
      }

      SelectedInstance.Instance.Name = instance.Name;
      SelectedInstance.Instance.Comment = instance.Comment;
      manager.SaveAppInstances();

      treeContent = null;
      FillTree(false);
      OnPropertyChanged("TreeContent");
      // The tree holds new entries after FillTree, so the previous instance is found again by Id.
      SelectInstance(oldSelectedInstance);

    }

    /// <summary>
    /// The window stays disabled while AddNewWindow is open; finally re-enables it, including on
    /// the early return when the dialog gives no result.
    /// </summary>
    private void Add_Click(object sender, RoutedEventArgs e)
    {
      IsEnabled = false;

      try
      {
        AddNewWindow anw = new AddNewWindow();

        anw.ShowDialog();

        AppInstance instance = anw.ResultAppInstance;
        AppInstanceSettings settings = anw.ResultSettings;
        if (instance == null || settings == null)
        {
          return;
        }

        // A proxy-cache failure is only logged, and any other failure shows a warning; in both
        // cases the instance is still added.
        try
        {
          instance.SaveSettings(settings);
        }
        catch (SaveSettingsProxyCacheException ex1)
        {
          Log.Write("Ошибка при сохранении настроек!", ex1);
        }
        catch
        {
          MessageBox.Show("Ошибка при сохранении настроек!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // For a remote connection whose description cannot be read locally, the description is
        // fetched from the server into the instance folder.
        if (settings.RemoteServerMode)
        {
          try
          {
            instance.GetAppDescription();
          }
          catch
          { 
            AppDescription.SaveFromServer(instance.Folder, settings.MSServerAddress, settings.ServerAppInstanceId);
          }
        }


        manager.AddInstance(instance);

        if(anw.Tic != null)
          anw.Tic.OnAfterInstall(instance, settings, false);
        
        treeContent = null;
        FillTree(false);
        OnPropertyChanged("TreeContent");
        SelectInstance(instance);
      }
      finally
      {
        IsEnabled = true;
      }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    public bool IsServerInstalled
    {
      get
      {
        return PlatformComponents.IsServerInstalled;
      }
    }
    private void ServerAdmin_Click(object sender, RoutedEventArgs e)
    {
      string path = FolderInfo.GetPlatformServerAdminExe();
      if (!File.Exists(path))
        return;
      App.OpenPage(path, "");
    }

    /// <summary>
    /// True when the favorite control panel path is non-empty; whether the file exists is not
    /// checked.
    /// </summary>
    public bool IsControlPanelAvaible
    {
      get
      {
        if (SelectedInstance == null || SelectedInstance.IsError)
          return false;

        var panel = SelectedInstance.Instance.Folders.FavoriteControlPanelExePath;
        if (!string.IsNullOrEmpty(panel))
          return true;

        return false;
      }
    }
    private void ControlPanel_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedInstance == null || SelectedInstance.IsError)
        return;

      var panel = SelectedInstance.Instance.Folders.FavoriteControlPanelExePath;
      if (!string.IsNullOrEmpty(panel))
        App.OpenPage(panel, string.Format("/id {0}", SelectedInstance.Instance.Id));
    }

    private void OpenInstall_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedInstance == null || SelectedInstance.IsError)
        return;

      var instdir = SelectedInstance.Instance.Folders.FavoriteClientInstallExePath;
      if (string.IsNullOrEmpty(instdir))
      {

        MessageBox.Show("Программа установки клиента на ТСД не установлена!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }
      App.OpenPage(instdir, string.Format("/id {0}", SelectedInstance.Instance.Id));
    }

    private void OpenWinclient_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedInstance == null || SelectedInstance.IsError)
        return;

      if (!PlatformComponents.RunWinClient(SelectedInstance.Instance))
        MessageBox.Show("Клиент Mobile SMARTS для ПК не установлен!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Remote connections are refused here; updating is allowed only where the database itself is
    /// located.
    /// </summary>
    private void UpdateDB_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedInstance == null || SelectedInstance.IsError)
        return;

      if (SelectedInstance.Instance.CacheSettings.RemoteServerMode)
      {
        MessageBox.Show("Для удаленного подключения к базе обновление недоступно! Проведите процедуру обновления непосредственно на ПК, где база реально расположена!", "Обновление невозможно", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      UpdateDBWindow updateWindow = new UpdateDBWindow();
      updateWindow.DataContext = SelectedInstance.Instance;
      updateWindow.ShowDialog();
      SelectedInstance.Instance.GetSettings();
    }


    private void OpenLicManager_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedInstance == null || SelectedInstance.IsError)
        return;

      if (!PlatformComponents.RunLicenseManager(SelectedInstance.Instance))
        MessageBox.Show("Менеджер лицензий не установлен!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// OpenPage opens the folder through explorer, wrapping the path in quotes.
    /// </summary>
    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedInstance == null || string.IsNullOrEmpty(SelectedInstance.Instance.Folder))
        return;

      App.OpenPage(SelectedInstance.Instance.Folder, "");
    }
    /// <summary>
    /// Loaded can fire more than once, so this field keeps a single polling thread.
    /// </summary>
    Thread checkUpdateThread = null;
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      if (checkUpdateThread != null)//Уже был запущен
        return;

      // Each pass waits 3 seconds, checks for an update, then waits 120 seconds. The first check
      // comes about 3 s after loading, and later ones about every 123 s, until an update is found.
      // Exceptions are logged and the loop continues.
      checkUpdateThread = new Thread(new ThreadStart(() =>
      {
        while (!NewVersionAvaible)
        {
          try
          {
            Thread.Sleep(3000);
            var updDescr = CheckUpdate.IsPlatformUpdateAvaible();
            if (updDescr != null)
            {
              System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                  NewVersionInfo = updDescr;
                  NewVersionAvaible = true;
                }));
            }
          }
          catch (Exception ex)
          {
            Log.Write(ex);
          }

          Thread.Sleep(120000);
        }
      }));
      // As a background thread, it does not keep the process alive after the window closes.
      checkUpdateThread.IsBackground = true;
      checkUpdateThread.Start();


    }

    /// <summary>
    /// Rebuilds with refresh true, so the manager reloads its instance list; the selection is not
    /// restored.
    /// </summary>
    private void Refresh_Executed(object sender, ExecutedRoutedEventArgs e)
    {

      treeContent = null;
      FillTree(true);
      OnPropertyChanged("TreeContent");
    }
    private void Refresh_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = true;
      e.Handled = true;
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
      Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));

      e.Handled = true;
    }

    /// <summary>
    /// After a successful download, the package is opened through OpenPage and the manager closes.
    /// </summary>
    private void Update_Click(object sender, RoutedEventArgs e)
    {
      DownloadProgressForm pf = new DownloadProgressForm();
      if (NewVersionInfo != null)
        pf.ServerPath = NewVersionInfo.FilePath;
      var res = pf.ShowDialog();
      if (res.HasValue && res.Value)
      {
        string downloadedPack = pf.DownloadPath;
        App.OpenPage(downloadedPack, "");
        Close();
      }
    }

    private void ShowDescription_Click(object sender, RoutedEventArgs e)
    {
      ShowDescriptionWindow wnd = new ShowDescriptionWindow();
      wnd.VersionInfo = NewVersionInfo;
      wnd.Show();
    }

    private void OpenXlsCsv_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedInstance == null || SelectedInstance.IsError)
        return;

      if (!PlatformComponents.RunXlsCsvUtility(SelectedInstance.Instance))
        MessageBox.Show("Утилита Excel и CSV обмена не установлена!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
  }
}
