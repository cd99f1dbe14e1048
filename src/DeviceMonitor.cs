/*
 * Attaches to a window through NativeWindow and turns WM_DEVICECHANGE volume notifications into
 * OnDeviceChanged calls that carry a drive letter such as "E:". WndProc receives messages only
 * after a handle has been assigned, which DeviceProvider does. Only Arrival and RemoveComplete
 * broadcasts of the volume type are raised; other events and device types are passed to default
 * processing and then ignored.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace USBHelper.DeviceDetector
{
    /// <summary>
    /// 接收WM_DEVICECHANGE消息
    /// </summary>
    class DeviceMonitor : NativeWindow
    {
        #region Public Delcarations

        /// <summary>
        /// Values count up from 0x8000, so RemoveComplete is 0x8004. WndProc casts wParam straight
        /// to this enum.
        /// </summary>
        public enum DeviceEvent
        {
            Arrival = 0x8000,	// system detected a new device        
            QueryRemove,	    // wants to remove, may fail
            QueryRemoveFailed,  // removal aborted
            RemovePending,	    // about to remove, still avail.
            RemoveComplete,	    // device is gone
            Specific,	        // type specific event
            Custom,             // user-defined event
        }

        public const int WM_DEVICECHANGE = 0x0219;

        public event DeviceChangedEventHandler OnDeviceChanged;

        #endregion

        public DeviceMonitor()
        {
        }

        protected override void WndProc(ref Message m)
        {
            // Default processing runs first so the window still handles every message as usual.
            base.WndProc(ref m);
            if (m.Msg != WM_DEVICECHANGE) return;

            DeviceEvent de = (DeviceEvent)m.WParam.ToInt32();

            switch (de)
            {
                case DeviceEvent.Arrival://U盘插入
                case DeviceEvent.RemoveComplete://U盘卸载
                    // The common header is read first to check the device type. Only then is the
                    // larger volume layout read from the same pointer.
                    BroadcastHeader bh = (BroadcastHeader)Marshal.PtrToStructure(m.LParam, typeof(BroadcastHeader));
                    if (bh.Type != DeviceType.Volume) return;
                    Volume vol = (Volume)Marshal.PtrToStructure(m.LParam, typeof(Volume));
                    string usbDiskName = DecodeDriveLetter(vol.Mask);

                    if (OnDeviceChanged != null && usbDiskName != string.Empty)
                    {
                        OnDeviceChanged(de, System.IO.Path.Combine(usbDiskName, ""));
                    }
      
                    break;
            }

        }
       

        #region Private Delcarations

        [StructLayout(LayoutKind.Sequential)]
        private struct BroadcastHeader
        {
            public int Size;
            public DeviceType Type;
            int Reserved;
        }

        private enum DeviceType
        {
            OEM = 0,
            DeviceNode = 1,
            Volume = 2,
            Port = 3,
            Net = 4
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Volume
        {
            public int Size;
            public DeviceType Type;
            int Reserved;
            public int Mask;
            public int Flags;
        }

        private enum VolumeFlags
        {
            Media = 0x0001,
            Net = 0x0002
        }

        //http://msdn.microsoft.com/en-us/library/aa363215(VS.85).aspx
        //GUID_DEVINTERFACE_USB_DEVICE ->'{A5DCBF10-6530-11D2-901F-00C04FB951ED}'
        //GUID_DEVINTERFACE_DISK -> '{53F56307-B6BF-11D0-94F2-00A0C91EFB8B}'
        //GUID_DEVINTERFACE_VOLUME -> '{53F5630D-B6BF-11D0-94F2-00A0C91EFB8B}'
        //GUID_DEVINTERFACE_FLOPPY-> '{53F56311-B6BF-11D0-94F2-00A0C91EFB8B}'
        //GUID_DEVINTERFACE_CDROM-> '{53F56308-B6BF-11D0-94F2-00A0C91EFB8B}'

        private string DecodeDriveLetter(int unitMask)
        {
            // Bit 0 of the mask is A, bit 1 is B, and so on. For example, mask 0x10 shifts four
            // times and stops at 'E', giving "E:". Only the lowest set bit is reported.
            char i;
            for (i = 'A'; i <= 'Z'; i++)
            {
                if ((unitMask & 1) == 1) break;
                unitMask = unitMask >> 1;
            }

            // If no bit within A..Z is set, returns empty, which WndProc does not raise.
            if (i > 'Z') return string.Empty;

            return i + System.IO.Path.VolumeSeparatorChar.ToString();
        }

        #endregion
    }
}
