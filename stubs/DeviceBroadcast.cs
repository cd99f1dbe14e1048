// Stand-in for Windows' WM_DEVICECHANGE broadcast, for the tests on Mono: sends a window a
// DEV_BROADCAST_VOLUME through Mono's internal XplatUI.SendMessage, which reaches every
// NativeWindow assigned to that handle.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

static class DeviceBroadcast
{
    public const int Arrival = 0x8000;
    public const int RemoveComplete = 0x8004;

    /// <summary>
    /// unitMask has one bit a drive letter, bit 0 for A, e.g. 0x10 for E.
    /// </summary>
    public static void Send(IntPtr window, int eventCode, int unitMask)
    {
        Type xplatUI = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI");
        Type msg = typeof(Form).Assembly.GetType("System.Windows.Forms.Msg");
        MethodInfo send = xplatUI.GetMethod("SendMessage", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
            null, new Type[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null);
        IntPtr volume = Marshal.AllocHGlobal(20);
        try
        {
            Marshal.WriteInt32(volume, 0, 20);       // dbcv_size
            Marshal.WriteInt32(volume, 4, 2);        // dbcv_devicetype: DBT_DEVTYP_VOLUME
            Marshal.WriteInt32(volume, 8, 0);        // dbcv_reserved
            Marshal.WriteInt32(volume, 12, unitMask);
            Marshal.WriteInt32(volume, 16, 0);       // dbcv_flags
            send.Invoke(null, new object[] { window, Enum.ToObject(msg, 0x0219), new IntPtr(eventCode), volume });
        }
        finally
        {
            Marshal.FreeHGlobal(volume);
        }
    }
}
