/*
 * Wraps an AppInstance and an optional error text for list display; the mode flags read the
 * instance's CacheSettings, so Instance must be set before they are read. Equality compares
 * instance ids, and UpdateDisplay announces only DisplayString changes.
 */
namespace Alnotor.Infrastructure.Forms
{
    using System;
    using System.ComponentModel;

    public class InstanceDisplay : INotifyPropertyChanged
    {
        /// <summary>
        /// A null or empty error both mean no error, as IsError shows.
        /// </summary>
        public InstanceDisplay(AppInstance inst, string error)
        {
            _inst = inst;
            _errorStr = error;
        }

        private AppInstance _inst;
        public AppInstance Instance { get { return _inst; } set { _inst = value; } }

        private string _errorStr;

        public bool IsServer
        {
            get {
                return _inst.CacheSettings.ServerMode;
            }
        }

        /// <summary>
        /// Device-mode instances count as folder instances too, so one instance can report both
        /// IsFolder and IsDeviceMode.
        /// </summary>
        public bool IsFolder
        {
            get
            {
                return (_inst.CacheSettings.FolderMode || _inst.CacheSettings.DeviceMode);
            }
        }

        public bool IsDeviceMode
        {
            get
            {
                return _inst.CacheSettings.DeviceMode;
            }
        }

        public bool IsError
        {
            get { return !String.IsNullOrEmpty(_errorStr); }
        }

        public string ErrorString
        {
            get { return _errorStr; }
        }

        public string DisplayString
        {
            get
            {
                return Instance.Name;
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        /// <summary>
        /// Only DisplayString is announced; other properties are not refreshed by this call.
        /// </summary>
        public void UpdateDisplay()
        {
            OnPropertyChanged("DisplayString");
        }

        /// <summary>
        /// Two displays are equal when both hold instances with the same Id; a missing instance on
        /// either side makes them unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            InstanceDisplay display = obj as InstanceDisplay;
            if (display == null)
                return false;

            if (this.Instance == null || display.Instance == null)
                return false;

            if (this.Instance.Id == display.Instance.Id)
                return true;

            return false;
        }
    }
}
