/*
 * Wraps a WCF channel client so the workstation's sync interfaces (ISyncServer, IDataQuery2,
 * IStream) reach the remote data sync service. Open builds the channel, caches the server version
 * and opens the server session. Every later call goes through m_oWCFChannel.Server, which rebuilds
 * a closed or faulted channel when it is read. Most interface methods repeat the remote call up to
 * MAX_RETRY times with MAX_RETRY_DELAY pauses and rethrow the last error; the Prepare...Sync calls
 * run once, and UpdateStatistics only logs its failures. OpenStream hands back this same object as
 * the stream, so later IStream Read and Write calls use the same server session, and Read picks
 * its remote call from the cached version.
 */
using System;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using SpeechMagic.Interop.SmIa;
using SpeechMagic.Interop.SmIaDataSynchronization;

namespace SpeechMagic.InterActive.Internal
{
	/// <summary>
	/// Represents the Server Interface of the Synchronization SAP on SmNas Client side
	/// Note that this object also exposes the IStream interface, so do not call Open/CloseStream from this ISyncServer proxy.
	/// </summary>
	public class SmIaWCFSyncServerProxy : MarshalByRefObject, ISyncServer, IDataQuery2, IStream
	{
		/// <summary>
		/// Number of attempts in each retry loop: a loop counting 0 to 9 rethrows after the tenth
		/// failure, so nine pauses separate ten attempts. IStream.Read counts up to and including
		/// this value and so gets eleven attempts.
		/// </summary>
		private const int MAX_RETRY = 10;
		/// <summary>
		/// Pause in milliseconds between attempts; with ten attempts the pauses alone add about 900
		/// ms before the last error is rethrown.
		/// </summary>
		private const int MAX_RETRY_DELAY = 100; //in millisec
		/// <summary>
		/// Module name passed to every DataSyncLogger created here, so all log entries of this
		/// proxy carry it.
		/// </summary>
		private const string ms_sModuleName = "DataSync.Client";

		/// <summary>
		/// Owns both WCF channel factories, and every remote call reads its Server property, which
		/// reopens the channel when it is closed or faulted. Close sets this field to null.
		/// </summary>
		private WCFChannelClient<IDdServerFactory, IDataSyncronization> m_oWCFChannel;
        /// <summary>
        /// Version from the server's GetVersion call, set by Open. A value of 0 stands for a server
        /// without GetVersion and makes IStream.Read use the older Read call.
        /// </summary>
        private int _serverVersion;

		#region constructor & destructor

		/// <summary>
		/// Initializes a new instance of the SmIaWCFSyncServerProxy class.
		/// </summary>
		public SmIaWCFSyncServerProxy()
		{
			// Only builds the channel client with the configured service name; no connection is
			// made until Open or OpenChannel runs.
			using (new DataSyncLogger(ms_sModuleName, "SmIaWFCSyncServerProxy"))
			{
				m_oWCFChannel = new WCFChannelClient<IDdServerFactory, IDataSyncronization>(Configuration.ServiceName);
			}
		}

		/// <summary>
		/// Opens the sync connection to the server
		/// </summary>
		/// <param name="a_sHostname">SmartServer host name</param>
		/// <param name="a_iPortNumber">SmartServer port number</param>
        public void OpenChannel(string a_sHostname, int a_iPortNumber)
        {
            // Connects the WCF factories without reading the version or opening a server session;
            // Open adds both on top of this.
            using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "OpenChannel", a_sHostname + ", " + a_iPortNumber.ToString()))
            {
                try
                {
                    m_oWCFChannel.Open(a_sHostname, a_iPortNumber);
                }
                catch (Exception e)
                {
                    l_oLogger.LogError("Error in establishing WCF connection. " + e.ToString());
                    // Releases any partly built factories before rethrowing, so a later attempt
                    // starts from nothing.
                    m_oWCFChannel.Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// Opens the sync connection to the server
        /// </summary>
        /// <param name="a_sHostname">SmartServer host name</param>
        /// <param name="a_iPortNumber">SmartServer port number</param>
		public void Open(string a_sHostname, int a_iPortNumber)
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "Open", a_sHostname + ", " + a_iPortNumber.ToString()))
			{
                // Must come first, because the version query and the server session below both go
                // through the channel this builds.
                OpenChannel(a_sHostname, a_iPortNumber);

                try
                {
                    // Request the server version
                    // The server version is sent by the service through GetVersion method (available in DataSyncronization, IDataSyncHandler interfaces).
                    _serverVersion = m_oWCFChannel.Server.GetVersion();
                }
                catch (Exception e) // If any exception is handled this is for DataSyncServlet 2.4 or less who doesn't support GetVersion method.
                {
                    l_oLogger.LogError("Error getting server version. " + e.ToString());

                    _serverVersion = 0; // this is for DataSyncServlet 2.4 or less who doesn't support GetVersion method
                }
                finally
                {
                    l_oLogger.LogInfo("Server Version = " + _serverVersion.ToString());
                }

				//open server session on the server
				try
				{
					// Opens the session on the server side. On failure, Close tears down the
					// channel and sets the channel client to null before the error is rethrown.
					m_oWCFChannel.Server.Open();
				}
				catch (Exception ex)
				{
					l_oLogger.LogError("Error opening SynchServer. " + ex.ToString());
					Close();
					throw;
				}
                l_oLogger.LogInfo(String.Format("Open WCF connection to {0}:{1} succeded", a_sHostname, a_iPortNumber));
			}
		}

		/// <summary>
		/// Closes the sync connection to the server
		/// </summary>
		public void Close()
		{
			// Closes the channel and sets the field to null even when closing throws. Only the
			// constructor assigns the channel client, so after Close this instance has no channel
			// to reconnect with.
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "Close"))
			{
				try
				{
					// The null check lets Close run more than once, for example from Open's error
					// path and again from the finalizer.
					if (m_oWCFChannel != null)
					{
						m_oWCFChannel.Close();
					}
				}
				catch (Exception ex)
				{
					l_oLogger.LogError("Error closing WCF connection. " + ex.ToString());
					throw;
				}
				finally
				{
					m_oWCFChannel = null;
				}
			}
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~SmIaWCFSyncServerProxy()
		{
			// Runs Close on the finalizer thread so the channel factories are released when the
			// owner never called Close; a channel client already set to null is skipped.
			using(DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "~SmIaWCFSyncServerProxy"))
			{
				try
				{
					Close();
				}
				catch (Exception ex)
				{
					l_oLogger.LogError("~SmIaWCFSyncServerProxy failed. " + ex.ToString());
				}
			}
		}
		#endregion

		#region custom methods

		/// <summary>
		/// Allows Smart Server (e.g. redirecting depending on user, conText, language…)  
		/// to be prepared for the following getSyncInfo-Begin-Commit-sessions  with regard 
		/// to the given user and adapt its internal cache, if necessary. 
		/// The client may make sure to only call getSyncInfo, beginTransaction or endTransaction 
		/// with the given user as parameter.
		/// In most cases only one user-specific synchronization is performed.
		/// However, you are allowed to call this method several times in case you want to 
		/// perform a user-less sync and several user-specific syncs in one session. In any case, 
		/// prepareUserSync must be called, before calling another prepareUserSync.
		/// </summary>
		/// <param name="user">The username</param>
		/// <returns>True on success, False otherwise.</returns>
		public bool PrepareUserSync(string user)
		{
			// A single attempt with no retry. The error is logged together with the user name and
			// then rethrown to the caller.
			using(DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "PrepareUserSync", user))
			{
				try
				{
					return m_oWCFChannel.Server.PrepareUserSync(user);
				}
				catch(Exception ex)
				{
					l_oLogger.LogError("PrepareUserSync failed for user" + user + " with:" + ex.ToString());
					throw;
				}
			}
		}

		/// <summary>
		/// Allows Smart Server (e.g. redirecting depending on user, conText, language…)  
		/// to be prepared for the following getSyncInfo-Begin-Commit-sessions  with regard 
		/// to the given user, input channel, and language and adapt its internal cache, if necessary. 
		/// The client may make sure to only call getSyncInfo, beginTransaction or endTransaction 
		/// with the given user as parameter.
		/// In most cases only one user-specific synchronization is performed.
		/// However, you are allowed to call this method several times in case you want to 
		/// perform a user-less sync and several user-specific syncs in one session. In any case, 
		/// prepareUserSync must be called, before calling another prepareUserSync.
		/// </summary>
		/// <param name="user">The username</param>
		/// <param name="inputChannel">Specifies the name, sample rate of input channel of interest</param>
		/// <param name="language"> The language of interest</param>
		/// <returns>True on success, False otherwise.</returns>
		public bool PrepareUserSync2(string user, ref SInputChannel inputChannel, LanguageId language)
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "SmIaWCFSyncServerProxy::PrepareUserSync2", user + ", " + inputChannel.type + "|" + inputChannel.bw + "|" + inputChannel.res + ", " + language))
			{
				try
				{
					// The SInputChannel is converted by an explicit cast into
					// SerializableInputChannel, the type the WCF contract sends. The ref parameter
					// is only read here, never assigned.
					return m_oWCFChannel.Server.PrepareUserSync2(user, (SerializableInputChannel)inputChannel, language);
				}
				catch (Exception ex)
				{
					l_oLogger.LogError("PrepareUserSync2 failed for user" + user + " with:" + ex.ToString());
					throw;
				}
			}
		}


		/// <summary>
		/// Allows Smart Server (e.g. redirecting depending on user, conText, language…)  
		/// to be prepared for the following getSyncInfo-Begin-Commit-sessions  with regard 
		/// to the given user, input channel, language, and conText and adapt its internal cache, if necessary. 
		/// The client may make sure to only call getSyncInfo, beginTransaction or endTransaction 
		/// with the given user as parameter.
		/// In most cases only one user-specific synchronization is performed.
		/// However, you are allowed to call this method several times in case you want to 
		/// perform a user-less sync and several user-specific syncs in one session. In any case, 
		/// prepareUserSync must be called, before calling another prepareUserSync.
		/// </summary>
		/// <param name="user">The username</param>
		/// <param name="inputChannel">Specifies the name, sample rate of input channel of interest</param>
		/// <param name="language"> The language of interest</param>
		/// <param name="conText"> The conText of interest</param>
		/// <returns>True on success, False otherwise.</returns>
		public bool PrepareUserSync3(string user, ref SInputChannel inputChannel, LanguageId language, string conText)
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "SmIaWCFSyncServerProxy::PrepareUserSync3", user + ", " + inputChannel.type + "|" + inputChannel.bw + "|" + inputChannel.res + ", " + language+ ", " + conText))
			{
				try
				{
					// Same single-attempt pattern as PrepareUserSync2, with the context string
					// passed through as given.
					return m_oWCFChannel.Server.PrepareUserSync3(user, (SerializableInputChannel)inputChannel, language, conText);
				}
				catch (Exception ex)
				{
                    l_oLogger.LogError("PrepareUserSync3 failed for user" + user + " with:" + ex.ToString());
					throw;
				}
			}
		}



		/// <summary>
		/// Allows Smart Server (e.g. redirecting depending on user, conText, language…)  
		/// to be prepared for the following getSyncInfo-Begin-Commit-sessions  with regard 
		/// to the given language, and conText and adapt its internal cache, if necessary. 
		/// The client may make sure to only call getSyncInfo, beginTransaction or endTransaction 
		/// with the given user as parameter.
		/// prepareUserSync must be called, before calling another prepareUserSync.
		/// </summary>
		/// <param name="language"> The language of interest</param>
		/// <param name="conText"> The conText of interest</param>
		/// <returns>True on success, False otherwise.</returns>
		public bool PreparePhoneticTranscriberSync(LanguageId language, string conText)
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "PreparePhoneticTranscriberSync"))
			{
				try
				{
					// Also a single attempt; unlike the user syncs, the log entry here carries
					// none of the parameters.
					return m_oWCFChannel.Server.PreparePhoneticTranscriberSync(language, conText);
				}
				catch (Exception ex)
				{
					l_oLogger.LogError("PreparePhoneticTranscriberSync failed with:" + ex.ToString());
					throw;
				}
			}
		}


		/// <summary>
		/// Starts a session.
		/// </summary>
		/// <param name="sessionType">Specifies the type of session </param>
		public void OpenSession(SessionType sessionType)
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "OpenSession"))
			{
				// The retry loop shared by most methods below. Success leaves at once through
				// break or return. A failure is logged and, unless it was the tenth, is followed
				// by a 100 ms pause and a new attempt. Each attempt reads Server again, so a
				// faulted channel is rebuilt before the next try.
				for (int l_iRetry = 0; l_iRetry < MAX_RETRY; l_iRetry++)
				{
					try
					{
						m_oWCFChannel.Server.OpenSession(sessionType);
						break;

					}
					catch (Exception ex)
					{
						l_oLogger.LogError("OpenSession failed. " + ex.ToString());

						// On the last allowed attempt (index 9), the caught exception is rethrown
						// unchanged to the caller.
						if (l_iRetry == MAX_RETRY - 1)
						{
							throw;
						}
					}
					Thread.Sleep(MAX_RETRY_DELAY);
					l_oLogger.LogInfo("Retry...");
				}
			}
		}

		/// <summary>
		/// Ends a session
		/// </summary>
		public void CloseSession()
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "CloseSession"))
			{
				// Same retry pattern as OpenSession; the loop ends at the first successful call,
				// with no pause after it.
				for (int l_iRetry = 0; l_iRetry < MAX_RETRY; l_iRetry++)
				{
					try
					{
						m_oWCFChannel.Server.CloseSession();
						break;
					}
					catch (Exception ex)
					{
						l_oLogger.LogError("CloseSession failed. " + ex.ToString());
					
						if (l_iRetry == MAX_RETRY - 1)
						{
							throw;
						}
					}
					Thread.Sleep(MAX_RETRY_DELAY);
					l_oLogger.LogInfo("Retry...");
				}
			}
		}

		/// <summary>
		/// Server is updated with the client statistics (statistics about transactions and no of KB transferred)
		/// </summary>	
		public void UpdateStatistics(SyncStatistics statistics)
		{
			using(DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "UpdateStatistics"))
			{
				try
				{
					// Only one attempt is made, and a failure is logged without being rethrown, so
					// the caller gets no sign that the statistics were not delivered.
					m_oWCFChannel.Server.UpdateStatistics(statistics);

				}
				catch (Exception ex)
				{
					l_oLogger.LogError("UpdateStatistics failed. " + ex.ToString());
				}
			}
		}

        /// <summary>
        /// Expose the server version.. For the time being is defined like XX.YY.ZZ where:
        /// XX: Is represented by a binary 00000000 defining the server version
        /// YY: Is represented by a binary 00000000 defining the service pack version
        /// ZZ: Is represented by a binary 00000000 defining the hotfix version
        /// Examples: 
        ///     2010.01.02 = 2.1.2
        ///     8.03.10    = 8.3.10
        /// </summary>
        public int GetServerVersion()
        {
            // Returns the value Open stored and makes no remote call. The value is 0 before Open
            // runs, and also after Open when GetVersion failed.
            using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "GetServerVersion"))
            {
                l_oLogger.LogInfo("server version = " + _serverVersion.ToString());
                return _serverVersion;
            }
        }

		#endregion

		#region ISyncServer methods

		/// <summary>
		/// Expose the GetSyncInfo method in the ISyncServer interface
		/// </summary>
		byte[] ISyncServer.GetSyncInfo(ref byte[] a_aSyncInfoRequest)
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "ISyncServer.GetSyncInfo"))
			{
				for (int l_iRetry = 0; l_iRetry < MAX_RETRY; l_iRetry++)
				{
					try
					{
						// The request array is a ref parameter of the contract, so a value the
						// service returns in it replaces the caller's array. The returned info
						// ends the loop on the first success.
						return m_oWCFChannel.Server.GetSyncInfo(ref a_aSyncInfoRequest);
					}
					catch (Exception ex)
					{
						l_oLogger.LogError("ISyncServer.GetSyncInfo failed. " + ex.ToString());
						if (l_iRetry == MAX_RETRY - 1)
						{
							throw;
						}
					}
					Thread.Sleep(MAX_RETRY_DELAY);
					l_oLogger.LogInfo("Retry...");
				}

				return null;
			}
		}
		
		/// <summary>
		/// Expose the BeginTransaction method in the ISyncServer interface
		/// </summary>
		void ISyncServer.BeginTransaction(ref byte[] a_aBeginTransactionRequest)
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "ISyncServer.BeginTransaction"))
			{
				for (int l_iRetry = 0; l_iRetry < MAX_RETRY; l_iRetry++)
				{
					try
					{
						// Nothing comes back; success means only that a call finished without an
						// exception within ten attempts.
						m_oWCFChannel.Server.BeginTransaction(ref a_aBeginTransactionRequest);
						break;
					}
					catch (Exception e)
					{
						l_oLogger.LogError("ISyncServer.BeginTransaction failed. " + e.ToString());
						if (l_iRetry == MAX_RETRY - 1)
						{
							throw;
						}
					}
					Thread.Sleep(MAX_RETRY_DELAY);
					l_oLogger.LogInfo("Retry...");
				}
			}
		}


		/// <summary>
		/// Expose the EndTransaction method in the ISyncServer interface
		/// </summary>
		byte[] ISyncServer.EndTransaction(ref byte[] a_aEndTransactionRequest)
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "ISyncServer.EndTransaction"))
			{
				for (int l_iRetry = 0; l_iRetry < MAX_RETRY; l_iRetry++)
				{
					try
					{
						// Like GetSyncInfo, the first successful attempt returns the service's
						// reply and ends the loop, and the request array travels by ref.
						return m_oWCFChannel.Server.EndTransaction(ref a_aEndTransactionRequest);
					}
					catch (Exception ex)
					{
						l_oLogger.LogError("ISyncServer.EndTransaction failed. " + ex.ToString());
						if (l_iRetry == MAX_RETRY - 1)
						{
							throw;
						}
					}
					Thread.Sleep(MAX_RETRY_DELAY);
					l_oLogger.LogInfo("Retry...");
				}

				return null;
			}
		}


		/// <summary>
		/// Expose the OpenStream method in the ISyncServer interface
		/// </summary>
		object ISyncServer.OpenStream(ref byte[] a_aBlobInfo)
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "ISyncServer.OpenStream"))
			{
				for (int l_iRetry = 0; l_iRetry < MAX_RETRY; l_iRetry++)
				{
					try
					{
						// Opens the stream on the server session. The data itself then moves
						// through later IStream.Read and Write calls on this object.
						m_oWCFChannel.Server.OpenStream(ref a_aBlobInfo);
						// The proxy itself is the stream object handed back, since it implements
						// IStream; reads and writes on it reach the server stream opened just
						// above.
						return this;
					}
					catch (Exception ex)
					{
						l_oLogger.LogError("ISyncServer.OpenStream failed. " + ex.ToString());
						if (l_iRetry == MAX_RETRY - 1)
						{
							throw;
						}
					}
					Thread.Sleep(MAX_RETRY_DELAY);
					l_oLogger.LogInfo("Retry...");
				}

				return null;
			}
		}

		/// <summary>
		/// Expose the CloseStream method in the ISyncServer interface
		/// </summary>
		void ISyncServer.CloseStream()
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "ISyncServer.CloseStream"))
			{
				for (int l_iRetry = 0; l_iRetry < MAX_RETRY; l_iRetry++)
				{
					try
					{
						// Closes the server-side stream that OpenStream opened, using the same
						// ten-attempt loop.
						m_oWCFChannel.Server.CloseStream();
						break;
					}
					catch (Exception ex)
					{
						l_oLogger.LogError("ISyncServer.CloseStream failed. " + ex.ToString());
						if (l_iRetry == MAX_RETRY - 1)
						{
							throw;
						}
					}
					Thread.Sleep(MAX_RETRY_DELAY);
					l_oLogger.LogInfo("Retry...");
				}
			}
		}

		#endregion


		#region IStream methods
		/// <summary>
		/// Unused methods
		/// </summary>
		void IStream.Clone(out IStream ppstm)
		{
			// Only Read and Write reach the server. Clone and the other IStream members here throw
			// NotImplementedException, so seeking, sizing, locking, committing or cloning this
			// stream always fails.
			throw new NotImplementedException("Not supported by MyISyncServerProxy");
		}

		void IStream.Commit(int a_iFlags)
		{
			throw new NotImplementedException("Not supported by MyISyncServerProxy");
		}

		void IStream.CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
		{
			throw new NotImplementedException("Not supported by MyISyncServerProxy");
		}

		void IStream.LockRegion(long libOffset, long cb, int dwLockType)
		{
			throw new NotImplementedException("Not supported by MyISyncServerProxy");
		}

		void IStream.Read([System.Runtime.InteropServices.Out] byte[] pv, int cb, IntPtr pcbRead)
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "IStream.Read"))
			{
                // Counts to MAX_RETRY inclusive, so a read gets eleven attempts and ten 100 ms
                // pauses before the last error is rethrown.
                for (int l_iRetry = 0; l_iRetry <= MAX_RETRY; l_iRetry++)
                {
                    try
                    {                        
                        int l_iBytesSentToClient = 0;
                        Byte[] l_aTempBuffer = null;

                        // Read from stream through Server
                        if (_serverVersion != 0)
                        {
                            // A server with a known version gets a null buffer through Read2 and
                            // sizes the returned array itself.
                            l_iBytesSentToClient = m_oWCFChannel.Server.Read2(ref l_aTempBuffer, cb);
                        }
                        else
                        {
                            // For version 0, a cb-byte buffer is allocated first and filled by the
                            // older Read. Example: with cb = 4096 and an old server sending 1000
                            // bytes, all 4096 bytes are copied into pv while pcbRead reports 1000.
                            // In both paths, pv must be at least as long as the buffer, or CopyTo
                            // throws and the read is retried.
                            l_aTempBuffer = new Byte[cb];
                            l_iBytesSentToClient = m_oWCFChannel.Server.Read(ref l_aTempBuffer, cb);
                        }

                        // Read from byte array(from the reply of server) to stream (in some cases stream will read nothing from the stream)
                        l_aTempBuffer.CopyTo(pv, 0);

                        // stamp the length of received buffer per read operation
                        Marshal.WriteInt32(pcbRead, l_iBytesSentToClient);
                        // Returning here ends the retry loop; the count written to pcbRead, not
                        // the buffer length, tells the caller how much data arrived.
                        return;
                    }
                    catch (Exception ex)
                    {
                        l_oLogger.LogError("IStream.Read failed. " + ex.ToString());

                        // Unlike the other loops, the rethrow comes at index 10, on the eleventh
                        // attempt.
                        if (l_iRetry == MAX_RETRY)
                        {
                            throw;
                        }
                    }
                    Thread.Sleep(MAX_RETRY_DELAY);
                    l_oLogger.LogInfo("Retry " + l_iRetry.ToString());
                }
			}
		}

		void IStream.Revert()
		{
			throw new NotImplementedException("Not supported by MyISyncServerProxy");
		}

		void IStream.Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
		{
			throw new NotImplementedException("Not supported by MyISyncServerProxy");
		}

		void IStream.SetSize(long libNewSize)
		{
			throw new NotImplementedException("Not supported by MyISyncServerProxy");
		}

		void IStream.Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
		{
			throw new NotImplementedException("Not supported by MyISyncServerProxy");
		}

		void IStream.UnlockRegion(long libOffset, long cb, int dwLockType)
		{
			throw new NotImplementedException("Not supported by MyISyncServerProxy");
		}
	
		#endregion


		#region IStream methods
		/// <summary>
		/// Expose the write IStream method
		/// </summary>
		void IStream.Write(byte[] pv, int cb, IntPtr pcbWritten)
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "IStream.Write"))
			{
				for (int l_iRetry = 0; l_iRetry < MAX_RETRY; l_iRetry++)
				{
					try
					{
						// Sends cb bytes of pv and writes the count the service reports into
						// pcbWritten. A repeated attempt sends the same bytes again.
						int bytesWritten = m_oWCFChannel.Server.Write(pv, cb);

						// stamp the length of written buffer per write operation
						Marshal.WriteInt32(pcbWritten, bytesWritten);
						break;
					}
					catch (Exception ex)
					{
						l_oLogger.LogError("IStream.Write failed. " + ex.ToString());
						if (l_iRetry == MAX_RETRY - 1)
						{
							throw;
						}
					}
					Thread.Sleep(MAX_RETRY_DELAY);
					l_oLogger.LogInfo("Retry...");
				}
			}
		}
		#endregion

		#region IDataQuery methods
		/// <summary>
		/// Exposes QueryAllUsers in IDataQuery interface
		/// </summary>
		public String[] QueryAllUsers()
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "QueryAllUsers"))
			{
				for (int l_iRetry = 0; l_iRetry < MAX_RETRY; l_iRetry++)
				{
					try
					{
						// Returns the first successful reply as it stands; a null or empty list
						// from the service is passed on unchanged.
						return m_oWCFChannel.Server.QueryAllUsers();
					}
					catch (Exception ex)
					{
						l_oLogger.LogError("QueryAllUsers failed. " + ex.ToString());
						if (l_iRetry == MAX_RETRY - 1)
						{
							throw;
						}
					}
					Thread.Sleep(MAX_RETRY_DELAY);
					l_oLogger.LogInfo("Retry...");
				}

				return null;
			}
		}

		/// <summary>
		/// Exposes QueryConTexts in IDataQuery interface
		/// </summary>
		/// <param name="a_user">TThe username</param>
		/// <param name="a_language">The language</param>
		public String[] QueryConTexts(String a_user, LanguageId a_language)
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "QueryConTexts"))
			{
				for (int l_iRetry = 0; l_iRetry < MAX_RETRY; l_iRetry++)
				{
					try
					{
						// The user and language go to every attempt unchanged, and no filtering of
						// the result happens on this side.
						return m_oWCFChannel.Server.QueryConTexts(a_user, a_language);
					}
					catch (Exception ex)
					{
						l_oLogger.LogError("QueryConTexts failed. " + ex.ToString());
						if (l_iRetry == MAX_RETRY - 1)
						{
							throw;
						}
					}
					Thread.Sleep(MAX_RETRY_DELAY);
					l_oLogger.LogInfo("Retry...");
				}
				return null;
			}
		}

		/// <summary>
		/// Exposes QueryAllConTexts in IDataQuery interface
		/// </summary>
		public String[] QueryAllConTexts()
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "QueryAllConTexts"))
			{
				for (int l_iRetry = 0; l_iRetry < MAX_RETRY; l_iRetry++)
				{
					try
					{
						return m_oWCFChannel.Server.QueryAllConTexts();
					}
					catch (Exception ex)
					{
						l_oLogger.LogError("QueryAllConTexts failed. " + ex.ToString());
						if (l_iRetry == MAX_RETRY - 1)
						{
							throw;
						}
					}
					Thread.Sleep(MAX_RETRY_DELAY);
					l_oLogger.LogInfo("Retry...");
				}

				return null;
			}
		}

		/// <summary>
		/// Exposes QueryAllLanguages in IDataQuery interface
		/// </summary>
		public LanguageId[] QueryAllLanguages()
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "QueryAllLanguages"))
			{
				for (int l_iRetry = 0; l_iRetry < MAX_RETRY; l_iRetry++)
				{
					try
					{
						return m_oWCFChannel.Server.QueryAllLanguages();
					}
					catch (Exception ex)
					{
						l_oLogger.LogError("QueryAllLanguages failed. " + ex.ToString());
						if (l_iRetry == MAX_RETRY - 1)
						{
							throw;
						}
					}
					Thread.Sleep(MAX_RETRY_DELAY);
					l_oLogger.LogInfo("Retry...");
				}

				return null;
			}
		}

		/// <summary>
		/// Exposes QueryConTextLanguage in IDataQuery interface
		/// </summary>
		/// <param name="a_conText">The ConText</param>
		public LanguageId QueryConTextLanguage(string a_conText)
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "QueryConTextLanguage"))
			{
				for (int l_iRetry = 0; l_iRetry < MAX_RETRY; l_iRetry++)
				{
					try
					{
						// The language comes straight from the service for the given context, with
						// the same ten-attempt loop.
						return m_oWCFChannel.Server.QueryConTextLanguage(a_conText);
					}
					catch (Exception ex)
					{
						l_oLogger.LogError("QueryConTextLanguage failed. " + ex.ToString());
						if (l_iRetry == MAX_RETRY - 1)
						{
							throw;
						}
					}
					Thread.Sleep(MAX_RETRY_DELAY);
					l_oLogger.LogInfo("Retry...");
				}

				return new LanguageId();
			}
		}

		/// <summary>
		/// Exposes QueryNumberOfConnections in IDataQuery interface
		/// </summary>
		public int QueryNumberOfConnections()
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "QueryNumberOfConnections"))
			{
                for (int l_iRetry = 0; l_iRetry < MAX_RETRY; l_iRetry++)
				{
					try
					{
						// The count is asked from the service on each call; nothing is cached
						// here.
						return m_oWCFChannel.Server.QueryNumberOfConnections();
					}
					catch (Exception ex)
					{
						l_oLogger.LogError("QueryNumberOfConnections failed. " + ex.ToString());
						if (l_iRetry == MAX_RETRY - 1)
						{
							throw;
						}
					}
					Thread.Sleep(MAX_RETRY_DELAY);
					l_oLogger.LogInfo("Retry...");
				}

				return 0;
			}
		}

		/// <summary>
		/// Exposes the QueryUsers in IDataQuery interface
		/// </summary>
		/// <param name="a_conText">The conText</param>
		/// <param name="a_language">The languageId</param>
		/// <param name="a_inputChannel">The Input channel</param>
		public String[] QueryUsers(ref SInputChannel a_inputChannel, LanguageId a_language, String a_conText)
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "QueryUsers"))
			{
				for (int l_iRetry = 0; l_iRetry < MAX_RETRY; l_iRetry++)
				{
					try
					{
						// Builds the SerializableInputChannel through its constructor here, where
						// PrepareUserSync2 uses a cast; the caller's struct is only read.
						return m_oWCFChannel.Server.QueryUsers(new SerializableInputChannel(a_inputChannel),
                                                                             a_language,
					                                                         a_conText);
					}
					catch (Exception ex)
					{
						l_oLogger.LogError("QueryUsers failed. " + ex.ToString());
						if (l_iRetry == MAX_RETRY - 1)
						{
							throw;
						}
					}
					Thread.Sleep(MAX_RETRY_DELAY);
					l_oLogger.LogInfo("Retry...");
				}

				return null;
			}
		}

        
		/// <summary>
		/// Exposes the QueryInputChannels in IDataQuery interface
		/// </summary>
        /// <param name="a_user">The username</param>
		/// <param name="a_language">The languageId</param>
        public SInputChannel[] QueryInputChannels(String a_user, LanguageId a_language)
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "QueryInputChannels"))
			{
				for (int l_iRetry = 0; l_iRetry < MAX_RETRY; l_iRetry++)
				{
					try
					{
						// The service answers with serializable channels, which are converted one
						// by one back into SInputChannel by explicit cast. A null reply makes the
						// Length access throw, and that exception is retried like a remote error.
						SerializableInputChannel[] l_sicResult = m_oWCFChannel.Server.QueryInputChannels(a_user, a_language);
                        // For a reply of three channels, a three-element array is filled at
                        // indexes 0 to 2 in the order the service sent them.
                        SInputChannel[] l_sResult = new SInputChannel[l_sicResult.Length];
                        for(int i=0;i<l_sicResult.Length;i++)
                            l_sResult[i] = (SInputChannel)l_sicResult[i];

                        return l_sResult;
					}
					catch (Exception ex)
					{
						l_oLogger.LogError("QueryInputChannels failed. " + ex.ToString());
						if (l_iRetry == MAX_RETRY - 1)
						{
							throw;
						}
					}
					Thread.Sleep(MAX_RETRY_DELAY);
					l_oLogger.LogInfo("Retry...");
				}

				return null;
			}
		}

        
		/// <summary>
		/// Exposes the QueryInputChannelLanguages in IDataQuery interface
		/// </summary>
		/// <param name="a_inputChannel">The Input channel</param>
        /// <param name="a_user">The username</param>
        public LanguageId[] QueryInputChannelLanguages(String a_user, ref SInputChannel a_inputChannel)
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "QueryInputChannelLanguages"))
			{
				for (int l_iRetry = 0; l_iRetry < MAX_RETRY; l_iRetry++)
				{
					try
					{
						// Wraps the ref input channel in a new SerializableInputChannel for the
						// contract; the caller's struct is not changed.
						return m_oWCFChannel.Server.QueryInputChannelLanguages(a_user, new SerializableInputChannel(a_inputChannel));
					}
					catch (Exception ex)
					{
						l_oLogger.LogError("QueryInputChannelLanguages failed. " + ex.ToString());
						if (l_iRetry == MAX_RETRY - 1)
						{
							throw;
						}
					}
					Thread.Sleep(MAX_RETRY_DELAY);
					l_oLogger.LogInfo("Retry...");
				}

				return null;
			}
		}
		#endregion
	}
}
