using BriviNor.Entities;
using Xunit;

namespace EVLEVIAServer.Tests
{
	public class EntitiesTests
	{
		[Fact]
		public void ScannerDeviceListRoundTripsThroughJson()
		{
			var list = new ScannerDeviceList();
			list.DeviceList.Add(new ScannerDevice(3, "3", "Contoso Scanner", false));

			var device = Assert.Single(ScannerDeviceList.Deserialize(list.Serialize()).DeviceList);
			Assert.Equal(new object[] { 3, "3", "Contoso Scanner", false }, new object[] { device.Index, device.DeviceKey, device.DeviceName, device.IsLocal });
		}
	}
}
