/*
 * Plain holder that pairs a drive letter with its volume name.
 */
namespace USBHelper.DeviceDetector
{
    public class StorageInfo
    {
        /// <summary>
        /// 盘符
        /// </summary>
        public string DiskName;
        public string VolumeName;
    }
}
