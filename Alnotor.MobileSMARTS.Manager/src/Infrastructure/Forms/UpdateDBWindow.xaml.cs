  /*
   * Lets the user pick an update template for the app instance held in the window's DataContext
   * and apply it to that database. The constructor binds the button and main panels to the window
   * itself, so their bindings read AppTemplates, SelectedTemplate and IsUpdateSelected, and
   * PropertyChanged refreshes them. AppTemplates loads templates from AppsManager once and keeps
   * those whose AppId matches the instance's cached description. update_Click runs a chain of
   * confirmation dialogs about version and backup, calls UpdateByTemplate under a wait cursor,
   * reports the outcome and closes.
   */
  using Alnotor.Infrastructure;
  using Alnotor.Infrastructure.Forms;
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Linq;
  using System.Windows;
  using System.Windows.Input;

  namespace Alnotor.Infrastructure.Forms
  {
    /// <summary>
    /// Interaction logic for UpdateDBWindow.xaml
    /// </summary>
    public partial class UpdateDBWindow : Window, INotifyPropertyChanged
    {
      private AppDescription descr;

      private AppDescriptionTemplateReference selectedTemplate;

      private List<AppDescriptionTemplateReference> appTemplates;

      /// <summary>
      /// Source of the template list; read only by the AppTemplates getter.
      /// </summary>
      private AppsManager mgr = new AppsManager();

      public UpdateDBWindow()
      {
        InitializeComponent();
        // These panels bind to the window, while the window's own DataContext stays the
        // AppInstance that Instance reads.
        buttonsPanel.DataContext = this;
        mainDataPanel.DataContext = this;
      }

      private void Window_Loaded(object sender, RoutedEventArgs e)
      {
        String d = Instance.GetAppDescription().GetDisplayString();
      }

      private void cancel_Click(object sender, RoutedEventArgs e)
      {
        Close();
      }

      public bool IsUpdateSelected
      {
        get { return SelectedTemplate != null; }
      }

      public AppInstance Instance
      {
        // Null when DataContext is not an AppInstance.
        get { return DataContext as AppInstance; }
      }

      public string AppDisplayString
      {
        get { return GetAppDescription().GetDisplayString(); }
      }

      /// <summary>
      /// Caches the description on first call, so a later DataContext change does not refresh it.
      /// </summary>
      public AppDescription GetAppDescription()
      {
        if (descr == null)
        {
          descr = Instance.GetAppDescription();
        }
        return descr;
      }

      public AppDescriptionTemplateReference SelectedTemplate
      {
        get { return selectedTemplate; }
        set
        {
          // Skips the events when the same template is assigned again, as happens each time
          // AppTemplates reselects its first item.
          if (selectedTemplate == value)
            return;
          selectedTemplate = value;
          OnPropertyChanged("SelectedTemplate");
          // IsUpdateSelected is derived from SelectedTemplate, so its bindings must be told to
          // re-read it too.
          OnPropertyChanged("IsUpdateSelected");
        }
      }

      public List<AppDescriptionTemplateReference> AppTemplates
      {
        get
        {
          if (appTemplates == null)
          {
            // Keeps only templates for the same application, e.g. with AppId 5 a template whose
            // AppId is 7 is dropped.
            appTemplates = mgr.GetAppTemplateList().Where(t => t.AppDescription.AppId == GetAppDescription().AppId).ToList();
          }
          // Runs on every read, not just the first, so each read resets the selection to the first
          // template.
          if (appTemplates.Count > 0)
            SelectedTemplate = appTemplates[0];
          return appTemplates;
        }
      }


      public event PropertyChangedEventHandler PropertyChanged;

      /// <summary>
      /// The default empty name means all properties changed, under the INotifyPropertyChanged
      /// convention.
      /// </summary>
      protected void OnPropertyChanged(string name = "")
      {
        if (PropertyChanged != null)
        {
          PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
      }

      private void update_Click(object sender, RoutedEventArgs e)
      {
        //check selected
        if (SelectedTemplate == null) return;

        //check for update with version is less or same the current
        if (SelectedTemplate.AppDescription.AppVersion == GetAppDescription().AppVersion)
        {
          // Same version: the user must confirm with Yes, any other answer aborts.
          var d = MessageBox.Show("Выбранное Вами обновление имеет такую же версию как и текущая база! В таком случае обновление просто восстановит исходную версию конфигурации! Продолжить?", "Обновление базы данных Mobile SMARTS", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
          if (d != MessageBoxResult.Yes) return;
        }
        else if (SelectedTemplate.AppDescription.AppVersion < GetAppDescription().AppVersion)
        {
          // Lower version: again only Yes continues; higher versions go straight to the backup
          // check.
          var d = MessageBox.Show("Вы выбрали обновление с МЕНЬШЕЙ версией чем текущая! Вы уверены, что хотите продолжить?", "Обновление базы данных Mobile SMARTS", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
          if (d != MessageBoxResult.Yes) return;
        }
        //check for backup
        if (!backupCheck.IsChecked == true)
        {
          // Shown only when backup is unchecked; anything but OK aborts before touching the
          // database.
          if (MessageBox.Show("ВНИМАНИЕ! Вы отключили бэкап базы данных перед обновлением!\r\nЭто может привести к потере данных в случае неудачного обновления!", "Обновление базы данных Mobile SMARTS", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) != MessageBoxResult.OK) return;
        }
        //check for db usage
        if (MessageBox.Show("Закройте все приложения, работающие с данной базой данных! В запущенном виде их работа может привести к НЕКОРРЕКТНОМУ обновлению!\r\nВо время обновления работа с базой данных будет недоступна!", "Обновление базы данных Mobile SMARTS", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) != MessageBoxResult.OK) return;

        //go
        String message = "";

        // The update runs synchronously on the UI thread, so the wait cursor is the only feedback
        // until it returns.
        Mouse.OverrideCursor = Cursors.Wait;
        // The backup flag follows the checkbox; message receives details shown in either result
        // dialog below.
        bool result = SelectedTemplate.UpdateByTemplate(Instance, backupCheck.IsChecked.Value, false, null, out message);
        Mouse.OverrideCursor = null;

        // The window closes in both cases.
        if (result)
        {
          MessageBox.Show(string.Format("База данных Mobile SMARTS обновлена!\r\n{0}", message), "Обновление базы данных Mobile SMARTS", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
        else
        {
          MessageBox.Show(string.Format("База данных Mobile SMARTS НЕ обновлена!\r\n{0}", message), "Обновление базы данных Mobile SMARTS", MessageBoxButton.OK, MessageBoxImage.Error);
        }


        Close();
      }
    }
  }
