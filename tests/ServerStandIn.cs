/*
 * Starts the server stand-in with mono on a free local port, waits until it listens, keeps what it
 * prints and kills it on Dispose.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace SpeechMagic.InterActive.Internal.Tests
{
	public sealed class ServerStandIn : IDisposable
	{
		public readonly int Port;
		private readonly Process m_oProcess;
		private readonly StringBuilder m_oOutput = new StringBuilder();

		public ServerStandIn() : this(FreePort(), false)
		{
		}

		internal ServerStandIn(int a_iPort, bool a_bOld)
		{
			Port = a_iPort;
			string l_sExe = typeof(ServerStandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ServerStandIn").Value;
			m_oProcess = new Process { StartInfo = new ProcessStartInfo("mono", "\"" + l_sExe + "\" " + a_iPort + (a_bOld ? " --old" : "")) { RedirectStandardOutput = true } };
			m_oProcess.OutputDataReceived += (sender, e) => { lock (m_oOutput) m_oOutput.AppendLine(e.Data); };
			m_oProcess.Start();
			m_oProcess.BeginOutputReadLine();
			WaitFor("Listening");
		}

		public static int FreePort()
		{
			TcpListener l_oListener = new TcpListener(IPAddress.Loopback, 0);
			l_oListener.Start();
			int l_iPort = ((IPEndPoint)l_oListener.LocalEndpoint).Port;
			l_oListener.Stop();
			return l_iPort;
		}

		/// <summary>
		/// Waits up to 30 seconds until the server has printed the text, and tells whether it did.
		/// </summary>
		public bool WaitFor(string a_sText)
		{
			for (int l_iWait = 0; l_iWait < 300; l_iWait++)
			{
				lock (m_oOutput)
				{
					if (m_oOutput.ToString().Contains(a_sText))
					{
						return true;
					}
				}
				if (m_oProcess.HasExited)
				{
					throw new InvalidOperationException("The server stand-in ended: " + m_oOutput);
				}
				Thread.Sleep(100);
			}
			return false;
		}

		public void Dispose()
		{
			m_oProcess.Kill();
			m_oProcess.WaitForExit();
		}
	}
}
