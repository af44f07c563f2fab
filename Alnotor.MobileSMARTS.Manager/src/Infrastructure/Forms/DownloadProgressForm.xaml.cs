/*
 * Downloads the MobileSMARTS platform installer into the temp folder as soon as the window loads,
 * shows progress in a bar and closes itself when the transfer ends. DownloadPath is set right away
 * to the target file, while DialogResult, set on closing, is true only for a download that
 * finished without error or cancellation. The download URL comes from ServerPath, with a built-in
 * default when it is empty.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows;

namespace Alnotor.Infrastructure.Forms
{
    public partial class DownloadProgressForm : Window
    {
        /// <summary>
        /// Passed as the download's user state, so the event handlers know which file an event
        /// belongs to.
        /// </summary>
        public enum DownloadFileType
        {
            MobileSmartsPlatform
        }

        public string DownloadPath { get; set; }

        private WebClient _wc = new WebClient();
        private bool complited = false;

        public DownloadProgressForm()
        {
            InitializeComponent();
            this.Loaded += DownloadProgressForm_Loaded;
        }

        private void DownloadProgressForm_Loaded(object sender, RoutedEventArgs e)
        {
            DownloadPath = StartDownloadMSPlatform();
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            _wc.CancelAsync();
            _wc = null;
            this.Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Every close, including the cancel button or the window's close box, reports the
            // completion flag as the dialog result.
            DialogResult = complited;
            base.OnClosing(e);
        }

        public string ServerPath { get; set; }
        
        protected virtual string StartDownloadMSPlatform()
        {
            // A fixed name in the temp folder, so every download targets the same file.
            string destFile = Path.Combine(Path.GetTempPath(),"MobileSMARTS.msi");

            if (string.IsNullOrEmpty(ServerPath))
                ServerPath = "https://vendor.example/downloads/MobileSMARTS.msi";

            _downloadFile(ServerPath, destFile, DownloadFileType.MobileSmartsPlatform);

            return destFile;
        }

        protected virtual void _downloadFile(string url, string destFile, DownloadFileType fileType)
        {
            _wc.DownloadFileCompleted += wc_DownloadFileCompleted;
            _wc.DownloadProgressChanged += wc_DownloadProgressChanged;
            // Asynchronous, so this returns and the path is recorded before the file exists.
            _wc.DownloadFileAsync(new Uri(url), destFile, fileType);
        }

        private void wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            DownloadFileType fileType = (DownloadFileType)e.UserState;
            switch (fileType)
            {
                case DownloadFileType.MobileSmartsPlatform:
                    // UI updates go through the window's Dispatcher.
                    Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        // Success needs both no error and no cancellation.
                        complited = e.Error == null && !e.Cancelled;
                        Close();
                    }));
                    break;
            }
        }

        private void wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            DownloadFileType fileType = (DownloadFileType)e.UserState;
            switch (fileType)
            {
                case DownloadFileType.MobileSmartsPlatform:
                    Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        progressBar.Value = e.ProgressPercentage;
                    }));
                    break;
            }
        }
    }
}
