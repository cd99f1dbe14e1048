/*
 * Finds the storage volumes that belong to USB devices and maps them back to drive roots.
 * GetDeviceStorages builds a table from volume name to drive root for removable drives, then walks
 * the present volume interfaces through GetDiskVolumeNames and keeps those whose volume appears in
 * the table. Volumes are filtered in one of two ways: by a "VEN_...&PROD_..." substring of the
 * device path, or by IsDevivePath, which opens the device and checks its bus type and its vendor
 * and product strings against the names given to the constructor. GetDiskVolumeNamesByID reaches
 * the same filter from a VID/PID pair by reading the device ID of the USB device's child.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.InteropServices;

namespace USBHelper.DeviceDetector
{
    public class Detector
    {
        /// <summary>
        /// 厂商名称
        /// </summary>
        private string VendorName;
        /// <summary>
        /// 产品名称
        /// </summary>
        private string ProductName;

        /// <summary>
        /// Stores the names that IsDevivePath compares against. A null or empty value for either
        /// name turns that comparison off, so with both empty the filter accepts any storage device
        /// on the USB bus.
        /// </summary>
        public Detector(string verdorName, string productName)
        {
            VendorName = verdorName;
            ProductName = productName;
        }

        private void LoadIds()
        {

        }

        /// <summary>
        /// Returns drive roots such as "E:\" for removable drives whose volume passes
        /// GetDiskVolumeNames. The join works on volume names. The table keys are upper-cased, and
        /// each enumerated name is upper-cased before lookup, because GetDiskVolumeNames keeps the
        /// case Windows returned. Volumes with no removable drive letter are dropped.
        /// </summary>
        public List<string> GetDeviceStorages()
        {
            LoadIds();
           
            List<string> storages = new List<string>();


            try
            {
                Hashtable diskVolumes = GetRemovableDiskName2VolumeNameTable();

                StringCollection disks = GetDiskVolumeNames();
                ArrayList sortDisksByName = new ArrayList(disks.Count);
                foreach (string diskVol in disks)
                {
                    object diskName = diskVolumes[diskVol.ToUpper()];
                    if (diskName != null)
                        sortDisksByName.Add(diskVolumes[diskVol.ToUpper()]);
                }

                // The values are drive root strings, so sorting orders them by letter: "E:\" comes
                // before "F:\".
                sortDisksByName.Sort();

                for (int i = 0; i < sortDisksByName.Count; i++)
                    storages.Add(sortDisksByName[i].ToString());
            }
            catch (Exception)
            {
                throw;
            }

            return storages;
        }

        /// <summary>
        /// Keys are upper-cased volume GUID paths and values are drive roots as returned by
        /// GetLogicalDrives. Only drives of removable type are included, and a drive whose volume
        /// lookup fails is left out.
        /// </summary>
        public Hashtable GetRemovableDiskName2VolumeNameTable()
        {
            Hashtable htDiskVolumes = new Hashtable();

            string[] disks = System.IO.Directory.GetLogicalDrives();
            if (disks != null)
            {
                foreach (string disk in disks)
                {
                    if (Native.GetDriveType(disk) == Native.DRIVE_REMOVABLE)
                    {
                        System.Text.StringBuilder volumeName = new System.Text.StringBuilder(1024);
                        if (Native.GetVolumeNameForVolumeMountPoint(disk, volumeName, volumeName.Capacity))
                            htDiskVolumes.Add(volumeName.ToString().ToUpper(), disk);
                    }
                }
            }

            return htDiskVolumes;
        }

        /// <summary>
        /// Resolves the VID/PID to USB child device IDs and uses only the first one. It parses that
        /// ID's VEN_ and PROD_ fields and filters volumes by them. Returns an empty collection when
        /// there is no child or when any of the three markers is missing.
        /// </summary>
        public StringCollection GetDiskVolumeNamesByID(string vendorID, string productID)
        {
            List<string> devicesID = GetUSBChildrenDeviceID(vendorID, productID);

            if (devicesID.Count == 0) return new StringCollection();

            string deviceID = devicesID[0].ToUpper();

            //USBSTOR\DISK&VEN_GENERIC&PROD_USB_FLASH_DISK&REV_8.07\9&802E7D&0&20080808202457515&0

            int vendorPos = deviceID.IndexOf("&VEN_");
            int productPos = deviceID.IndexOf("&PROD_");
            int revPos = deviceID.IndexOf("&REV_");

            if (vendorPos == -1 || productPos == -1 || revPos == -1) return new StringCollection();
            // Example: for "USBSTOR\DISK&VEN_ABC&PROD_XYZ&REV_1.00\...", the vendor starts 5
            // characters after "&VEN_" and runs up to "&PROD_", giving "ABC". The product skips
            // the 6 characters of "&PROD_" and runs up to "&REV_", giving "XYZ".
            string vendor = deviceID.Substring(vendorPos + 5,productPos - vendorPos - 5);
            string product = deviceID.Substring(productPos + 6, revPos - productPos - 6);
            return GetDiskVolumeNamesByName(vendor,product);
        }

        public StringCollection GetDiskVolumeNames()
        {
            return GetDiskVolumeNamesByName("", "");
        }

        /// <summary>
        /// Returns the volume GUID names of present volume interfaces that match. When a vendor is
        /// given, a device path matches if it contains "VEN_&lt;vendor&gt;", or
        /// "VEN_&lt;vendor&gt;&amp;PROD_&lt;product&gt;" when a product is also given. A product
        /// given without a vendor is ignored. When no vendor is given, each path goes through
        /// IsDevivePath instead, which applies the constructor's names.
        /// </summary>
        public StringCollection GetDiskVolumeNamesByName(string vendorName, string productName)
        {
            #region get volumename
            // Spaces become underscores to match the form device paths use. For example, "USB
            // Flash Disk" becomes "USB_FLASH_DISK".
            vendorName = vendorName.Replace(" ", "_").ToUpper();
            productName = productName.Replace(" ", "_").ToUpper();
            string name = string.Empty;
            if (vendorName.Length > 0)
            {
                name = string.Format("VEN_{0}", vendorName);
                if (productName.Length > 0) name = string.Format("{0}&PROD_{1}", name, productName);
            }
            #endregion

            StringCollection discVols = new StringCollection();
            // This is the same value listed as GUID_DEVINTERFACE_VOLUME in DeviceMonitor's
            // comments.
            Guid guid = new Guid("53f5630d-b6bf-11d0-94f2-00a0c91efb8b");

            IntPtr hardWareDeviceInfo = Native.SetupDiGetClassDevs(ref guid, 0, IntPtr.Zero, Native.DIGCF_DEVICEINTERFACE | Native.DIGCF_PRESENT);
            // An exception inside the loop is swallowed, and the volumes found so far are
            // returned. The finally frees the device info set in every case.
            try
            {
                Native.SP_DEVICE_INTERFACE_DATA deviceInfoData = new Native.SP_DEVICE_INTERFACE_DATA();

                // cbSize must hold the marshaled struct size before the enumeration call. The same
                // struct is then reused for every index.
                deviceInfoData.cbSize = Marshal.SizeOf(deviceInfoData);

                // Counts up from index zero until enumeration returns false, which marks the end
                // of the list.
                for (int i = 0; Native.SetupDiEnumDeviceInterfaces(hardWareDeviceInfo, IntPtr.Zero, ref guid, (uint)i, ref deviceInfoData); i++)
                {
                    string devicePath = GetDevicePath(hardWareDeviceInfo, ref deviceInfoData);
                    bool isMatchVendor = false;
                    if (!string.IsNullOrEmpty(name))
                    {
                        // A substring match on the upper-cased path, so a vendor prefix also
                        // matches longer vendor names.
                        isMatchVendor = devicePath.ToUpper().IndexOf(name) >= 0;
                    }
                    else
                    {
                        isMatchVendor = IsDevivePath(devicePath);//faster
                    }

                    if (isMatchVendor)
                    {
                        // GetVolumeNameForVolumeMountPoint expects the mount point to end with a
                        // backslash.
                        if (!devicePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                            devicePath = devicePath + System.IO.Path.DirectorySeparatorChar;//droid bug
                        System.Text.StringBuilder volumeName = new System.Text.StringBuilder(1024);
                        if (Native.GetVolumeNameForVolumeMountPoint(devicePath, volumeName, volumeName.Capacity))
                        {
                            discVols.Add(volumeName.ToString());
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                Native.SetupDiDestroyDeviceInfoList(hardWareDeviceInfo);//droid bug
            }
            return discVols;
        }
        
        /// <summary>
        /// Uses the two-call pattern. The first call passes no buffer, fails, and reports
        /// requiredSize; the second call fills the detail struct. Returns an empty string when
        /// either call fails, and an empty path cannot contain a vendor name.
        /// </summary>
        private static string GetDevicePath(IntPtr hDevInfo, ref Native.SP_DEVICE_INTERFACE_DATA devInterfaceData)
        {
            // Get the device path  

            // Get required buffer size by passing zero as size of buffer  
            int requiredSize = 0;
            if (!Native.SetupDiGetDeviceInterfaceDetail(hDevInfo, ref devInterfaceData, IntPtr.Zero, 0, ref requiredSize, IntPtr.Zero))
            {
                Native.SP_DEVICE_INTERFACE_DETAIL_DATA devInterfaceDetail = new Native.SP_DEVICE_INTERFACE_DETAIL_DATA();
                if (OSInfo.Bits == 64)
                {
                    devInterfaceDetail.cbSize = 8;
                }
                else
                {
                    devInterfaceDetail.cbSize = 5;
                }
                if (Native.SetupDiGetDeviceInterfaceDetail(hDevInfo, ref devInterfaceData, ref devInterfaceDetail, requiredSize, ref requiredSize, IntPtr.Zero))
                {
                    return devInterfaceDetail.DevicePath;
                }
                
            }

            return String.Empty;
        }

        /// <summary>
        /// Finds present USB device interfaces whose lower-cased path contains
        /// "vid_&lt;vid&gt;&amp;pid_&lt;pid&gt;". For each match it collects the instance IDs of
        /// the device's direct children by taking the first child and then walking its siblings.
        /// IDs from all matching devices are appended in enumeration order. An empty list means
        /// there was no match or the matches had no children.
        /// </summary>
        public static List<string> GetUSBChildrenDeviceID(string vid,string pid)
        {
            List<string> devices = new List<string>();

            // 当出现未在计算机的物理驱动器内发现磁盘错误时（当前没有磁盘被插入到驱动器内等），视为真正的报错，忽略

            #region 变量定义
            //需要获取的目标设备匹配ID  
            //VID_04FC&PID＿9880 该匹配字符串为设备管理器中“详细”页面硬件ID处内容
            string strTargetDevMatchID = string.Format("vid_{0}&pid_{1}",vid.ToLower(),pid.ToLower());
            int size = 0;

            Native.SP_DEVICE_INTERFACE_DATA deviceInfo = new Native.SP_DEVICE_INTERFACE_DATA();
            Native.SP_DEVINFO_DATA spDevInfoData = new Native.SP_DEVINFO_DATA();
            Native.SP_DEVICE_INTERFACE_DETAIL_DATA infoData = new Native.SP_DEVICE_INTERFACE_DETAIL_DATA();
            deviceInfo.cbSize = Marshal.SizeOf(deviceInfo);
            spDevInfoData.cbSize = Marshal.SizeOf(spDevInfoData);

            if (OSInfo.Bits == 64)
            {
                infoData.cbSize = 8;
            }
            else
            {
                infoData.cbSize = 5;
            }
            #endregion

            // Holds the error mode that SetErrorMode returns, so the finally can restore it even
            // when the method returns early or throws.
            int prevErrMode = 0;
            try
            {

                /* Prevent "Missing Disk" message box on Windows. */
                prevErrMode = Native.SetErrorMode(1);

                //GUID_DEVINTERFACE_USB_DEVICE
                Guid guid = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
                IntPtr hwDevInfo = Native.SetupDiGetClassDevs(ref guid,
                    0,
                    IntPtr.Zero,
                    Native.DIGCF_DEVICEINTERFACE | Native.DIGCF_PRESENT);
                if (hwDevInfo == IntPtr.Zero) return devices;

                for (int i = 0; Native.SetupDiEnumDeviceInterfaces(hwDevInfo, IntPtr.Zero, ref guid, (uint)i, ref deviceInfo); i++)
                {
                    // The first call only asks for the size. Because && short-circuits, the second
                    // call runs only after the first fails. The second call also fills
                    // spDevInfoData, which is what makes DevInst usable below.
                    if (!Native.SetupDiGetDeviceInterfaceDetail(hwDevInfo, ref deviceInfo, IntPtr.Zero, 0, ref size, IntPtr.Zero) &&
                        Native.SetupDiGetDeviceInterfaceDetail(hwDevInfo, ref deviceInfo, ref infoData, size, ref size, ref spDevInfoData))
                    {
                        string strDevicePath = infoData.DevicePath.ToLower();
                        if (strDevicePath.IndexOf(strTargetDevMatchID) >= 0)
                        {
                            // DevInst was filled by the detail call above.
                            int parentDevInfo = spDevInfoData.DevInst;
                            int childDevInfo = 0;
                            int ret = Native.CM_Get_Child(out childDevInfo, parentDevInfo, 0);
                            // Walks child then the child's siblings until the config-manager call
                            // returns non-zero.
                            while (ret == 0)
                            {
                                int bufferLen = 0;
                                // bufferLen is the ID length without its terminator, hence the +1
                                // capacity. The string is then cut back to that length.
                                Native.CM_Get_Device_ID_Size(ref bufferLen, childDevInfo, 0);
                                System.Text.StringBuilder text = new System.Text.StringBuilder(bufferLen + 1);
                                Native.CM_Get_Device_ID(childDevInfo, text, text.Capacity, 0);
                                string str = text.ToString();
                                str = str.Substring(0, bufferLen);
                                devices.Add(str);
                                ret = Native.CM_Get_Sibling(out childDevInfo, childDevInfo, 0);
                            }
                        }
                    }
                }

                Native.SetupDiDestroyDeviceInfoList(hwDevInfo);//droid bug

            }
            catch (Exception ex) { throw ex; }
            finally
            {
                Native.SetErrorMode(prevErrMode);
            }
            return devices;
        }

        /// <summary>
        /// Returns true only when all of these hold: the device at devicePath opens, it answers a
        /// standard storage property query, it reports the USB bus type, and its trimmed vendor and
        /// product strings equal the constructor's names, ignoring case. An empty name skips that
        /// comparison. The handle and both unmanaged buffers are released before returning.
        /// </summary>
        public bool IsDevivePath(string devicePath)
        {
            // An access value of 0 opens the device only to query its attributes, without read or
            // write rights.
            IntPtr device = Native.CreateFile(devicePath, 0, Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE, IntPtr.Zero, Native.OPEN_EXISTING, 0, IntPtr.Zero);
            if (device.ToInt32() == Native.INVALID_HANDLE_VALUE) return false;

            UInt32 returned = 0;
            Native.STORAGE_PROPERTY_QUERY query = new Native.STORAGE_PROPERTY_QUERY();
            query.PropertyId = Native.STORAGE_PROPERTY_ID.StorageDeviceProperty;
            query.QueryType = Native.STORAGE_QUERY_TYPE.PropertyStandardQuery;
            IntPtr ptrQuery = Marshal.AllocHGlobal(Marshal.SizeOf(query));
            Marshal.StructureToPtr(query, ptrQuery, true);

            Native.STORAGE_DEVICE_DESCRIPTOR result = new Native.STORAGE_DEVICE_DESCRIPTOR();
            // 1024 bytes leaves room for the descriptor plus the vendor and product strings stored
            // after it in the same buffer.
            IntPtr ptrResult = Marshal.AllocHGlobal(1024);
            Marshal.StructureToPtr(result, ptrResult, true);
            bool ok = false;
            
            UInt32 inBufferSize = Convert.ToUInt32(Marshal.SizeOf(query));
            UInt32 outBufferSize = 1024;
            bool success = Native.DeviceIoControl(device, Native.IOCTL_STORAGE_QUERY_PROPERTY,
                    ptrQuery,
                    inBufferSize,
                    ptrResult,
                    outBufferSize,
                    ref returned,
                    IntPtr.Zero);

            if (success)
            {
                object oResult = Marshal.PtrToStructure(ptrResult, typeof(Native.STORAGE_DEVICE_DESCRIPTOR));
                if (oResult != null)
                {
                    result = (Native.STORAGE_DEVICE_DESCRIPTOR)oResult;
                    if (result.BusType == Native.STORAGE_BUS_TYPE.BusTypeUsb)//如果是SATA转USB模式借口一样被认为是USB设备
                    {
                        //http://www.codeproject.com/KB/device/hddsn.aspx
                        //PSTORAGE_DEVICE_DESCRIPTOR 的计算方法
                        long ptrP = ptrResult.ToInt64();
                        string product = string.Empty;
                        string vendor = string.Empty;

                        // Offsets count from the start of the output buffer, so each string is
                        // read at the buffer address plus its offset. An offset of 0 means the
                        // field is absent, and the string stays empty.
                        if (result.ProductIdOffset > 0)
                            product = Marshal.PtrToStringAnsi((IntPtr)(ptrP + result.ProductIdOffset));

                        if (result.VendorIdOffset > 0)
                            vendor = Marshal.PtrToStringAnsi((IntPtr)(ptrP + result.VendorIdOffset));
                        product = product.Trim();
                        vendor = vendor.Trim();
                        if ((string.IsNullOrEmpty(VendorName) || string.Compare(vendor, VendorName, true) == 0)
                        && (string.IsNullOrEmpty(ProductName) || string.Compare(product, ProductName, true) == 0))
                        {
                            ok = true;
                        }
                    }
                }
            }

            Marshal.FreeHGlobal(ptrResult);
            Marshal.FreeHGlobal(ptrQuery);
            Native.CloseHandle(device);
            return ok;
        }

        /// <summary>
        /// Returns the device instance ID of the first child of dnDevInst, cut to the length
        /// CM_Get_Device_ID_Size reports.
        /// </summary>
        private string GetParentDeviceID(int dnDevInst)
        {
            int hChildDevInfo;
            Native.CM_Get_Child(out hChildDevInfo, dnDevInst, 0);
            int bufferLen = 0;
            Native.CM_Get_Device_ID_Size(ref bufferLen, hChildDevInfo, 0);
            System.Text.StringBuilder text = new System.Text.StringBuilder(bufferLen + 1);
            Native.CM_Get_Device_ID(hChildDevInfo, text, text.Capacity, 0);
            string str = text.ToString();
            str = str.Substring(0, bufferLen);
            return str;
        }
    }
}
