using ObvaVia;

namespace SOLNENIAClassLibrary
{
    /// <summary>
    /// Receives the driver's property-change notifications (connected through
    /// CICSDrv.ConnectToPropertyChangeSink) and raises them as ServerObjectPropertyChanged.
    /// </summary>
    public class CHFBDrvPropertyChangedSink
    {
        public event ServerObjectPropertyChangedEventHandler ServerObjectPropertyChanged;

        /// <summary>
        /// Called by the driver process when one of its objects changed.
        /// </summary>
        public void ObjectPropertyChanged(uint operation, string objectName)
        {
            ServerObjectPropertyChanged?.Invoke(this, new ServerObjectPropertyChangedEventArgs(operation, objectName));
        }
    }
}
