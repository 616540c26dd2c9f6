/*
 * Filters console output so that only lines starting with MagicPrefix reach the wrapped writer,
 * with the prefix removed and the text shown in gray. A semaphore lets one writer at a time
 * through the color swap and write. SetToConsole installs it in place of the current Console.Out.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace SoftphoneIntegrations {
	public class CustomConsoleWriter : TextWriter {
		/// <summary>
		/// Program.SendJSONToConsole adds this prefix to each JSON line it sends, so only those
		/// lines get through WriteLine.
		/// </summary>
		public static string MagicPrefix = "<-mAgIc-PrEfIx->";

		private TextWriter originalConsoleStream;
		private SemaphoreSlim semaphore;

		public CustomConsoleWriter(TextWriter consoleTextWriter) {
			this.originalConsoleStream = consoleTextWriter;
			this.semaphore = new SemaphoreSlim(1);
		}

		public override void WriteLine(string value) {
			semaphore.Wait();
			try {
				// Any line without the prefix is dropped silently, as is any output that does not
				// come through WriteLine(string).
				if (false == value.StartsWith(MagicPrefix)) {
					return;
				}

				value = value.Substring(MagicPrefix.Length);

				// The color is restored after the write so that later output to the console keeps
				// its earlier color.
				ConsoleColor originalForeground = Console.ForegroundColor;
				Console.ForegroundColor = ConsoleColor.Gray;
				originalConsoleStream.WriteLine(value);
				Console.ForegroundColor = originalForeground;
			} finally {
				semaphore.Release();
			}
		}

		public override Encoding Encoding {
			get
			{
				return Encoding.Default;
			}
		}

		public static void SetToConsole() {
			Console.SetOut(new CustomConsoleWriter(Console.Out));
		}
	}
}
