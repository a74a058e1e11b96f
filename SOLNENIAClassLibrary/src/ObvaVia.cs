namespace ObvaVia
{
    public delegate bool ServerObjectPropertyChangedEventHandler(object sender, ServerObjectPropertyChangedEventArgs e);

    /// <summary>
    /// Arguments of the driver's property-change notification: the operation code and the name of
    /// the driver object that changed.
    /// </summary>
    public class ServerObjectPropertyChangedEventArgs : System.EventArgs
    {
        public ServerObjectPropertyChangedEventArgs(uint operation, string objectName)
        {
            Operation = operation;
            ObjectName = objectName;
        }

        public uint Operation { get; }

        public string ObjectName { get; }
    }
}
