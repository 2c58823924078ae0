/*
 * Logging of the sync client. Each instance covers one method of one module: it writes an entry
 * when it is created and when it is disposed, and LogInfo and LogError write lines in between,
 * all through System.Diagnostics.Trace.
 */
using System;
using System.Diagnostics;

namespace SpeechMagic.InterActive.Internal
{
	/// <summary>
	/// Logs the entry, the messages and the exit of one method.
	/// </summary>
	public class DataSyncLogger : IDisposable
	{
		/// <summary>
		/// "module.method", put in front of every line of this instance.
		/// </summary>
		private string m_sSource;

		public DataSyncLogger(string a_sModule, string a_sMethod) : this(a_sModule, a_sMethod, null)
		{
		}

		public DataSyncLogger(string a_sModule, string a_sMethod, string a_sParameters)
		{
			m_sSource = a_sModule + "." + a_sMethod;
			Trace.WriteLine(m_sSource + " enter" + (a_sParameters == null ? "" : " (" + a_sParameters + ")"));
		}

		public void LogInfo(string a_sMessage)
		{
			Trace.TraceInformation(m_sSource + ": " + a_sMessage);
		}

		public void LogError(string a_sMessage)
		{
			Trace.TraceError(m_sSource + ": " + a_sMessage);
		}

		public void Dispose()
		{
			Trace.WriteLine(m_sSource + " leave");
		}
	}
}
