// Stand-in for the USB HID devices and the scanner that finds them, which can't be had here: the attached
// Fenlario devices are the JSON list of UsbHidDeviceInfo in the file named by the environment variable
// USB_DEVICES_FILE (no variable or no file: no device), polled for changes about twice a second.
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UsbDeviceInfo;
using UsbDeviceScannerInterface;

namespace UsbDeviceScanner {
	public class UsbDeviceScanner : IUsbDeviceScanner {
		private List<UsbHidDeviceInfo> attached;
		private Timer timer;

		public event Action<UsbHidDeviceInfo> FenlarioUsbHidDeviceAdded;
		public event Action<UsbHidDeviceInfo> FenlarioUsbHidDeviceRemoved;

		public IEnumerable<UsbHidDeviceInfo> AttachedFenlarioHidDevices {
			get { return attached; }
		}

		public void Start() {
			attached = ReadDevices();
			timer = new Timer(Poll, null, 500, Timeout.Infinite);
		}

		private void Poll(object state) {
			try {
				var devices = ReadDevices();
				foreach (var device in attached.Where(a => false == devices.Any(d => Key(d) == Key(a)))) {
					FenlarioUsbHidDeviceRemoved?.Invoke(device);
				}
				foreach (var device in devices.Where(d => false == attached.Any(a => Key(a) == Key(d)))) {
					FenlarioUsbHidDeviceAdded?.Invoke(device);
				}
				attached = devices;
			} catch (Exception ex) {
				Logger.Write("UsbDeviceScanner.Poll: Could not read the devices: " + ex.Message);
			}
			timer.Change(500, Timeout.Infinite);
		}

		private static List<UsbHidDeviceInfo> ReadDevices() {
			string file = Environment.GetEnvironmentVariable("USB_DEVICES_FILE");
			if (String.IsNullOrEmpty(file) || false == File.Exists(file)) {
				return new List<UsbHidDeviceInfo>();
			}
			return JsonConvert.DeserializeObject<List<UsbHidDeviceInfo>>(File.ReadAllText(file));
		}

		// A device is known by its device paths
		private static string Key(UsbHidDeviceInfo device) {
			return String.Join("|", device.TopLevelCollections.Select(c => c.DevicePath));
		}
	}
}
