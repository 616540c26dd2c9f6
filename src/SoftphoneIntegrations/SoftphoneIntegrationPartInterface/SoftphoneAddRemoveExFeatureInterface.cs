/*
 * Callbacks a part can also implement to receive whole USB HID device descriptions on attach and
 * detach.
 */
using UsbDeviceInfo;

namespace SoftphoneAddRemoveExFeatureInterface {
	public interface ISoftphoneAddRemoveExFeatureInterface {
		void DeviceAdded(UsbHidDeviceInfo deviceInfo);
		void DeviceRemoved(UsbHidDeviceInfo deviceInfo);
	}
}
