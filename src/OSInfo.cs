using System;

namespace USBHelper.DeviceDetector
{
    /// <summary>
    /// 运行环境信息
    /// </summary>
    static class OSInfo
    {
        /// <summary>
        /// Bitness of the running process, 64 or 32.
        /// </summary>
        public static int Bits
        {
            get { return IntPtr.Size * 8; }
        }
    }
}
