using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using USBHelper.DeviceDetector;
using Xunit;

/// <summary>
/// Runs the library on the stand-in (stubs/winapi.c) with device tables that each test writes.
/// </summary>
public class DeviceDetectorTests
{
    const string Kingston = "/|E|usb|0951|1666|Kingston|DataTraveler 3.0|PMAP|60A4|{6b3c7f1e-2d4a-11ef-9a1b-806e6f6e6963}";
    const string KingstonVolume = @"\\?\Volume{6b3c7f1e-2d4a-11ef-9a1b-806e6f6e6963}\";
    const string Generic = "-|F|usb|058F|6387|Generic|Flash Disk|8.07|9A3F|{0f1e2d3c-4b5a-11ef-8c7d-806e6f6e6963}";
    const string KingstonMicro = "-|G|usb|0951|16A5|Kingston|DT Micro|1.00|77AB|{5d6e7f80-1a2b-11ef-8c7d-806e6f6e6963}";
    const string KingstonMicroVolume = @"\\?\Volume{5d6e7f80-1a2b-11ef-8c7d-806e6f6e6963}\";
    const string SataDisk = "/|C|sata|-|-|Samsung|SSD 870|SVT0|S6PN|{a1b2c3d4-5e6f-11ef-8a9b-806e6f6e6963}";

    /// <summary>
    /// Plugs in exactly the given devices.
    /// </summary>
    static void Attach(params string[] devices)
    {
        string table = Path.Combine(Path.GetTempPath(), "usbhelper-devices.txt");
        File.WriteAllLines(table, devices);
        Environment.SetEnvironmentVariable("USBHELPER_DEVICES", table);
    }

    [Fact]
    public void GetStorage_ListsMatchingUsbDrive()
    {
        Attach(Kingston, Generic);
        Assert.Equal(new[] { "/" }, new DeviceProvider(IntPtr.Zero, "Kingston", "DataTraveler 3.0").GetStorage());
    }

    [Fact]
    public void GetStorage_FiltersByNameAndBus()
    {
        Attach(Kingston);
        Assert.Equal(new[] { "/" }, new DeviceProvider(IntPtr.Zero, "", "").GetStorage());
        Assert.Empty(new DeviceProvider(IntPtr.Zero, "Kingston", "Flash Disk").GetStorage());

        Attach(SataDisk);
        Assert.Empty(new DeviceProvider(IntPtr.Zero, "", "").GetStorage());
    }

    [Fact]
    public void GetStorageInfo_GivesDriveSizes()
    {
        Attach(Kingston);
        CapacityInfo info = DeviceProvider.GetStorageInfo("/");
        Assert.Equal(new DriveInfo("/").TotalSize, info.TotalSize);
        Assert.True(info.FreeSize > 0 && info.FreeSize <= info.TotalSize);

        info = DeviceProvider.GetStorageInfo("");
        Assert.Equal(0, info.TotalSize);
        Assert.Equal(0, info.FreeSize);
    }

    [Fact]
    public void DeviceEvents_ArrivalOfMatchingStick_IsRaisedWithItsDrive()
    {
        Attach(Kingston, Generic);
        using (Form form = new Form())
        {
            var arrivals = new List<string>();
            var provider = new DeviceProvider(form.Handle, "Kingston", "DataTraveler 3.0");
            provider.OnDeviceArrival += arrivals.Add;

            DeviceBroadcast.Send(form.Handle, DeviceBroadcast.Arrival, 0x10);
            Assert.Equal(new[] { "E" + Path.VolumeSeparatorChar + "\\" }, arrivals);
        }
    }

    [Fact]
    public void DeviceEvents_OtherStickRemovalAndNoLetter()
    {
        Attach(Kingston, Generic);
        using (Form form = new Form())
        {
            var arrivals = new List<string>();
            var removals = new List<string>();
            var provider = new DeviceProvider(form.Handle, "Kingston", "DataTraveler 3.0");
            provider.OnDeviceArrival += arrivals.Add;
            provider.OnDeviceRemoval += removals.Add;

            DeviceBroadcast.Send(form.Handle, DeviceBroadcast.Arrival, 0x20);
            Assert.Empty(arrivals);

            DeviceBroadcast.Send(form.Handle, DeviceBroadcast.RemoveComplete, 0x20);
            DeviceBroadcast.Send(form.Handle, DeviceBroadcast.RemoveComplete, 0);
            Assert.Equal(new[] { "F" + Path.VolumeSeparatorChar + "\\" }, removals);
        }
    }

    [Fact]
    public void GetDiskVolumeNamesByName_FindsVolumesOfVendorAndProduct()
    {
        Attach(Kingston, Generic, KingstonMicro);
        Detector detector = new Detector("", "");
        Assert.Equal(new[] { KingstonVolume }, detector.GetDiskVolumeNamesByName("Kingston", "DataTraveler 3.0").Cast<string>());
        Assert.Equal(new[] { KingstonVolume, KingstonMicroVolume }, detector.GetDiskVolumeNamesByName("Kingston", "").Cast<string>());
    }

    [Fact]
    public async Task GetDiskVolumeNamesByID_FindsOnlyThatDevice()
    {
        Attach(Kingston, Generic);
        // The sibling walk must end even though the Kingston stick has a sibling.
        Task<List<string>> children = Task.Run(() => Detector.GetUSBChildrenDeviceID("0951", "1666"));
        Assert.Same(children, await Task.WhenAny(children, Task.Delay(10000)));
        Assert.Equal(new[] { @"USBSTOR\DISK&VEN_KINGSTON&PROD_DATATRAVELER_3.0&REV_PMAP\60A4&0" }, await children);

        Detector detector = new Detector("", "");
        Assert.Equal(new[] { KingstonVolume }, detector.GetDiskVolumeNamesByID("0951", "1666").Cast<string>());
        Assert.Empty(detector.GetDiskVolumeNamesByID("1234", "5678"));
    }
}
