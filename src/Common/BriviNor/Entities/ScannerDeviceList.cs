/*
 * Wraps the scanner devices so that Json.NET writes them as one object whose DeviceList property
 * holds the array, and reads that same shape back.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BriviNor.Entities
{
	public class ScannerDeviceList
	{
		public ScannerDeviceList()
		{
			this.DeviceList = new List<ScannerDevice> ();
		}
		public List<ScannerDevice> DeviceList { get; set; }

		public static ScannerDeviceList Deserialize(string json)
		{
			return JsonConvert.DeserializeObject<ScannerDeviceList> (json);
		}

		public string Serialize()
		{
			return JsonConvert.SerializeObject(this);
		}
	}
}
