// Replacement for Enterprise Library Logging (Microsoft.Practices.EnterpriseLibrary.Logging), which no registry here serves:
// Logger.Write hands the message to System.Diagnostics.Trace, and App.config sends Trace to SoftphoneIntegrations.log.
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Logging {
	public static class Logger {
		public static void Write(object message) {
			Trace.WriteLine(message);
		}
	}
}
