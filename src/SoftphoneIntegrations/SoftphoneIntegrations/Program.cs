/*
 * Runs as a single-instance child process that loads softphone integration plugins with MEF and
 * drives them through JSON commands read one per line from stdin, keyed by a "type" field. Replies
 * and status events go out as JSON lines through SendJSONToConsole, which the CustomConsoleWriter
 * installed in Main passes on to the parent. Start loads and starts the parts, hooks their events
 * and then starts the USB scanner, whose device events are fanned out to the installed parts. The
 * static fields are shared across these paths and are set only by Start, so every command that
 * walks the parts needs Start to have run first.
 */
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Newtonsoft.Json;
using SoftphoneAddRemoveExFeatureInterface;
using SoftphoneIntegrationPartInterface;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UsbDeviceInfo;
using UsbDeviceScanner;
using UsbDeviceScannerInterface;

namespace SoftphoneIntegrations {
	static class Program {
        /// <summary>
        /// The named mutex is system-wide, so a second process sees it held and gives up in Main.
        /// With initiallyOwned true, the first process already owns it, and the WaitOne in Main
        /// acquires it again recursively.
        /// </summary>
        private static Mutex mutex = new Mutex(true, "{CC4FEF03-873B-48A1-BE86-E14262A7A514}");

        /// <summary>
        /// bool.Parse accepts "true" or "false" in any case. A bad configured value throws and is
        /// logged at 97, and autostart then stays false.
        /// </summary>
        private static string defaultAutostart = "false";

        private static CompositionContainer container;
        private static UsbDeviceScannerInterface.IUsbDeviceScanner usbDeviceScanner;
        /// <summary>
        /// Stays null until Start succeeds, so a SetPreferredSoftphone, SetPresence, Request or
        /// Stop command sent earlier throws NullReferenceException, which is caught and logged at
        /// 177.
        /// </summary>
        private static IEnumerable<ISoftphoneIntegrationPart> softphoneIntegrationParts;

        static void Main(string[] args) {
            try {
                // A zero timeout makes this a non-blocking check. An AbandonedMutexException,
                // raised when a previous owner exited without releasing, lands in the catch and
                // also ends the process.
                if (false == mutex.WaitOne(TimeSpan.Zero, true)) {
                    // Another instance is already running
                    return;
                }
            } catch (Exception) {
                return;
            }

            Logger.Write("Starting SoftphoneIntegrations...");

            // The handler only logs. It does not keep the process from terminating.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            bool autostart = bool.Parse(defaultAutostart);
            try {
                autostart = bool.Parse(ConfigurationManager.AppSettings["autostart"] ?? defaultAutostart);
            } catch (Exception ex) {
                Logger.Write("Program.Main: Missing appSettings configuration, " + ex.Message +  ". Using default autostart.");
            }
            bool started = false;
            Logger.Write(string.Format("SoftphoneIntegrations autostart={0}", autostart));

            // Installed before any JSON is sent, so the prefix added by SendJSONToConsole is
            // stripped. From here on, stray Console.WriteLine output without the prefix is
            // dropped.
            CustomConsoleWriter.SetToConsole();

            if (autostart) {
                try {
                    Start();
                    started = true;
                } catch (Exception ex) {
                    Logger.Write("Program.Main: Got an exception during autostart: " + ex.Message);
                }
            }

            // ReadLine returns null at end of input, for example when the parent closes stdin.
            // That ends the loop and then Main.
            while (true) {
                string input = Console.ReadLine();
                if (input == null) {
                    break;
                }
                Logger.Write("Got console input: " + input);

                if (false == String.IsNullOrEmpty(input)) {
                    try {
                        // Only "type" is read at first. Other fields are ignored here, and each
                        // branch below reads its own fields from the same input again.
                        var typeExample = new { type = "" };
                        var consoleInput = JsonConvert.DeserializeAnonymousType(input, typeExample);

                        // The reply lists only parts whose softphone is installed, for example
                        // {"type":"ActiveSoftphoneIntegrationsResponse","softphoneIntegrations":[{"name":...,"id":...,"microsoft":false}]}.
                        if (consoleInput.type == "RequestActiveSoftphoneIntegrations") {
                            var softphoneInfos = new { type = "ActiveSoftphoneIntegrationsResponse", softphoneIntegrations = new List<SoftphoneIntegrationInfo>() };
                            foreach (var part in softphoneIntegrationParts) {
                                if (part.IsSoftphoneInstalled) {
                                    var info = new SoftphoneIntegrationInfo {
                                        name = part.SoftphoneName,
                                        id = part.Id.ToString(),
                                        microsoft = part.IsLyncSoftphone
                                    };
                                    softphoneInfos.softphoneIntegrations.Add(info);
                                }
                            }
                            // Send back to console as JSON
                            SendJSONToConsole(softphoneInfos);
                        }

                        if (consoleInput.type == "SetPreferredSoftphone") {
                            var typeObj = new { type = "", id = "" };
                            string id = JsonConvert.DeserializeAnonymousType(input, typeObj).id;
                            // A missing or malformed id makes the Guid constructor throw, and the
                            // command is logged and skipped. Every installed part gets the same
                            // Guid and decides for itself whether it is meant.
                            Guid idGuid = new Guid(id);
                            foreach (var part in softphoneIntegrationParts) {
                                if (part.IsSoftphoneInstalled) {
                                    part.SoftphoneInFocus = idGuid;
                                }
                            }
                        }

                        if (consoleInput.type == "SetPresence") {
                            var typeObj = new { type = "", enabled = false};
                            // If "enabled" is absent, the template default of false is used, so
                            // {"type":"SetPresence"} disables presence.
                            bool enabled = JsonConvert.DeserializeAnonymousType(input, typeObj).enabled;
                            foreach (var part in softphoneIntegrationParts) {
                                if (part.IsSoftphoneInstalled) {
                                    if (part.IsSetPresenceSupported) {
                                        part.SetPresenceEnabled = enabled;
                                    }
                                }
                            }
                        }

                        if (consoleInput.type == "Start") {
                            // Stop never clears started, so a Start after a Stop is ignored and
                            // logged here.
                            if (false == started) {
                                Start();
                                started = true;
                            } else {
                                Logger.Write("Program.Main: Ignored console input 'Start' since already started.");
                            }
                        }

                        if (consoleInput.type == "Stop") {
                            Stop();
                        }
                    } catch (Exception ex) {
                        Logger.Write("Program.Main: Got an exception parsing/executing console input: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// The order matters: parts are loaded and started before the USB scanner, so devices
        /// already attached are delivered to running integrations. A failure in one part is caught
        /// inside the loop and does not stop the others. The "Start"/"Done" reply is sent even when
        /// loading failed.
        /// </summary>
        private static void Start() {
            Logger.Write("Start");

            try {
                LoadMEFParts();

                // If LoadMEFParts returned early, container is null. The resulting exception is
                // logged at 210, and softphoneIntegrationParts stays null.
                softphoneIntegrationParts = container.GetExportedValues<ISoftphoneIntegrationPart>();
                foreach (var softphone in softphoneIntegrationParts) {
                    try {
                        // Register listeners
                        (softphone as INotifyPropertyChanged).PropertyChanged += new PropertyChangedEventHandler(SoftphoneIntegrationPartPropertyChanged);
                        softphone.ExceptionFromWorkerThread += new ChangedHandler<Exception>(SoftphoneIntegrationPartExceptionFromWorkerThread);

                        if (softphone.IsSoftphoneInstalled) {
                            Logger.Write("Program.Start: Starting integration: Name=" + softphone.Name + " Softphone=" + softphone.SoftphoneName);
                            softphone.Start();
                            // Initial report
                            ReportSoftphoneStatusChange(softphone);
                        }
                    } catch (Exception ex) {
                        Logger.Write("Program.Start: Got an exception during start of a softphone integration: " + ex.Message);
                    }

                }

                InitUsbDeviceScanner();
            } catch (Exception ex) {
                Logger.Write("Program.Start: Got an exception during Start: " + ex.Message);
            }

            SendJSONToConsole(new { type = "Start", result = "Done" });
            Logger.Write("Start done");
        }

        /// <summary>
        /// Only started parts whose SoftphoneName equals "Zoom" (a case-sensitive comparison) are
        /// stopped. Every other part and the USB scanner keep running, and the "Stop"/"Done" reply
        /// is always sent.
        /// </summary>
        private static void Stop() {
            Logger.Write("Stop");
            foreach (var softphone in softphoneIntegrationParts) {
                if (softphone.IsStarted) {
                    Logger.Write("Program.Stop: Checking (started) integration: Name='" + softphone.Name + "' Softphone='" + softphone.SoftphoneName + "'");
                    if (softphone.SoftphoneName.Equals("Zoom")) { // Added check to allow Spotlight Handset button to turn off just the Zoom integration
                        try {
                            Logger.Write("Program.Stop: Stopping integration: Name=" + softphone.Name + " Softphone=" + softphone.SoftphoneName);
                            softphone.Stop();
                        } catch (Exception ex) {
                            Logger.Write("Program.Stop: Exception while stopping softphone integration: " + softphone.Name + " Exception=" + ex.ToString());
                        }
                    }
                }
            }
            SendJSONToConsole(new { type = "Stop", result = "Done" });
            Logger.Write("Stop done");
        }

        /// <summary>
        /// Runs on whatever thread the part raises the event from. Concurrent reports are kept from
        /// interleaving by the semaphore in CustomConsoleWriter.WriteLine, and changes to any other
        /// property are ignored.
        /// </summary>
        private static void SoftphoneIntegrationPartPropertyChanged(object sender, PropertyChangedEventArgs e) {
            try {
                if (e.PropertyName == "CurrentIntegrationState" || e.PropertyName == "SoftphoneName" || e.PropertyName == "IsSoftphoneInstalled" || e.PropertyName == "IsStarted") {
                    var softphone = sender as ISoftphoneIntegrationPart;
                    if (softphone != null) {
                        if (softphone.IsSoftphoneInstalled) {
                            ReportSoftphoneStatusChange(softphone);
                        }
                    }
                }
            } catch (Exception ex) {
                Logger.Write("Program.SoftphoneIntegrationPartPropertyChanged: Got an exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Only logs. The part keeps running and gets no response.
        /// </summary>
        private static void SoftphoneIntegrationPartExceptionFromWorkerThread(ISoftphoneIntegrationPart sender, Exception exception) {
            Logger.Write("Program.SoftphoneIntegrationPartExceptionFromWorkerThread: Got an exception from a plugin: " + exception.Message);
        }

        private static void ReportSoftphoneStatusChange(ISoftphoneIntegrationPart softphone) {
            // A part with no state yet sends nothing. Otherwise connected and information are
            // copied from the state into a StatusUpdateEvent line.
            var state = softphone.CurrentIntegrationState;
            if (state != null) {
                SendJSONToConsole(new { type = "StatusUpdateEvent", id = softphone.Id, name=softphone.SoftphoneName, connected = state.Connected, information = state.Information });
            }
        }

        /// <summary>
        /// The prefix marks the line for CustomConsoleWriter, which strips it before the text
        /// reaches the real stdout. Serialization or write errors are logged and never thrown to
        /// the caller.
        /// </summary>
        private static void SendJSONToConsole(object o) {
            try {
                string output = JsonConvert.SerializeObject(o);
                // Write to stdout and it will be picked up by parent
                Console.WriteLine(CustomConsoleWriter.MagicPrefix + output);
                Logger.Write("Writing " + output + " to console");
            } catch (Exception ex) {
                Logger.Write("Program.SendJSONToConsole: Got an exception: " + ex.Message);
            }
        }

        //
        // Unhandled exception tracking etc.
        //
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e_args) {
            // Logs the message, type, source and target site, one level of inner exception, the
            // stack trace and, for an AggregateException, each of its inner exceptions.
            Exception ex = (Exception)e_args.ExceptionObject;
            Logger.Write("=== Unhandled Exception Caught ===");
            Logger.Write("Exception Message: " + ex.Message);
            Logger.Write("Exception Type: " + ex.GetType().FullName);
            Logger.Write("Source: " + ex.Source);
            Logger.Write($"Target Site: {ex.TargetSite}");
            if (ex.InnerException != null) {
                Logger.Write("=== Inner Exception Details ===");
                Logger.Write("Inner Exception Message: " + ex.InnerException.Message);
                Logger.Write("Inner Exception Type: " + ex.InnerException.GetType().FullName);
                Logger.Write("Inner Exception Stack Trace: " + ex.InnerException.StackTrace);
            }
            Logger.Write("=== Stack Trace ===");
            Logger.Write(ex.StackTrace);
            if (ex is AggregateException aggregateException) {
                Logger.Write("=== Aggregate Exception Details ===");
                foreach (var innerException in aggregateException.InnerExceptions) {
                    Logger.Write("Inner Exception Message: " + innerException.Message);
                    Logger.Write("Inner Exception Type: " + innerException.GetType().FullName);
                    Logger.Write("Inner Exception Stack Trace: " + innerException.StackTrace);
                }
            }
            Logger.Write("=== End of Exception Details ===");
        }

        /// <summary>
        /// Runs at the end of Start, after the parts are started. Devices the scanner already lists
        /// as attached are pushed to the parts directly by the loop below.
        /// </summary>
        private static void InitUsbDeviceScanner() {
            usbDeviceScanner = new UsbDeviceScanner.UsbDeviceScanner();
            usbDeviceScanner.Start();
            usbDeviceScanner.FenlarioUsbHidDeviceAdded += OnUsbDeviceScannerFenlarioUsbHidDeviceAdded;
            usbDeviceScanner.FenlarioUsbHidDeviceRemoved += OnUsbDeviceScannerFenlarioUsbHidDeviceRemoved;
            //
            // Scan for already attached
            //
            foreach (var fenlarioHidDevice in usbDeviceScanner.AttachedFenlarioHidDevices) {
                // Send to softphone integrations
                AddDeviceToSoftphoneIntegrations(fenlarioHidDevice);
            }
        }

        private static void OnUsbDeviceScannerFenlarioUsbHidDeviceAdded(UsbHidDeviceInfo deviceInfo) {
            Logger.Write("Program.OnUsbDeviceScannerFenlarioUsbHidDeviceAdded");
            try {
                // An exception from one part ends the fan-out for the remaining parts and is
                // logged here rather than passed back into the scanner.
                AddDeviceToSoftphoneIntegrations(deviceInfo);
            } catch (Exception ex) {
                Logger.Write("Program.OnUsbDeviceScannerFenlarioUsbHidDeviceAdded: Got an exception: " + ex.Message);
            }
        }

        private static void OnUsbDeviceScannerFenlarioUsbHidDeviceRemoved(UsbHidDeviceInfo deviceInfo) {
            Logger.Write("Program.OnUsbDeviceScannerFenlarioUsbHidDeviceRemoved");
            try {
                RemoveDeviceToSoftphoneIntegrations(deviceInfo);
            } catch (Exception ex) {
                Logger.Write("Program.OnUsbDeviceScannerFenlarioUsbHidDeviceRemoved: Got an exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Parts implementing ISoftphoneAddRemoveExFeatureInterface get the full device info.
        /// Others get the device paths chosen by TelephonyDeviceUsbPaths. TelephonyDeviceUsbPaths
        /// never returns null, so an empty list is still passed when no collection matches.
        /// </summary>
        private static void AddDeviceToSoftphoneIntegrations(UsbHidDeviceInfo deviceInfo) {
            foreach (var softphone in softphoneIntegrationParts) {
                if (softphone.IsSoftphoneInstalled) {
                    var plugin2 = softphone as ISoftphoneAddRemoveExFeatureInterface;
                    if (plugin2 != null) {
                        plugin2.DeviceAdded(deviceInfo);
                    } else {
                        // Fall back to just sending TOP-COL01 and TOP_COL02 (only supported by Spotlight PC handset)
                        List<string> devicePaths = TelephonyDeviceUsbPaths(deviceInfo);
                        if (devicePaths != null) {
                            softphone.DeviceAdded(devicePaths);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors AddDeviceToSoftphoneIntegrations for removal, choosing between full info and
        /// device paths in the same way for each installed part.
        /// </summary>
        private static void RemoveDeviceToSoftphoneIntegrations(UsbHidDeviceInfo deviceInfo) {
            foreach (var softphone in softphoneIntegrationParts) {
                if (softphone.IsSoftphoneInstalled) {
                    var plugin2 = softphone as ISoftphoneAddRemoveExFeatureInterface;
                    if (plugin2 != null) {
                        plugin2.DeviceRemoved(deviceInfo);
                    } else {
                        List<string> devicePaths = TelephonyDeviceUsbPaths(deviceInfo);
                        if (devicePaths != null) {
                            softphone.DeviceRemoved(devicePaths);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Picks HID top-level collections by usage page: 0xff00 vendor-defined, 0x0B telephony and
        /// 0x0C consumer. Only the first collection on each page is used. For example, a device
        /// with collections on all three pages yields [vendor path, telephony path], while a device
        /// with only a 0x0C collection yields [consumer path].
        /// </summary>
        private static List<string> TelephonyDeviceUsbPaths(UsbHidDeviceInfo deviceInfo) {
            var vendorDefinedInterfaces = deviceInfo.TopLevelCollections.Where(p => p.MainUsagePage == 0xff00);
            var telephonyInterfaces = deviceInfo.TopLevelCollections.Where(p => p.MainUsagePage == 0x0b);
            var consumerControlInterfaces = deviceInfo.TopLevelCollections.Where(p => p.MainUsagePage == 0x0c);

            var usbPaths = new List<string>();
            if (vendorDefinedInterfaces.Any()) {
                usbPaths.Add(vendorDefinedInterfaces.FirstOrDefault().DevicePath);
            }
            if (telephonyInterfaces.Any()) {
                usbPaths.Add(telephonyInterfaces.FirstOrDefault().DevicePath);
            }
            // The consumer control path is added only when neither a vendor-defined nor a
            // telephony collection exists.
            if (consumerControlInterfaces.Any() && (!vendorDefinedInterfaces.Any() && !telephonyInterfaces.Any())) {
                // Fall back if neither TOP_COL01 or TOP_COL02 is to be found
                usbPaths.Add(consumerControlInterfaces.FirstOrDefault().DevicePath);
            }
            return usbPaths;
        }

        /// <summary>
        /// Builds the plugin catalog from each immediate subfolder of the executable's directory,
        /// matching files named *_Part.dll. The directory itself and deeper folders are not
        /// searched.
        /// </summary>
        private static void LoadMEFParts() {
            string assemblyPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);

            // Path.GetDirectoryName returns null for a root path. The return leaves
            // Program.container unset, so Start then fails and logs.
            if (assemblyPath == null) {
                return;
            }

            var folders = Directory.GetDirectories(assemblyPath, "*");

            var catalog = new AggregateCatalog();

            foreach (var folder in folders) {
                catalog.Catalogs.Add(new DirectoryCatalog(folder, "*_Part.dll"));
            }

            var container = new CompositionContainer(catalog);
            container.ComposeParts();

            // The local variable shadows the static field, so the field is set only once the
            // container has been built.
            Program.container = container;
        }
    }

    /// <summary>
    /// The lower-case property names become the JSON keys of the
    /// ActiveSoftphoneIntegrationsResponse entries. The id field holds the part's Guid as a string,
    /// and microsoft comes from IsLyncSoftphone.
    /// </summary>
    internal class SoftphoneIntegrationInfo {
        public string name { get; set; }
        public string id { get; set; }
        public bool microsoft { get; set; }
    }
}
