/*
 * Checks BriviNor entities: a ScannerDeviceList keeps its one device through Serialize and
 * Deserialize, EVLEVIAProcessPort finds the current process by a port it listens on and nothing
 * once it stops, and WTSApi.GetSessionIP takes the client address from a session leader's
 * SSH_CLIENT.
 */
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
			// Port 0 lets the system pick a free port, read back once the listener has started.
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

		// A process in a session of its own, whose leader's environment holds the given SSH_CLIENT, or none.
		private static string SessionIP(string sshClient)
		{
			var start = new ProcessStartInfo("setsid", "sh -c \"echo started; exec sleep 60\"") { UseShellExecute = false, RedirectStandardOutput = true };
			// Cleared first so an SSH_CLIENT of the test run itself cannot reach the null case.
			start.EnvironmentVariables.Remove("SSH_CLIENT");
			if (sshClient != null) {
				start.EnvironmentVariables["SSH_CLIENT"] = sshClient;
			}
			using (var leader = Process.Start(start)) {
				// Waiting for the echo means the shell has started before the lookup.
				leader.StandardOutput.ReadLine();
				try {
					return WTSApi.GetSessionIP(leader.Id);
				} finally {
					leader.Kill();
				}
			}
		}

		[Fact]
		public void SessionIPIsTheAddressOfTheSessionsRemoteClient()
		{
			Assert.Equal("192.0.2.7", SessionIP("192.0.2.7 50000 22"));
			// Without SSH_CLIENT the answer is the empty string.
			Assert.Equal("", SessionIP(null));
		}
	}
}
