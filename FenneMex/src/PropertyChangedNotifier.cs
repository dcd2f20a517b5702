using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace FenneMex
{
    /// <summary>
    /// Base of the classes shown in the UI: raises PropertyChanged, on the UI thread of the
    /// Windows Forms control or WPF dispatcher given to the constructor when there is one.
    /// </summary>
    public class PropertyChangedNotifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private readonly System.Windows.Forms.Control _Control;
        private readonly Dispatcher _Dispatcher;

        public PropertyChangedNotifier() { }

        public PropertyChangedNotifier(System.Windows.Forms.Control control) { _Control = control; }

        public PropertyChangedNotifier(Dispatcher dispatcher) { _Dispatcher = dispatcher; }

        protected void NotifyPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler == null) { return; }
            var args = new PropertyChangedEventArgs(propertyName);
            if (_Control != null && _Control.InvokeRequired) { _Control.BeginInvoke(handler, this, args); }
            else if (_Dispatcher != null && !_Dispatcher.CheckAccess()) { _Dispatcher.BeginInvoke(handler, this, args); }
            else { handler(this, args); }
        }

        /// <summary>
        /// Stores the value and notifies; returns false, and notifies nobody, when it did not change.
        /// </summary>
        protected bool SetPropertyAndNotifyIfNeeded<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value)) { return false; }
            field = value;
            NotifyPropertyChanged(propertyName);
            return true;
        }
    }
}
