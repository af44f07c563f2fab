/*
 * Holds the last state reported for one data or print server and notifies bindings when it
 * changes. The state comes from a delegate supplied by the owner. RequestCheckStatus runs that
 * delegate on a thread-pool thread and keeps polling once a second while the server reports a
 * transitional state, for at most 120 attempts. SetStatusCode sets a state directly without asking
 * anyone. Every update replaces both the code and the error text and then raises notifications for
 * Code, ErrDescription and Description.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Alnotor.Infrastructure;

namespace Alnotor.MobileSMARTS.ServerAdmin.ServerTree
{
    /// <summary>
    /// The last known state of one data or print server of a database, as shown in the tree; a
    /// check asks the manager service in the background.
    /// </summary>
    public class ServerStatus : INotifyPropertyChanged
    {
        /// <summary>
        /// Together with _maxChecks this bounds one polling loop to about 120 × 1000 ms = 2 minutes
        /// of sleeping, plus the time the calls themselves take.
        /// </summary>
        const int _checkInterval = 1000; //ms
        const int _maxChecks = 120;

        readonly Func<WebServerStatus> _getStatus;
        /// <summary>
        /// Unknown until a check completes or SetStatusCode is called.
        /// </summary>
        WebServerStatus.StatusCode _code = WebServerStatus.StatusCode.Unknown;
        string _errDescription;

        public event PropertyChangedEventHandler PropertyChanged;

        public ServerStatus(Func<WebServerStatus> getStatus)
        {
            _getStatus = getStatus;
        }

        public WebServerStatus.StatusCode Code { get { return _code; } }

        public string ErrDescription { get { return _errDescription; } }

        public string Description
        {
            get
            {
                string text;
                switch (_code)
                {
                    case WebServerStatus.StatusCode.Active: text = "запущен"; break;
                    case WebServerStatus.StatusCode.Inactive: text = "остановлен"; break;
                    case WebServerStatus.StatusCode.Deactivated: text = "отключен"; break;
                    case WebServerStatus.StatusCode.Changing: text = "запускается или останавливается"; break;
                    case WebServerStatus.StatusCode.UpdateInProcess: text = "обновление списка баз"; break;
                    case WebServerStatus.StatusCode.Error: text = "ошибка"; break;
                    case WebServerStatus.StatusCode.Other: text = "недоступен"; break;
                    default: text = "статус неизвестен"; break;
                }
                // The error text, when present, follows a colon: Error with the text "timeout"
                // reads "ошибка: timeout".
                if (!string.IsNullOrEmpty(_errDescription))
                    text += ": " + _errDescription;
                return text;
            }
        }

        /// <summary>
        /// Clears the error text as well as setting the code.
        /// </summary>
        public void SetStatusCode(WebServerStatus.StatusCode code)
        {
            SetStatus(code, null);
        }

        /// <summary>
        /// Asks the manager service for the state in the background; while the server is starting,
        /// stopping or the list of bases is being updated it asks again.
        /// </summary>
        public void RequestCheckStatus()
        {
            // Each call queues its own loop; loops started by separate calls are not merged and
            // may overwrite each other's results in turn.
            ThreadPool.QueueUserWorkItem(delegate
            {
                for (int i = 0; i < _maxChecks; i++)
                {
                    try
                    {
                        WebServerStatus status = _getStatus();
                        SetStatus(status.Code, status.ErrDescription);
                        // Changing and UpdateInProcess are transitional, so the loop sleeps and
                        // asks again; any other code ends it. After 120 transitional answers the
                        // loop stops with the last answer still shown.
                        if (status.Code != WebServerStatus.StatusCode.Changing
                            && status.Code != WebServerStatus.StatusCode.UpdateInProcess)
                            return;
                    }
                    catch (Exception ex)
                    {
                        // Any failure of the delegate, such as the manager service not answering,
                        // shows as Unknown with the exception message and stops polling.
                        SetStatus(WebServerStatus.StatusCode.Unknown, ex.Message);
                        return;
                    }
                    Thread.Sleep(_checkInterval);
                }
            });
        }

        void SetStatus(WebServerStatus.StatusCode code, string errDescription)
        {
            _code = code;
            _errDescription = errDescription;
            // Code and error are both assigned before any event fires, so every handler sees the
            // new pair. Handlers run on the calling thread, which for RequestCheckStatus is a pool
            // thread. Description is derived, so it is notified too.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("Code"));
                PropertyChanged(this, new PropertyChangedEventArgs("ErrDescription"));
                PropertyChanged(this, new PropertyChangedEventArgs("Description"));
            }
        }
    }
}
