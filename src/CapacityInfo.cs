namespace USBHelper.DeviceDetector
{
    /// <summary>
    /// Total and free size of a drive, in bytes.
    /// </summary>
    public class CapacityInfo
    {
        public long TotalSize;
        public long FreeSize;
    }
}
