/*
 * The proxy's features run as the host runs them, against the server stand-in, then the rules they
 * rest on.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.ServiceModel;
using System.Text;
using SpeechMagic.Interop.SmIa;
using SpeechMagic.Interop.SmIaDataSynchronization;
using Xunit;

namespace SpeechMagic.InterActive.Internal.Tests
{
	/// <summary>
	/// xUnit starts one ServerStandIn for the whole class and disposes it after the last test. All
	/// tests therefore share its in-memory blobs and session count, which is why each test uses its
	/// own blob names and relative counts.
	/// </summary>
	public class SyncProxyTests : IClassFixture<ServerStandIn>
	{
		private readonly ServerStandIn m_oServer;

		public SyncProxyTests(ServerStandIn a_oServer)
		{
			m_oServer = a_oServer;
		}

		/// <summary>
		/// Only type is set; bw and res stay 0. The server matches channels by type alone.
		/// </summary>
		private static SInputChannel Channel(string a_sType)
		{
			SInputChannel l_sChannel = new SInputChannel();
			l_sChannel.type = a_sType;
			return l_sChannel;
		}

		/// <summary>
		/// A bare host name means net.tcp, as HostStringGivesSchemeAndBareHost checks.
		/// </summary>
		private SmIaWCFSyncServerProxy Connect(int a_iPort)
		{
			SmIaWCFSyncServerProxy l_oProxy = new SmIaWCFSyncServerProxy();
			l_oProxy.Open("localhost", a_iPort);
			return l_oProxy;
		}

		/// <summary>
		/// This reads a private instance field by reflection, so the tests depend on the proxy's
		/// field names. A missing name makes GetField return null and the call throw.
		/// </summary>
		private static object Field(object a_oObject, string a_sName)
		{
			return a_oObject.GetType().GetField(a_sName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(a_oObject);
		}

		/// <summary>
		/// Writes the text as a blob through OpenStream and IStream.Write, then reads it back
		/// through IStream.Read in chunks of 4 bytes.
		/// </summary>
		private static string WriteThenRead(ISyncServer a_oSync, string a_sName, string a_sText)
		{
			byte[] l_aName = Encoding.UTF8.GetBytes(a_sName);
			byte[] l_aText = Encoding.UTF8.GetBytes(a_sText);
			// The 4-byte buffer receives each byte count from IStream; finally frees it even when
			// an assert fails.
			IntPtr l_pCount = Marshal.AllocHGlobal(4);
			try
			{
				// On the server, OpenStream looks in the open transaction before the store. The
				// blob closed just before is therefore found whether or not a transaction is open.
				IStream l_oStream = (IStream)a_oSync.OpenStream(ref l_aName);
				l_oStream.Write(l_aText, l_aText.Length, l_pCount);
				Assert.Equal(l_aText.Length, Marshal.ReadInt32(l_pCount));
				a_oSync.CloseStream();

				l_oStream = (IStream)a_oSync.OpenStream(ref l_aName);
				StringBuilder l_oRead = new StringBuilder();
				// With 4-byte chunks, "12345" reads as 4, then 1, then 0. The empty last read
				// appends nothing and ends the loop.
				byte[] l_aBuffer = new byte[4];
				do
				{
					l_oStream.Read(l_aBuffer, l_aBuffer.Length, l_pCount);
					l_oRead.Append(Encoding.UTF8.GetString(l_aBuffer, 0, Marshal.ReadInt32(l_pCount)));
				}
				while (Marshal.ReadInt32(l_pCount) > 0);
				a_oSync.CloseStream();
				return l_oRead.ToString();
			}
			finally
			{
				Marshal.FreeHGlobal(l_pCount);
			}
		}

		[Fact]
		public void OpenReadsTheServerVersion()
		{
			SmIaWCFSyncServerProxy l_oProxy = Connect(m_oServer.Port);
			Assert.Equal((3 << 16) | (1 << 8) | 2, l_oProxy.GetServerVersion());
			l_oProxy.Close();
		}

		[Fact]
		public void PrepareSyncsAnswerFromTheServerData()
		{
			SmIaWCFSyncServerProxy l_oProxy = Connect(m_oServer.Port);
			SInputChannel l_sMicrophone = Channel("Microphone");
			// Each call is true with the server's data. bob's Microphone supports German, alice
			// has Radiology in EnglishUS, and Cardiology's language is German.
			Assert.True(l_oProxy.PrepareUserSync("alice"));
			Assert.True(l_oProxy.PrepareUserSync2("bob", ref l_sMicrophone, LanguageId.German));
			Assert.True(l_oProxy.PrepareUserSync3("alice", ref l_sMicrophone, LanguageId.EnglishUS, "Radiology"));
			Assert.True(l_oProxy.PreparePhoneticTranscriberSync(LanguageId.German, "Cardiology"));
			l_oProxy.Close();
		}

		[Fact]
		public void UnknownUserOrChannelGivesFalse()
		{
			SmIaWCFSyncServerProxy l_oProxy = Connect(m_oServer.Port);
			SInputChannel l_sTelephone = Channel("Telephone");
			Assert.False(l_oProxy.PrepareUserSync("nobody"));
			// bob has no Telephone channel, and Telephone does not support German either.
			Assert.False(l_oProxy.PrepareUserSync2("bob", ref l_sTelephone, LanguageId.German));
			l_oProxy.Close();
		}

		[Fact]
		public void SessionOpensAndCloses()
		{
			SmIaWCFSyncServerProxy l_oProxy = Connect(m_oServer.Port);
			// The count is shared by every session on the server, so the check is relative to the
			// value before.
			int l_iBefore = l_oProxy.QueryNumberOfConnections();
			l_oProxy.OpenSession(SessionType.UserSync);
			Assert.Equal(l_iBefore + 1, l_oProxy.QueryNumberOfConnections());
			l_oProxy.CloseSession();
			Assert.Equal(l_iBefore, l_oProxy.QueryNumberOfConnections());
			l_oProxy.Close();
		}

		[Fact]
		public void TransactionKeepsItsBlobAndStatisticsReachTheServer()
		{
			SmIaWCFSyncServerProxy l_oProxy = Connect(m_oServer.Port);
			ISyncServer l_oSync = l_oProxy;
			Assert.True(l_oProxy.PrepareUserSync("carol"));
			byte[] l_aRequest = Encoding.UTF8.GetBytes("carol/");
			// This relies on no other test writing a name under carol/ on the shared server.
			Assert.Equal("", Encoding.UTF8.GetString(l_oSync.GetSyncInfo(ref l_aRequest)));
			l_oSync.BeginTransaction(ref l_aRequest);
			Assert.Equal("12345", WriteThenRead(l_oSync, "carol/words", "12345"));
			// The blob reads back inside the transaction but is not yet in the store, so
			// GetSyncInfo stays empty.
			Assert.Equal("", Encoding.UTF8.GetString(l_oSync.GetSyncInfo(ref l_aRequest)));
			// Each blob of the transaction is listed as name:length plus a newline; "12345" is 5
			// bytes.
			Assert.Equal("carol/words:5\n", Encoding.UTF8.GetString(l_oSync.EndTransaction(ref l_aRequest)));
			Assert.Equal("carol/words:5\n", Encoding.UTF8.GetString(l_oSync.GetSyncInfo(ref l_aRequest)));

			SyncStatistics l_sStatistics = new SyncStatistics { transactions = 7, kBytesTransferred = 42 };
			l_oSync.UpdateStatistics(l_sStatistics);
			// UpdateStatistics only prints on the server, so the test polls the server's output
			// for up to 30 seconds.
			Assert.True(m_oServer.WaitFor("Statistics of carol: 7 transactions, 42 kB"));
			l_oProxy.Close();
		}

		[Fact]
		public void BlobWrittenThroughTheStreamReadsBack()
		{
			SmIaWCFSyncServerProxy l_oProxy = Connect(m_oServer.Port);
			Assert.Equal("Hello, stream!", WriteThenRead(l_oProxy, "blob/hello", "Hello, stream!"));
			l_oProxy.Close();
		}

		[Fact]
		public void QueriesAnswerFromTheServerData()
		{
			SmIaWCFSyncServerProxy l_oProxy = Connect(m_oServer.Port);
			IDataQuery2 l_oQuery = l_oProxy;
			SInputChannel l_sMicrophone = Channel("Microphone");
			SInputChannel l_sTelephone = Channel("Telephone");
			// The expected orders follow the insertion order of the server's dictionaries.
			// QueryAllLanguages takes Microphone's three languages, and the context languages add
			// none.
			Assert.Equal(new[] { "alice", "bob", "carol" }, l_oQuery.QueryAllUsers());
			Assert.Equal(new[] { "Radiology" }, l_oQuery.QueryConTexts("alice", LanguageId.EnglishUS));
			Assert.Equal(new[] { "Radiology", "General", "Cardiology" }, l_oQuery.QueryAllConTexts());
			Assert.Equal(new[] { LanguageId.EnglishUS, LanguageId.EnglishUK, LanguageId.German }, l_oQuery.QueryAllLanguages());
			Assert.Equal(LanguageId.German, l_oQuery.QueryConTextLanguage("Cardiology"));
			Assert.Equal(new[] { "alice" }, l_oQuery.QueryUsers(ref l_sMicrophone, LanguageId.EnglishUK, "General"));
			SInputChannel l_sChannel = Assert.Single(l_oQuery.QueryInputChannels("bob", LanguageId.German));
			Assert.Equal(("Microphone", 16000, 16), (l_sChannel.type, l_sChannel.bw, l_sChannel.res));
			Assert.Equal(new[] { LanguageId.EnglishUS, LanguageId.EnglishUK }, l_oQuery.QueryInputChannelLanguages("alice", ref l_sTelephone));
			l_oProxy.Close();
		}

		[Fact]
		public void RetriesRethrowWhileTheServerIsAwayAndReconnectOnceItIsBack()
		{
			// The test uses a server of its own, so stopping it leaves the fixture's server
			// running. One port serves both runs, so the same proxy can reach the second.
			int l_iPort = ServerStandIn.FreePort();
			SmIaWCFSyncServerProxy l_oProxy;
			using (ServerStandIn l_oServer = new ServerStandIn(l_iPort, false))
			{
				l_oProxy = Connect(l_iPort);
				Assert.Equal(3, l_oProxy.QueryAllUsers().Length);
			}
			// With the server killed, the call throws a CommunicationException. After a new server
			// starts on the port, the same proxy answers without a new Open.
			Assert.ThrowsAny<CommunicationException>(() => l_oProxy.QueryAllUsers());
			using (ServerStandIn l_oServer = new ServerStandIn(l_iPort, false))
			{
				Assert.Equal(3, l_oProxy.QueryAllUsers().Length);
			}
			l_oProxy.Close();
		}

		[Fact]
		public void OldServerGivesVersionZeroAndReadsThroughTheOlderRead()
		{
			// With --old, GetVersion and Read2 fault on the server. The proxy still reports 0 and
			// the round trip still succeeds.
			using (ServerStandIn l_oServer = new ServerStandIn(ServerStandIn.FreePort(), true))
			{
				SmIaWCFSyncServerProxy l_oProxy = Connect(l_oServer.Port);
				Assert.Equal(0, l_oProxy.GetServerVersion());
				Assert.Equal("old server data", WriteThenRead(l_oProxy, "blob/old", "old server data"));
				l_oProxy.Close();
			}
		}

		[Fact]
		public void OpenWhereNothingListensThrowsAndLeavesNothingOpen()
		{
			SmIaWCFSyncServerProxy l_oProxy = new SmIaWCFSyncServerProxy();
			// Nothing listens on a fresh free port. After the failure, both channel factory fields
			// must be null.
			Assert.ThrowsAny<CommunicationException>(() => l_oProxy.Open("localhost", ServerStandIn.FreePort()));
			object l_oChannel = Field(l_oProxy, "m_oWCFChannel");
			Assert.Null(Field(l_oChannel, "_channel1"));
			Assert.Null(Field(l_oChannel, "_channel2"));
		}

		[Fact]
		public void DataSyncTimeoutSetsTheInactivityTimeoutAndFallsBackToFiveMinutes()
		{
			// Each case writes DataSyncTimeout into the test program's config file and refreshes
			// appSettings so the next Open reads it. "ten" and a missing setting both give 5
			// minutes; finally removes the setting for the other tests.
			System.Configuration.Configuration l_oConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
			try
			{
				foreach (string l_sSetting in new[] { "10", "ten", null })
				{
					l_oConfig.AppSettings.Settings.Remove("DataSyncTimeout");
					if (l_sSetting != null)
					{
						l_oConfig.AppSettings.Settings.Add("DataSyncTimeout", l_sSetting);
					}
					l_oConfig.Save();
					ConfigurationManager.RefreshSection("appSettings");

					SmIaWCFSyncServerProxy l_oProxy = Connect(m_oServer.Port);
					// _channel2 holds the factory of the IDataSyncronization endpoint, whose
					// binding carries the timeout.
					ChannelFactory<IDataSyncronization> l_oFactory = (ChannelFactory<IDataSyncronization>)Field(Field(l_oProxy, "m_oWCFChannel"), "_channel2");
					Assert.Equal(TimeSpan.FromMinutes(l_sSetting == "10" ? 10 : 5), ((NetTcpBinding)l_oFactory.Endpoint.Binding).ReliableSession.InactivityTimeout);
					l_oProxy.Close();
				}
			}
			finally
			{
				l_oConfig.AppSettings.Settings.Remove("DataSyncTimeout");
				l_oConfig.Save();
				ConfigurationManager.RefreshSection("appSettings");
			}
		}

		/// <summary>
		/// The scheme is stripped and trailing slashes are trimmed; https matches in any case, and
		/// net.tcp counts as not https.
		/// </summary>
		[Theory]
		[InlineData("srv", false, "srv")]
		[InlineData("net.tcp://srv/", false, "srv")]
		[InlineData("https://srv", true, "srv")]
		[InlineData("HTTPS://srv.example/", true, "srv.example")]
		public void HostStringGivesSchemeAndBareHost(string a_sHostname, bool a_bHttps, string a_sHost)
		{
			Assert.Equal(a_bHttps, DataSyncHelper.IsHTTPS(a_sHostname));
			Assert.Equal(a_sHost, DataSyncHelper.BaseAddress(a_sHostname));
		}

		[Fact]
		public void InputChannelSurvivesTheRoundTrip()
		{
			SInputChannel l_sChannel = new SInputChannel { type = "Telephone", bw = 8000, res = 8 };
			SInputChannel l_sBack = (SInputChannel)(SerializableInputChannel)l_sChannel;
			Assert.Equal((l_sChannel.type, l_sChannel.bw, l_sChannel.res), (l_sBack.type, l_sBack.bw, l_sBack.res));
		}
	}
}
