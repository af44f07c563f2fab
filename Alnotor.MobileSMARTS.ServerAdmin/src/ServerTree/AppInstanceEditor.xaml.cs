/*
 * A panel built by MainWindow and wired to it. The panel is visible only while its DataContext
 * reports ChildServerSelected, its binding source updates are forwarded to the window, and all of
 * its buttons run the window's handlers. Password edits are written straight to the selected tree
 * node's data or print config and reported to the window as source updates. The Init methods fill
 * the boxes without sending that change back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Alnotor.MobileSMARTS.ServerAdmin.ServerTree
{
    /// <summary>
    /// The editor of a database node: its data and print server settings, their state, and the
    /// buttons handed to the window's handlers. The passwords are no bindable property of a
    /// PasswordBox: the window fills them, and a change goes to the selected node's settings.
    /// </summary>
    public partial class AppInstanceEditor : UserControl
    {
        readonly MainWindow _window;
        /// <summary>
        /// True only while an Init method is filling a box, so PasswordChanged ignores the fill
        /// instead of writing it back as a user edit.
        /// </summary>
        bool _initPassword;

        public AppInstanceEditor(MainWindow window)
        {
            _window = window;
            InitializeComponent();

            // With no source given, the binding reads ChildServerSelected from this control's own
            // DataContext.
            SetBinding(VisibilityProperty, new Binding("ChildServerSelected") { Converter = new BooleanToVisibilityConverter() });
            // WPF raises SourceUpdated only for bindings marked NotifyOnSourceUpdated, so only
            // those edits reach the window's handler.
            AddHandler(Binding.SourceUpdatedEvent, new System.EventHandler<DataTransferEventArgs>(window.OnChildServerSourceUpdated));

            ButtonStartDataService.Click += window.ButtonStartDataService_Click;
            ButtonStopDataService.Click += window.ButtonStopDataService_Click;
            ButtonStartPrintService.Click += window.ButtonStartPrintService_Click;
            ButtonStopPrintService.Click += window.ButtonStopPrintService_Click;
            ButtonMoveDataServiceToInstanceFolder.Click += window.ButtonMoveDataServiceToInstanceFolder_Click;
            ButtonUnbindDataServiceDBFolder.Click += window.ButtonUnbindDataServiceDBFolder_Click;
            ButtonMovePrintServiceToInstanceFolder.Click += window.ButtonMovePrintServiceToInstanceFolder_Click;
            ButtonUnbindPrintServiceDBFolder.Click += window.ButtonUnbindPrintServiceDBFolder_Click;
            ButtonApllyAppSettings.Click += window.ButtonApllyAppSettings_Click;

            DataServicePassword.PasswordChanged += delegate
            {
                // Password edits are dropped while no node is selected.
                if (_initPassword || _window.SelectedAppTreeNode == null) { return; }
                _window.SelectedAppTreeNode.DataConfig.ImpersonatePassword = DataServicePassword.Password;
                // Reported to the window with null event arguments, like any other edit.
                _window.OnChildServerSourceUpdated(DataServicePassword, null);
            };
            PrintServicePassword.PasswordChanged += delegate
            {
                if (_initPassword || _window.SelectedAppTreeNode == null) { return; }
                _window.SelectedAppTreeNode.PrintConfig.ImpersonatePassword = PrintServicePassword.Password;
                _window.OnChildServerSourceUpdated(PrintServicePassword, null);
            };
        }

        public void InitDataServicePassword(string password)
        {
            _initPassword = true;
            // A null password becomes an empty box.
            DataServicePassword.Password = password ?? "";
            _initPassword = false;
        }

        public void InitPrintServicePassword(string password)
        {
            _initPassword = true;
            PrintServicePassword.Password = password ?? "";
            _initPassword = false;
        }
    }
}
