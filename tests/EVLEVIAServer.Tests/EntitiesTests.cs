using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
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

		[Fact]
		public void ProcessPortFindsTheProcessThatListensOnAPort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			try {
				var found = EVLEVIAProcessPort.GetNetStatPortsByPortNumber(port);
				Assert.Equal(Process.GetCurrentProcess().Id, found.ProcessId);
				Assert.Equal(Process.GetCurrentProcess().ProcessName, found.ProcessName);
			} finally {
				listener.Stop();
			}
			Assert.Null(EVLEVIAProcessPort.GetNetStatPortsByPortNumber(port));
		}
	}
}
