using USBHelper.DeviceDetector;
using Xunit;

public class DeviceProviderTests
{
    [Fact]
    public void GetStorageInfo_EmptyName_GivesZeros()
    {
        CapacityInfo info = DeviceProvider.GetStorageInfo("");
        Assert.Equal(0, info.TotalSize);
        Assert.Equal(0, info.FreeSize);
    }
}
