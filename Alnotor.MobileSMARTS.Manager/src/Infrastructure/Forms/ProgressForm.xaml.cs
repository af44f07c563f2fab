using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Alnotor.Infrastructure.Forms
{
    /// <summary>
    /// Простая форма для выдачи прогресс сообщения "с прогресс баром".
    /// Не требует ни внешних файлов, ни иной инициализации - достаточно подключить
    /// Но - открывается и закрывается в отдельной нити.
    /// Использование:
    /// В одном месте - зовём OpenInThread.
    /// Где-то внутри периодически - InstallationProcessCallBack(процент);
    /// В конце - зовём CloseInThread.
    /// Можно вызывать кучу раз. Если закрыть снова - не страшно
    /// </summary>
    public partial class ProgressForm : Window
    {
        /// <summary>
        /// Shared by every thread; only one progress window is tracked at a time.
        /// </summary>
        static ProgressForm current;

        public ProgressForm()
        {
            InitializeComponent();
        }

        #region Зовы для установки текста

        public static void OpenInThread()
        {
            // Closing first keeps at most one window and one dispatcher thread alive per call.
            CloseInThread();
            // Set once the window is shown (or failed), so that a CloseInThread right after this call finds it.
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread thr = new Thread(() =>
            {
                try
                {
                    current = new ProgressForm();
                    // Closing the window shuts its dispatcher down, which ends the loop below and the thread.
                    current.Closed += (s, e) => System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Background);
                    current.Show();
                    shown.Set();
                    // Blocks this thread until its dispatcher shuts down (when the window closes); the
                    // background flag lets the process exit while it is open.
                    System.Windows.Threading.Dispatcher.Run(); // Entering WPF Thread's message loop                            
                }
                catch
                {
                    //Тут конечно вообще паника должна быть. Но, мы имеем дело с ProgressForm - значит
                    //на нас  возложена только функция установки. А это вспомогательная информация.
                    shown.Set();
                }
            });
            // WPF windows require an STA thread.
            thr.SetApartmentState(ApartmentState.STA);
            thr.Priority = ThreadPriority.AboveNormal;
            thr.IsBackground = true;
            thr.Start();
            shown.WaitOne();
        }

        #endregion

        public static void CloseInThread()
        {
            if (current != null)
            {
                try
                {
                    // Invoke blocks the caller until the window's own thread has closed it, since
                    // the window cannot be touched from another thread.
                    current.Dispatcher.Invoke(new Action(() =>
                    {
                        current.Close();
                    }));
                }
                catch
                {
                    //Неважно, если закроем плохо. 
                }
                // Reset even when Close failed, so later calls become no-ops instead of repeating
                // the failure.
                current = null;
            }
        }

        #region Зовы для установки текста

        public static void InstallationProcessCallBack(int percent)
        {
            // A local copy keeps the reference stable if CloseInThread clears the field meanwhile.
            var form = current;
            if (form == null) return;
            // BeginInvoke does not wait for the UI thread, so the percentage arrives
            // asynchronously.
            form.Dispatcher.BeginInvoke(new Action(() =>
            {
                form.progressBar.Value = percent;
            }));
        }

        #endregion


    }
}
