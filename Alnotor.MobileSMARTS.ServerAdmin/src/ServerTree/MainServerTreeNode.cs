using System.Collections.ObjectModel;

namespace Alnotor.MobileSMARTS.ServerAdmin.ServerTree
{
    /// <summary>The root of the server tree: the local Mobile SMARTS server and its databases.</summary>
    public class MainServerTreeNode
    {
        ObservableCollection<ServerAppTreeNode> _servers = new ObservableCollection<ServerAppTreeNode>();

        public string DisplayString { get; set; }

        public ObservableCollection<ServerAppTreeNode> Servers { get { return _servers; } }

        public override string ToString()
        {
            return DisplayString;
        }
    }
}
