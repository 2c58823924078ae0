/*
 * Stand-in for the data sync server, which cannot be had here. It hosts IDdServerFactory at
 * Configuration.ServiceName and IDataSyncronization at the name ServiceName() returns, on net.tcp
 * with no security, at the port given as the first argument. Its data lives in memory: users,
 * contexts with their languages, input channels with their languages, and the blobs written
 * through transactions and streams. With the option --old it acts as a server of version 2.4 or
 * less, which has neither GetVersion nor Read2.
 * Usage: mono DataSyncServerStandIn.exe PORT [--old]
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.Threading;
using SpeechMagic.InterActive.Internal;
using SpeechMagic.Interop.SmIa;
using SpeechMagic.Interop.SmIaDataSynchronization;

namespace SpeechMagic.InterActive.ServerStandIn
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
	public class DataSyncServer : IDdServerFactory, IDataSyncronization
	{
		private const int ms_iVersion = (3 << 16) | (1 << 8) | 2;
		private static bool ms_bOldServer;
		private static readonly object ms_oLock = new object();

		// The data the server starts with: users with their contexts and input channels, the
		// language of each context and the languages of each input channel.
		private static readonly Dictionary<string, string[]> ms_oUserConTexts = new Dictionary<string, string[]>
		{
			{ "alice", new[] { "Radiology", "General" } },
			{ "bob", new[] { "Cardiology" } },
			{ "carol", new[] { "General" } }
		};
		private static readonly Dictionary<string, string[]> ms_oUserInputChannels = new Dictionary<string, string[]>
		{
			{ "alice", new[] { "Microphone", "Telephone" } },
			{ "bob", new[] { "Microphone" } },
			{ "carol", new[] { "Telephone" } }
		};
		private static readonly Dictionary<string, LanguageId> ms_oConTextLanguages = new Dictionary<string, LanguageId>
		{
			{ "Radiology", LanguageId.EnglishUS },
			{ "General", LanguageId.EnglishUK },
			{ "Cardiology", LanguageId.German }
		};
		private static readonly SerializableInputChannel[] ms_aInputChannels =
		{
			Channel("Microphone", 16000, 16),
			Channel("Telephone", 8000, 8)
		};
		private static readonly Dictionary<string, LanguageId[]> ms_oInputChannelLanguages = new Dictionary<string, LanguageId[]>
		{
			{ "Microphone", new[] { LanguageId.EnglishUS, LanguageId.EnglishUK, LanguageId.German } },
			{ "Telephone", new[] { LanguageId.EnglishUS, LanguageId.EnglishUK } }
		};
		private static readonly Dictionary<string, byte[]> ms_oBlobs = new Dictionary<string, byte[]>();
		private static int ms_iOpenSessions;

		// State of one client session.
		private string m_sPreparedUser;
		private bool m_bSessionOpen;
		private Dictionary<string, byte[]> m_oTransaction;
		private string m_sStreamName;
		private MemoryStream m_oStream;
		private bool m_bStreamWritten;

		public static void Main(string[] args)
		{
			int l_iPort = int.Parse(args[0]);
			ms_bOldServer = args.Contains("--old");

			NetTcpBinding l_oBinding = new NetTcpBinding(SecurityMode.None)
			{
				MaxReceivedMessageSize = int.MaxValue,
				MaxBufferSize = int.MaxValue,
				MaxBufferPoolSize = int.MaxValue,
				ReceiveTimeout = TimeSpan.MaxValue
			};
			l_oBinding.ReaderQuotas.MaxArrayLength = int.MaxValue;
			l_oBinding.ReaderQuotas.MaxStringContentLength = int.MaxValue;

			ServiceHost l_oHost = new ServiceHost(typeof(DataSyncServer), new Uri("net.tcp://localhost:" + l_iPort + "/"));
			l_oHost.AddServiceEndpoint(typeof(IDdServerFactory), l_oBinding, Configuration.ServiceName);
			l_oHost.AddServiceEndpoint(typeof(IDataSyncronization), l_oBinding, new DataSyncServer().ServiceName());
			l_oHost.Description.Behaviors.Add(new FaultReply());
			l_oHost.Open();
			Console.WriteLine("Listening on port {0}{1}", l_iPort, ms_bOldServer ? " as an old server" : "");
			Thread.Sleep(Timeout.Infinite);
		}

		private static SerializableInputChannel Channel(string a_sType, int a_iBw, int a_iRes)
		{
			SInputChannel l_sChannel;
			l_sChannel.type = a_sType;
			l_sChannel.bw = a_iBw;
			l_sChannel.res = a_iRes;
			return new SerializableInputChannel(l_sChannel);
		}

		private static string[] Lines(byte[] a_aText)
		{
			return Encoding.UTF8.GetString(a_aText ?? new byte[0]).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
		}

		private static byte[] Describe(IEnumerable<KeyValuePair<string, byte[]>> a_oBlobs)
		{
			return Encoding.UTF8.GetBytes(string.Concat(a_oBlobs.OrderBy(b => b.Key, StringComparer.Ordinal).Select(b => b.Key + ":" + b.Value.Length + "\n")));
		}

		private static bool HasConTextIn(string a_sUser, string a_sConText, LanguageId a_eLanguage)
		{
			return ms_oUserConTexts.ContainsKey(a_sUser) && ms_oUserConTexts[a_sUser].Contains(a_sConText) && ms_oConTextLanguages[a_sConText] == a_eLanguage;
		}

		private static bool HasInputChannelFor(string a_sUser, SerializableInputChannel a_oChannel, LanguageId a_eLanguage)
		{
			return ms_oUserInputChannels.ContainsKey(a_sUser) && ms_oUserInputChannels[a_sUser].Contains(a_oChannel.type) && ms_oInputChannelLanguages[a_oChannel.type].Contains(a_eLanguage);
		}

		private bool Prepare(string a_sUser, bool a_bKnown)
		{
			m_sPreparedUser = a_bKnown ? a_sUser : null;
			return a_bKnown;
		}

		public string ServiceName()
		{
			return Configuration.ServiceName + "/DataSyncronization";
		}

		public int GetVersion()
		{
			if (ms_bOldServer)
			{
				throw new FaultException("GetVersion is not supported by this server");
			}
			return ms_iVersion;
		}

		public void Open()
		{
			m_sPreparedUser = null;
			m_oTransaction = null;
		}

		public bool PrepareUserSync(string user)
		{
			return Prepare(user, ms_oUserConTexts.ContainsKey(user));
		}

		public bool PrepareUserSync2(string user, SerializableInputChannel inputChannel, LanguageId language)
		{
			return Prepare(user, HasInputChannelFor(user, inputChannel, language));
		}

		public bool PrepareUserSync3(string user, SerializableInputChannel inputChannel, LanguageId language, string conText)
		{
			return Prepare(user, HasInputChannelFor(user, inputChannel, language) && HasConTextIn(user, conText, language));
		}

		public bool PreparePhoneticTranscriberSync(LanguageId language, string conText)
		{
			m_sPreparedUser = null;
			return ms_oConTextLanguages.ContainsKey(conText) && ms_oConTextLanguages[conText] == language;
		}

		public void OpenSession(SessionType sessionType)
		{
			if (!m_bSessionOpen)
			{
				Interlocked.Increment(ref ms_iOpenSessions);
			}
			m_bSessionOpen = true;
			Console.WriteLine("Session {0} opened for {1}", sessionType, m_sPreparedUser ?? "no user");
		}

		public void CloseSession()
		{
			if (m_bSessionOpen)
			{
				Interlocked.Decrement(ref ms_iOpenSessions);
			}
			m_bSessionOpen = false;
		}

		public void UpdateStatistics(SyncStatistics statistics)
		{
			Console.WriteLine("Statistics of {0}: {1} transactions, {2} kB", m_sPreparedUser ?? "no user", statistics.transactions, statistics.kBytesTransferred);
		}

		/// <summary>
		/// The request holds name prefixes, one a line; the reply lists "name:length" of each stored
		/// blob whose name starts with one of them.
		/// </summary>
		public byte[] GetSyncInfo(ref byte[] syncInfoRequest)
		{
			string[] l_aPrefixes = Lines(syncInfoRequest);
			lock (ms_oLock)
			{
				return Describe(ms_oBlobs.Where(b => l_aPrefixes.Any(p => b.Key.StartsWith(p, StringComparison.Ordinal))));
			}
		}

		/// <summary>
		/// Starts a transaction; blobs whose streams close before EndTransaction are kept aside
		/// until then.
		/// </summary>
		public void BeginTransaction(ref byte[] beginTransactionRequest)
		{
			m_oTransaction = new Dictionary<string, byte[]>();
		}

		/// <summary>
		/// Keeps the transaction's blobs and lists "name:length" of each; the request names blobs,
		/// one a line, to be removed in the same step.
		/// </summary>
		public byte[] EndTransaction(ref byte[] endTransactionRequest)
		{
			Dictionary<string, byte[]> l_oTransaction = m_oTransaction ?? new Dictionary<string, byte[]>();
			m_oTransaction = null;
			lock (ms_oLock)
			{
				foreach (string l_sName in Lines(endTransactionRequest))
				{
					ms_oBlobs.Remove(l_sName);
				}
				foreach (KeyValuePair<string, byte[]> l_oBlob in l_oTransaction)
				{
					ms_oBlobs[l_oBlob.Key] = l_oBlob.Value;
				}
			}
			return Describe(l_oTransaction);
		}

		/// <summary>
		/// Opens the blob named by the UTF-8 info, or a new empty one, at its start.
		/// </summary>
		public void OpenStream(ref byte[] blobInfo)
		{
			m_sStreamName = Encoding.UTF8.GetString(blobInfo);
			byte[] l_aBlob;
			lock (ms_oLock)
			{
				if (!(m_oTransaction != null && m_oTransaction.TryGetValue(m_sStreamName, out l_aBlob)) && !ms_oBlobs.TryGetValue(m_sStreamName, out l_aBlob))
				{
					l_aBlob = new byte[0];
				}
			}
			m_oStream = new MemoryStream();
			m_oStream.Write(l_aBlob, 0, l_aBlob.Length);
			m_oStream.Position = 0;
			m_bStreamWritten = false;
		}

		/// <summary>
		/// Closes the stream; a written blob goes to the open transaction, or straight to the store.
		/// </summary>
		public void CloseStream()
		{
			if (m_bStreamWritten)
			{
				lock (ms_oLock)
				{
					(m_oTransaction ?? ms_oBlobs)[m_sStreamName] = m_oStream.ToArray();
				}
			}
			m_oStream = null;
			m_sStreamName = null;
		}

		public int Read(ref byte[] buffer, int cb)
		{
			return m_oStream.Read(buffer, 0, Math.Min(cb, buffer.Length));
		}

		public int Read2(ref byte[] buffer, int cb)
		{
			if (ms_bOldServer)
			{
				throw new FaultException("Read2 is not supported by this server");
			}
			byte[] l_aChunk = new byte[Math.Min(cb, m_oStream.Length - m_oStream.Position)];
			int l_iRead = m_oStream.Read(l_aChunk, 0, l_aChunk.Length);
			buffer = l_aChunk;
			return l_iRead;
		}

		public int Write(byte[] pv, int cb)
		{
			int l_iCount = Math.Min(cb, pv.Length);
			m_oStream.Seek(0, SeekOrigin.End);
			m_oStream.Write(pv, 0, l_iCount);
			m_bStreamWritten = true;
			return l_iCount;
		}

		public string[] QueryAllUsers()
		{
			return ms_oUserConTexts.Keys.ToArray();
		}

		public string[] QueryConTexts(string user, LanguageId language)
		{
			return ms_oConTextLanguages.Keys.Where(c => HasConTextIn(user, c, language)).ToArray();
		}

		public string[] QueryAllConTexts()
		{
			return ms_oConTextLanguages.Keys.ToArray();
		}

		public LanguageId[] QueryAllLanguages()
		{
			return ms_oInputChannelLanguages.Values.SelectMany(l => l).Union(ms_oConTextLanguages.Values).Distinct().ToArray();
		}

		public LanguageId QueryConTextLanguage(string conText)
		{
			LanguageId l_eLanguage;
			return ms_oConTextLanguages.TryGetValue(conText, out l_eLanguage) ? l_eLanguage : LanguageId.Undefined;
		}

		public int QueryNumberOfConnections()
		{
			return ms_iOpenSessions;
		}

		public string[] QueryUsers(SerializableInputChannel inputChannel, LanguageId language, string conText)
		{
			return ms_oUserConTexts.Keys.Where(u => HasConTextIn(u, conText, language) && HasInputChannelFor(u, inputChannel, language)).ToArray();
		}

		public SerializableInputChannel[] QueryInputChannels(string user, LanguageId language)
		{
			return ms_aInputChannels.Where(c => HasInputChannelFor(user, c, language)).ToArray();
		}

		public LanguageId[] QueryInputChannelLanguages(string user, SerializableInputChannel inputChannel)
		{
			return ms_oInputChannelLanguages[inputChannel.type].Where(l => HasInputChannelFor(user, inputChannel, l)).ToArray();
		}
	}

	/// <summary>
	/// Mono sends faults without the RelatesTo header, so the client never matches them to its
	/// call; this handler builds each fault as a reply to the request.
	/// </summary>
	public class FaultReply : IServiceBehavior, IErrorHandler
	{
		public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
		{
		}

		public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
		{
			foreach (ChannelDispatcher l_oDispatcher in serviceHostBase.ChannelDispatchers)
			{
				l_oDispatcher.ErrorHandlers.Add(this);
			}
		}

		public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
		{
		}

		public bool HandleError(Exception error)
		{
			return true;
		}

		public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
		{
			fault = Message.CreateMessage(version, MessageFault.CreateFault(FaultCode.CreateReceiverFaultCode("Server", ""), error.Message), "http://www.w3.org/2005/08/addressing/soap/fault");
			fault.Headers.RelatesTo = OperationContext.Current.IncomingMessageHeaders.MessageId;
		}
	}
}
