/*
 * Describes a USB HID device by its top-level collections, each with a main usage page and a
 * device path.
 */
using System.Collections.Generic;

namespace UsbDeviceInfo {
	public class UsbHidDeviceInfo {
		public List<TopLevelCollection> TopLevelCollections { get; set; }
	}

	public class TopLevelCollection {
		public ushort MainUsagePage { get; set; }
		public string DevicePath { get; set; }
	}
}
