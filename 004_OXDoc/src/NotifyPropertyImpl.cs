using System;
using System.ComponentModel;

namespace MarketDataEngine
{
    /// <summary>
    /// Base for objects that raise PropertyChanged. When Sync is set and needs invoking, the event
    /// is raised through it; otherwise it is raised on the caller's thread.
    /// </summary>
    public class NotifyPropertyImpl : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual ISynchronizeInvoke Sync { get { return null; } }

        protected void RaisePropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler == null) return;
            var args = new PropertyChangedEventArgs(propertyName);
            var sync = Sync;
            if (sync != null && sync.InvokeRequired)
                sync.Invoke(handler, new object[] { this, args });
            else
                handler(this, args);
        }
    }
}
