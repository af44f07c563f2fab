using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Alnotor.MobileSMARTS.ServerAdmin.ServerTree
{
    /// <summary>
    /// The editor of the main server node: the Windows service and the server settings. It shows
    /// the window's properties (its DataContext) and hands its buttons to the window's handlers.
    /// </summary>
    public partial class MainServerEditor : UserControl
    {
        public MainServerEditor(MainWindow window)
        {
            InitializeComponent();

            SetBinding(VisibilityProperty, new Binding("MainServerSelected") { Converter = new BooleanToVisibilityConverter() });
            AddHandler(Binding.SourceUpdatedEvent, new System.EventHandler<DataTransferEventArgs>(window.OnMainServerSourceUpdated));

            ButtonStartWinService.Click += window.ButtonStartWinService_Click;
            ButtonStopWinService.Click += window.ButtonStopWinService_Click;
            ButtonRestartWinService.Click += window.ButtonRestartWinService_Click;
            ButtonApplyMainServerSettings.Click += window.ButtonApplyMainServerSettings_Click;
        }
    }
}
