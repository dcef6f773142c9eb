/*
 * Holds one scanner source as reported to clients: its position in the source list, a key, a
 * display name and whether it is local. The parameterless constructor gives index 0, empty strings
 * and local.
 */
using System;

namespace BriviNor.Entities
{
	public class ScannerDevice
	{
		public ScannerDevice(){
			this.Index = 0;
			this.DeviceKey = "";
			this.DeviceName = "";
			this.IsLocal = true;
		}

		public ScannerDevice(int index, string deviceKey, string deviceName, bool isLocal){
			this.Index = index;
			this.DeviceKey = deviceKey;
			this.DeviceName = deviceName;
			this.IsLocal = isLocal;
		}
		public int Index { get; set; }
		public string DeviceKey { get; set; }
		public string DeviceName { get; set; }
		public bool IsLocal { get; set; }
	}
}
