/*
 * Public entry point that combines a Detector, which lists matching USB storage, with a
 * DeviceMonitor, which reports volume arrival and removal on a window. Arrival events are checked
 * against the detector's volume list before OnDeviceArrival fires, while removals are passed on
 * unchecked. GetStorageInfo is a static helper that reads the total and free bytes of a drive.
 */
using System;
using System.Collections.Specialized;
using System.Runtime.InteropServices;

namespace USBHelper.DeviceDetector
{
    /// <summary>
    /// 主要对外方法
    /// </summary>
    public class DeviceProvider
    {
        DeviceMonitor m_Monitor;
        Detector m_Detector;

        #region Privates Declarations
        /// <summary>
        /// Cluster counts come back as 32-bit ints; the byte sizes below are widened to long.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, EntryPoint = "GetDiskFreeSpace")]
        private static extern bool GetDiskFreeSpace(
            string pathName,
            ref int sectorsPerCluster,
            ref int bytesPerSector,
            ref int numberOfFreeClusters,
            ref int totalNumberOfClusters);

        #endregion

        #region Public Declarations

        public event DeviceArrivalEventHandler OnDeviceArrival;
        public event DeviceRemovalEventHandler OnDeviceRemoval;

        /// <summary>
        /// vendorID and productID become the Detector's vendor and product names, which
        /// IsDevivePath compares. A zero handle skips attaching the monitor, so neither event is
        /// ever raised.
        /// </summary>
        public DeviceProvider(IntPtr handle,string vendorID,string productID)
        {
            m_Detector = new Detector(vendorID, productID);
            m_Monitor = new DeviceMonitor();
            if (handle != IntPtr.Zero)
            {
                m_Monitor.AssignHandle(handle);
                m_Monitor.OnDeviceChanged += new DeviceChangedEventHandler(Monitor_OnDeviceChanged);
            }
        }

        /// <summary>
        /// Detaches the monitor from the window handle when the provider is collected.
        /// </summary>
        ~DeviceProvider()
        {
            m_Monitor.ReleaseHandle();
        }

        #endregion

        public string[] GetStorage()
        {
            return m_Detector.GetDeviceStorages().ToArray();
        }

        void Monitor_OnDeviceChanged(DeviceMonitor.DeviceEvent e, string path)
        {
            // The monitor passes "E:", which becomes "E:\", the root form
            // GetVolumeNameForVolumeMountPoint needs.
            path = string.Format("{0}\\", path);

            switch (e)
            {
                case DeviceMonitor.DeviceEvent.Arrival:
                    System.Text.StringBuilder volumeName = new System.Text.StringBuilder(1024);
                    Native.GetVolumeNameForVolumeMountPoint(path, volumeName, volumeName.Capacity);
                    // Rescans all volumes on each arrival. The event fires only if the arrived
                    // volume's name is among them, so drives that are not USB, or whose names
                    // don't match, raise nothing.
                    StringCollection devNames = m_Detector.GetDiskVolumeNames();

                    if (devNames.Contains(volumeName.ToString()))
                    {
                        if (OnDeviceArrival != null)
                        {
                            OnDeviceArrival(path);
                        }
                    }
                    break;
                case DeviceMonitor.DeviceEvent.RemoveComplete:
                    if (OnDeviceRemoval != null)
                    {
                        OnDeviceRemoval(path);
                    }

                    break;
            }
        }

        /// <summary>
        /// Returns a new CapacityInfo with its sizes left unset when diskName is empty or
        /// GetDiskFreeSpace fails.
        /// </summary>
        public static CapacityInfo GetStorageInfo(string diskName)
        {
            CapacityInfo info = new CapacityInfo();

            int sectorsPerCluster = 0, bytesPerSector = 0, numberOfFreeClusters = 0, totalNumberOfClusters = 0;

            if (!string.IsNullOrEmpty(diskName) &&
                GetDiskFreeSpace(diskName, ref sectorsPerCluster, ref bytesPerSector,
                    ref numberOfFreeClusters, ref totalNumberOfClusters))
            {
                // Multiplied as long, e.g. 8 sectors * 512 bytes * 1,000,000 clusters =
                // 4,096,000,000, which would overflow int arithmetic.
                info.TotalSize = (long)sectorsPerCluster * bytesPerSector * totalNumberOfClusters;
                info.FreeSize = (long)sectorsPerCluster * bytesPerSector * numberOfFreeClusters;
            }

            return info;
        }
    }
}
