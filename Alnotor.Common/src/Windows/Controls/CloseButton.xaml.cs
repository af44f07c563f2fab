/*
 * A Button subclass whose constructor loads its companion XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Alnotor.Windows.Controls
{
    public partial class CloseButton : Button
    {
        public CloseButton() {
            InitializeComponent();
        }
    }
}
