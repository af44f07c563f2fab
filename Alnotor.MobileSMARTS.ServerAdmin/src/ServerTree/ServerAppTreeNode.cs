/*
 * Wraps one database for the server tree. It exposes the database's cached settings for editing
 * and records whether they were edited. It also owns two ServerStatus objects that poll the data
 * and print server state. Edits made through DataConfig and PrintConfig go straight into
 * Instance.CacheSettings and reach disk only when SaveSettings is called.
 */
using System.ComponentModel;
using Alnotor.Infrastructure;

namespace Alnotor.MobileSMARTS.ServerAdmin.ServerTree
{
    /// <summary>
    /// A database of the local server in the tree: its settings as edited (DataConfig and
    /// PrintConfig are its data and print server settings) and the state of both servers.
    /// </summary>
    public class ServerAppTreeNode : INotifyPropertyChanged
    {
        bool _settingsChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public ServerAppTreeNode(AppInstance instance)
        {
            Instance = instance;

            // Missing ServerSettings, DataService or PrintService are filled with empty objects
            // here, so DataConfig and PrintConfig have an object to return and editors can bind to
            // it. These defaults are written to disk only by SaveSettings.
            AppInstanceSettings settings = instance.CacheSettings;
            if (settings.ServerSettings == null)
                settings.ServerSettings = new AppInstanceServerSettings();
            if (settings.ServerSettings.DataService == null)
                settings.ServerSettings.DataService = new AppInstanceServerSettings.WebServiceSettings();
            if (settings.ServerSettings.PrintService == null)
                settings.ServerSettings.PrintService = new AppInstanceServerSettings.WebServiceSettings();

            // Each check builds a fresh LocalServerManager, so it uses the manager service address
            // saved at the moment the check runs.
            DataServerStatus = new ServerStatus(() => new LocalServerManager().GetDataServiceStatus(Instance));
            PrintServerStatus = new ServerStatus(() => new LocalServerManager().GetPrintServiceStatus(Instance));
            // Both checks start at once on pool threads; until the first answer arrives, Code
            // stays Unknown.
            DataServerStatus.RequestCheckStatus();
            PrintServerStatus.RequestCheckStatus();
        }

        public AppInstance Instance { get; private set; }

        public string DisplayString { get { return Instance.Name; } }

        public AppInstanceServerSettings.WebServiceSettings DataConfig
        {
            get { return Instance.CacheSettings.ServerSettings.DataService; }
        }

        public AppInstanceServerSettings.WebServiceSettings PrintConfig
        {
            get { return Instance.CacheSettings.ServerSettings.PrintService; }
        }

        public ServerStatus DataServerStatus { get; private set; }

        public ServerStatus PrintServerStatus { get; private set; }

        public bool SettingsChanged
        {
            get { return _settingsChanged; }
            set
            {
                // The event is raised on every assignment, even when the value is unchanged.
                // SaveSettings does not reset this flag; callers set and clear it.
                _settingsChanged = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SettingsChanged"));
            }
        }

        /// <summary>Writes the edited settings to the database's settings.xml (the manager service takes them up from there).</summary>
        public void SaveSettings()
        {
            Instance.SaveSettings(Instance.CacheSettings);
        }

        public override string ToString()
        {
            return DisplayString;
        }
    }
}
