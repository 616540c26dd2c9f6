/*
 * Defines the contract for a pluggable softphone integration: its identity and capability flags,
 * the presence and focus settings, a connected/information state snapshot, start and stop, and the
 * lists of device paths added or removed. Errors from worker threads are raised through the
 * generic ChangedHandler event, which passes the sending part along with the value.
 */
using System;
using System.Collections.Generic;

namespace SoftphoneIntegrationPartInterface {
	public delegate void ChangedHandler<T>(ISoftphoneIntegrationPart sender, T value);

	public class IntegrationState {
		public bool Connected { get; set; }
		public string Information { get; set; }
	}

	public interface ISoftphoneIntegrationPart {
		string Name { get; }
		string SoftphoneName { get; }
		Guid Id { get; }
		bool IsSoftphoneInstalled { get; }
		bool IsLyncSoftphone { get; }
		bool IsStarted { get; }
		bool IsSetPresenceSupported { get; }
		bool SetPresenceEnabled { get; set; }
		Guid SoftphoneInFocus { get; set; }
		IntegrationState CurrentIntegrationState { get; }

		event ChangedHandler<Exception> ExceptionFromWorkerThread;

		void Start();
		void Stop();
		void DeviceAdded(List<string> devicePaths);
		void DeviceRemoved(List<string> devicePaths);
	}
}
