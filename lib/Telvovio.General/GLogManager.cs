using System.Diagnostics;
using System.Runtime.CompilerServices;
using NLog;

namespace Telvovio.General {
	/// <summary>
	/// Gives loggers that hand on to NLog.
	/// </summary>
	public static class GLogManager {
		/// <summary>The logger named after the calling class.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static IGLogger CurrentClassLogger() => new GLogger(LogManager.GetLogger(new StackFrame(1, false).GetMethod().DeclaringType.FullName));

		private class GLogger : IGLogger {
			private readonly Logger m_oLogger;
			public GLogger(Logger logger) {
				m_oLogger = logger;
			}
			public void Trace(string message) => m_oLogger.Trace(message);
			public void Error(string message) => m_oLogger.Error(message);
			public void Info(string template, params object[] args) => m_oLogger.Info(template, args);
		}
	}
}
