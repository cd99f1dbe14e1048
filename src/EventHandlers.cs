namespace USBHelper.DeviceDetector
{
    /// <summary>
    /// path is the drive root of the arrived volume, e.g. "E:\".
    /// </summary>
    public delegate void DeviceArrivalEventHandler(string path);

    /// <summary>
    /// path is the drive root of the removed volume, e.g. "E:\".
    /// </summary>
    public delegate void DeviceRemovalEventHandler(string path);

    delegate void DeviceChangedEventHandler(DeviceMonitor.DeviceEvent e, string path);
}
