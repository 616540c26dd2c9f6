/*
 * Runs the built SoftphoneIntegrations.exe under mono in a fresh temporary working folder, sends
 * it commands and checks the lines it prints, the latest status each part reports and the log it
 * writes in that folder. Each test owns one Child, which is killed on dispose. Started sends Start
 * and waits for its answer before a test sends its own commands. The attached USB devices come
 * from a temp JSON file built by Device and named in USB_DEVICES_FILE, and replacing that file
 * changes what the program sees.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

namespace SoftphoneIntegrations.Tests {
	// Drives the built program under mono as its parent app does: one JSON command a line on stdin, JSON lines on stdout.
	public class ProgramTests {
		/// <summary>
		/// These are the ids the Zoom and Lync parts report, matched against the ids in the list
		/// response.
		/// </summary>
		const string Zoom = "c3477743-9ed1-403b-bbdc-a15058072f69";
		const string Lync = "2c0dbb5e-e43f-42ea-b31a-f7f943d4eace";
		const string Start = "{\"type\":\"Start\"}";
		const string List = "{\"type\":\"RequestActiveSoftphoneIntegrations\"}";
		/// <summary>
		/// Milliseconds that each wait in Child allows: for one line, for a log text, or for the
		/// exit.
		/// </summary>
		const int Wait = 20000;
		static readonly string ProgramFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../bin"));

		class Child : IDisposable {
			readonly Process process;
			/// <summary>
			/// The output reader thread adds each line here and Until drains it, so lines that
			/// arrive before a test asks for them are kept in order.
			/// </summary>
			readonly BlockingCollection<string> lines = new BlockingCollection<string>();
			/// <summary>
			/// Holds the latest StatusUpdateEvent per part name, updated only as Until reads lines,
			/// so a status not yet read is missing.
			/// </summary>
			public readonly Dictionary<string, JsonNode> Status = new Dictionary<string, JsonNode>();

			/// <summary>
			/// With read false the redirected stdout is closed at once, so the program writes into
			/// a pipe nobody reads.
			/// </summary>
			public Child(string folder, string usbDevicesFile = null, bool read = true) {
				var info = new ProcessStartInfo("mono", Path.Combine(folder, "SoftphoneIntegrations.exe")) {
					RedirectStandardInput = true,
					RedirectStandardOutput = true,
					WorkingDirectory = Directory.CreateTempSubdirectory().FullName
				};
				// With null the program finds no device file and so sees no device.
				info.Environment["USB_DEVICES_FILE"] = usbDevicesFile;
				process = Process.Start(info);
				if (false == read) {
					process.StandardOutput.Close();
					return;
				}
				// A null Data value only marks the end of the stream and is dropped.
				process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
				process.BeginOutputReadLine();
			}

			/// <summary>
			/// Polls the log in the child's working folder; true as soon as the log holds the text,
			/// false after Wait.
			/// </summary>
			public bool Logged(string text) {
				string log = Path.Combine(process.StartInfo.WorkingDirectory, "SoftphoneIntegrations.log");
				return SpinWait.SpinUntil(() => File.Exists(log) && File.ReadAllText(log).Contains(text), Wait);
			}

			/// <summary>
			/// Closing stdin asks the program to end; true if it exits within Wait.
			/// </summary>
			public bool ExitsWhenInputCloses() {
				process.StandardInput.Close();
				return process.WaitForExit(Wait);
			}

			public void Send(params string[] commands) {
				foreach (string command in commands) {
					process.StandardInput.WriteLine(command);
				}
				process.StandardInput.Flush();
			}

			public List<JsonNode> Until(string type) {
				return Until(line => (string)line["type"] == type);
			}

			// Reads up to the first line that matches; every line must be a protocol line
			public List<JsonNode> Until(Func<JsonNode, bool> last) {
				var read = new List<JsonNode>();
				JsonNode line;
				do {
					// Fails the test when no line arrives within Wait.
					Assert.True(lines.TryTake(out string text, Wait), "no answer");
					line = JsonNode.Parse(text);
					Assert.NotNull(line["type"]);
					if ((string)line["type"] == "StatusUpdateEvent") {
						Status[(string)line["name"]] = line;
					}
					read.Add(line);
				} while (false == last(line));
				return read;
			}

			/// <summary>
			/// Throws KeyNotFoundException if no status for that name has been read yet.
			/// </summary>
			public string Information(string name) {
				return (string)Status[name]["information"];
			}

			// Killed when a test is done with it, as it runs until its stdin is closed
			public void Dispose() {
				process.Kill();
				process.WaitForExit();
			}
		}

		/// <summary>
		/// By the time this returns, the status lines printed while starting are already in Status.
		/// </summary>
		static Child Started(string usbDevicesFile = null) {
			var child = new Child(ProgramFolder, usbDevicesFile);
			child.Send(Start);
			child.Until("Start");
			return child;
		}

		/// <summary>
		/// The last line read must be the Start answer with result Done.
		/// </summary>
		static void AssertBothConnected(Child child, List<JsonNode> lines) {
			Assert.Equal("Done", (string)lines.Last()["result"]);
			Assert.True((bool)child.Status["Zoom"]["connected"]);
			Assert.True((bool)child.Status["Lync"]["connected"]);
		}

		/// <summary>
		/// For example, Device("a", 0xff00, 0x0b) gives one device with paths "a-ff00" and "a-b",
		/// since the page is written as lower-case hex without padding.
		/// </summary>
		static string Device(string name, params int[] usagePages) {
			var collections = usagePages.Select(page => $"{{\"MainUsagePage\":{page},\"DevicePath\":\"{name}-{page:x}\"}}");
			return "[{\"TopLevelCollections\":[" + String.Join(",", collections) + "]}]";
		}

		[Fact]
		public void StartStartsEachPartOnceAndBadLinesAreNotFatal() {
			using var child = new Child(ProgramFolder);
			// The invalid line and a Stop before Start must not end the program.
			child.Send("not json", "{\"type\":\"Stop\"}", Start);
			AssertBothConnected(child, child.Until("Start"));

			child.Send(Start, "{\"type\":\"SetPreferredSoftphone\",\"id\":\"not a guid\"}", List);
			// A second Start must produce no Start line at all, and the bad id must not break the
			// list answer.
			Assert.DoesNotContain(child.Until("ActiveSoftphoneIntegrationsResponse"), line => (string)line["type"] == "Start");
			Assert.True(child.ExitsWhenInputCloses());
		}

		[Fact]
		public void StartIsDoneWhenTheParentStopsReading() {
			using var child = new Child(ProgramFolder, read: false);
			child.Send(Start, List);
			// The list command is still read after Start, even though the program's output goes
			// unread.
			Assert.True(child.Logged("Got console input: " + List));
		}

		[Fact]
		public void RequestActiveSoftphoneIntegrationsListsTheParts() {
			using var child = Started();
			child.Send(List);
			var parts = child.Until("ActiveSoftphoneIntegrationsResponse").Last()["softphoneIntegrations"].AsArray();
			// Sorted as text so the order of the parts in the response does not matter; only Lync
			// has the microsoft flag.
			Assert.Equal(new[] { $"Lync {Lync} true", $"Zoom {Zoom} false" }, parts.Select(part => $"{part["name"]} {part["id"]} {part["microsoft"]}").OrderBy(part => part));
		}

		[Fact]
		public void SetPreferredSoftphoneTellsEachPartWhetherItIsInFocus() {
			using var child = Started();
			child.Send($"{{\"type\":\"SetPreferredSoftphone\",\"id\":\"{Zoom}\"}}", List);
			child.Until("ActiveSoftphoneIntegrationsResponse");
			Assert.Contains("in focus: True", child.Information("Zoom"));
			Assert.Contains("in focus: False", child.Information("Lync"));
		}

		[Fact]
		public void SetPresenceReachesOnlyThePartsThatSupportIt() {
			using var child = Started();
			child.Send("{\"type\":\"SetPresence\",\"enabled\":true}", List);
			var lines = child.Until("ActiveSoftphoneIntegrationsResponse");
			Assert.Contains("presence enabled: True", child.Information("Lync"));
			// Zoom prints no status line, as presence is set only on the parts that support it.
			Assert.DoesNotContain(lines, line => (string)line["name"] == "Zoom");
		}

		[Fact]
		public void StopStopsTheZoomIntegrationOnly() {
			using var child = Started();
			child.Send("{\"type\":\"Stop\"}");
			var lines = child.Until("Stop");
			Assert.Equal("Done", (string)lines.Last()["result"]);
			Assert.False((bool)child.Status["Zoom"]["connected"]);
			Assert.True((bool)child.Status["Lync"]["connected"]);
		}

		[Fact]
		public void UsbDevicesReachEachPartAsItTakesThem() {
			string file = Path.GetTempFileName();
			// One device with three collections; Zoom takes the whole device and gets all three
			// paths, while Lync is expected to get only a-ff00 and a-b.
			File.WriteAllText(file, Device("a", 0xff00, 0x0b, 0x0c));
			using var child = Started(file);
			Assert.StartsWith("Devices: a-ff00, a-b, a-c;", child.Information("Zoom"));
			Assert.StartsWith("Devices: a-ff00, a-b;", child.Information("Lync"));

			File.WriteAllText(file + ".next", Device("b", 0x0c));
			// A move replaces the file in one step, so the poller never reads a half-written file.
			File.Move(file + ".next", file, true);
			// Reads lines until both latest statuses list only b-c, that is, until a has been
			// removed and b added.
			child.Until(line => child.Information("Zoom").StartsWith("Devices: b-c;") && child.Information("Lync").StartsWith("Devices: b-c;"));
		}

		[Fact]
		public void AutostartStartsWithoutACommand() {
			string folder = Directory.CreateTempSubdirectory().FullName;
			// Copies the whole program folder so that editing the config leaves the shared build
			// untouched.
			foreach (string file in Directory.GetFiles(ProgramFolder, "*", SearchOption.AllDirectories)) {
				string copy = Path.Combine(folder, Path.GetRelativePath(ProgramFolder, file));
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy);
			}
			string config = Path.Combine(folder, "SoftphoneIntegrations.exe.config");
			File.WriteAllText(config, File.ReadAllText(config).Replace("\"autostart\" value=\"false\"", "\"autostart\" value=\"true\""));
			using var child = new Child(folder);
			// No command is sent; the program has to start both parts on its own.
			AssertBothConnected(child, child.Until("Start"));
		}
	}
}
