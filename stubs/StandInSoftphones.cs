// Stand-in for the softphones (Zoom, Lync) and their integration plug-ins, which can't be had here: two MEF parts,
// built into StandInSoftphones/StandInSoftphones_Part.dll beside the program, that report in CurrentIntegrationState
// the device paths they hold, whether they are the softphone in focus and, where supported, whether presence is enabled.
using SoftphoneAddRemoveExFeatureInterface;
using SoftphoneIntegrationPartInterface;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using UsbDeviceInfo;

namespace StandInSoftphones {
	public abstract class StandInSoftphone : ISoftphoneIntegrationPart, INotifyPropertyChanged {
		private List<string> devicePaths = new List<string>();
		private bool setPresenceEnabled;
		private Guid softphoneInFocus;

		protected StandInSoftphone(string softphoneName, Guid id, bool isLyncSoftphone) {
			SoftphoneName = softphoneName;
			Id = id;
			IsLyncSoftphone = isLyncSoftphone;
		}

		public event PropertyChangedEventHandler PropertyChanged;
		public event ChangedHandler<Exception> ExceptionFromWorkerThread;

		public string Name { get { return SoftphoneName + " stand-in integration"; } }
		public string SoftphoneName { get; }
		public Guid Id { get; }
		public bool IsSoftphoneInstalled { get { return true; } }
		public bool IsLyncSoftphone { get; }
		public bool IsStarted { get; private set; }
		public bool IsSetPresenceSupported { get { return IsLyncSoftphone; } }

		public bool SetPresenceEnabled {
			get { return setPresenceEnabled; }
			set {
				setPresenceEnabled = value;
				OnPropertyChanged("CurrentIntegrationState");
			}
		}

		public Guid SoftphoneInFocus {
			get { return softphoneInFocus; }
			set {
				softphoneInFocus = value;
				OnPropertyChanged("CurrentIntegrationState");
			}
		}

		public IntegrationState CurrentIntegrationState {
			get {
				string information = "Devices: " + String.Join(", ", devicePaths) + "; in focus: " + (SoftphoneInFocus == Id);
				if (IsSetPresenceSupported) {
					information += "; presence enabled: " + SetPresenceEnabled;
				}
				return new IntegrationState { Connected = IsStarted, Information = information };
			}
		}

		public void Start() {
			IsStarted = true;
			OnPropertyChanged("IsStarted");
		}

		public void Stop() {
			IsStarted = false;
			OnPropertyChanged("IsStarted");
		}

		public void DeviceAdded(List<string> devicePaths) {
			this.devicePaths.AddRange(devicePaths);
			OnPropertyChanged("CurrentIntegrationState");
		}

		public void DeviceRemoved(List<string> devicePaths) {
			this.devicePaths.RemoveAll(devicePaths.Contains);
			OnPropertyChanged("CurrentIntegrationState");
		}

		private void OnPropertyChanged(string propertyName) {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}

	[Export(typeof(ISoftphoneIntegrationPart))]
	public class ZoomStandIn : StandInSoftphone, ISoftphoneAddRemoveExFeatureInterface {
		public ZoomStandIn() : base("Zoom", new Guid("c3477743-9ed1-403b-bbdc-a15058072f69"), false) {
		}

		public void DeviceAdded(UsbHidDeviceInfo deviceInfo) {
			DeviceAdded(deviceInfo.TopLevelCollections.Select(c => c.DevicePath).ToList());
		}

		public void DeviceRemoved(UsbHidDeviceInfo deviceInfo) {
			DeviceRemoved(deviceInfo.TopLevelCollections.Select(c => c.DevicePath).ToList());
		}
	}

	[Export(typeof(ISoftphoneIntegrationPart))]
	public class LyncStandIn : StandInSoftphone {
		public LyncStandIn() : base("Lync", new Guid("2c0dbb5e-e43f-42ea-b31a-f7f943d4eace"), true) {
		}
	}
}
