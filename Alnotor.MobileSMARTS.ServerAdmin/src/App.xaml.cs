using System.Windows;

namespace Alnotor.MobileSMARTS.ServerAdmin
{
    /// <summary>The server admin's start: opens MainWindow.</summary>
    public partial class App : Application
    {
    }
}
