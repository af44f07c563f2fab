using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Alnotor.MobileSMARTS.Desktop.ViewModels
{
    // Base for objects that notify bindings of property changes.
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void RaisePropertyChanged(string propertyName) {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        // The property is named by an expression, e.g. () => Name.
        protected void RaisePropertyChanged<T>(Expression<Func<T>> property) {
            RaisePropertyChanged(((MemberExpression)property.Body).Member.Name);
        }
    }
}
