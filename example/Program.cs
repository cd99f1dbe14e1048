using System;
using System.Windows.Forms;
using USBHelper.DeviceDetector;

namespace USBHelper.DeviceDetector.Example
{
    /// <summary>
    /// Lists the USB drives that match the vendor and product given on the command line (both
    /// optional) with their sizes, and adds a line on each arrival and removal.
    /// </summary>
    class MainForm : Form
    {
        readonly ListBox drives = new ListBox { Dock = DockStyle.Fill };
        readonly ListBox events = new ListBox { Dock = DockStyle.Bottom };
        readonly DeviceProvider provider;

        public MainForm(string vendor, string product)
        {
            Text = string.Format("USB drives: {0} {1}", vendor, product);
            Width = 640;
            Controls.Add(drives);
            Controls.Add(events);
            provider = new DeviceProvider(Handle, vendor, product);
            provider.OnDeviceArrival += path => Changed("arrival", path);
            provider.OnDeviceRemoval += path => Changed("removal", path);
            ListDrives();
        }

        void Changed(string what, string path)
        {
            events.Items.Add(string.Format("{0:T} {1} {2}", DateTime.Now, what, path));
            ListDrives();
        }

        void ListDrives()
        {
            drives.Items.Clear();
            foreach (string root in provider.GetStorage())
            {
                CapacityInfo info = DeviceProvider.GetStorageInfo(root);
                drives.Items.Add(string.Format("{0}  total {1:N0} bytes, free {2:N0} bytes", root, info.TotalSize, info.FreeSize));
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new MainForm(args.Length > 0 ? args[0] : "", args.Length > 1 ? args[1] : ""));
        }
    }
}
