namespace Intel.Tools.DeviceManager
{
    /// <summary>
    /// Receives one line of progress text, such as the DIFxAPI log lines that Driver.Install
    /// relays.
    /// </summary>
    public delegate void ReceiveMessageDelegate(string message);
}
