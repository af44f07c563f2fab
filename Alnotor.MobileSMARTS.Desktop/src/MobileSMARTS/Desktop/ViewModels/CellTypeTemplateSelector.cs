/*
 * Returns null for every item, so this selector chooses no template.
 */
using System.Windows;
using System.Windows.Controls;

namespace Alnotor.MobileSMARTS.Desktop.ViewModels
{
    public class CellTypeTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            return null;
        }
    }
}
