/*
 * Tracks unsaved changes: every property change notification marks the object dirty, and Clearing
 * resets it. Dirty and Clear are notified only when the state actually flips.
 */
namespace Alnotor.MobileSMARTS.Desktop.ViewModels
{
    // Base for objects that track their changes.
    // It provides appropriate properties.
    public abstract class DirtyObject : ObservableObject
    {
        bool _dirty;
        /// <summary>
        /// Set while Dirty and Clear are being notified, so those notifications do not mark the
        /// object dirty again.
        /// </summary>
        bool _inDirtingState;

        protected void Dirting() {
            SetDirtyState(true);
        }

        public void Clearing() {
            SetDirtyState(false);
        }

        void SetDirtyState(bool newState) {
            if (_dirty != newState) {
                _inDirtingState = true;
                _dirty = newState;
                RaisePropertyChanged(() => Dirty);
                RaisePropertyChanged(() => Clear);
                _inDirtingState = false;
            }
        }

        public override void RaisePropertyChanged(string propertyName) {
            if (!_inDirtingState) {
                Dirting();
            }
            base.RaisePropertyChanged(propertyName);
        }

        // Gets value showing, does objet contain changes
        public bool Dirty { get { return _dirty; } }

        public bool Clear { get { return !_dirty; } }
    }
}
