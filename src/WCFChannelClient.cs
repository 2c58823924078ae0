/*
 * Builds the two-step WCF connection used by the sync proxy and hands out the resulting service
 * channel. Open(hostname, port) records the address and security choice. The private Open then
 * creates a factory for contract I1 at the configured service name, asks it through ServiceName()
 * for a second name, and builds a factory and channel for contract I2 there. The Server property
 * returns that channel; when a factory or the channel is closed or faulted, it tears everything
 * down with Close and repeats the private Open. Close shuts the I2 factory before the I1 factory
 * and only logs errors.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Configuration;

namespace SpeechMagic.InterActive.Internal
{	
	/// <summary>
	/// The class is used to establish a WCF channel and return an object implementing the IDataSync interface
	/// </summary>
    public class WCFChannelClient<I1,I2> where I1: IDdServerFactory
	{
		/// <summary>
		/// Module name for every DataSyncLogger entry of this class.
		/// </summary>
		private const string ms_sModuleName = "DataSync.WCFChannelClient";
		/// <summary>
		/// The address parts and security flag are kept by the public Open, so Server can rebuild
		/// the connection later without being given them again.
		/// </summary>
		private string _hostname;
		private int _port;
		private bool _secured;
		/// <summary>
		/// Factory for the I1 contract reached at the configured service name; it only supplies the
		/// name of the second endpoint.
		/// </summary>
		private ChannelFactory<I1> _channel1 = null;
		/// <summary>
		/// Factory for the I2 contract; Close shuts it before _channel1.
		/// </summary>
		private ChannelFactory<I2> _channel2 = null;
		/// <summary>
		/// The channel returned by Server. Close leaves this reference in place, and the private
		/// Open replaces it.
		/// </summary>
		private I2 _service = default(I2);
        /// <summary>
        /// Path of the first endpoint, set once by the constructor.
        /// </summary>
        private string _serviceName = string.Empty;

		/// <summary>
		/// Constructor
		/// </summary>
        public WCFChannelClient(string serviceName)
		{
            // Only stores the service name; nothing is connected until Open runs.
            using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "WCFChannelClient"))
            {
                _serviceName = serviceName;
            }
        }


        /// <summary>
        /// Inactivity timeout of the reliable session, read in minutes from the DataSyncTimeout app
        /// setting on each use and parsed with the current culture. A missing or unparsable value
        /// falls back to 5 minutes; for example, a setting of 10 gives 10 minutes.
        /// </summary>
        private TimeSpan TimeOut
        {
            get
            {
                try
                {
                    return TimeSpan.FromMinutes(Double.Parse(ConfigurationManager.AppSettings["DataSyncTimeout"]));
                }
                catch
                {
                    return TimeSpan.FromMinutes(5);
                }
            }
        }

        //create a WCF channel and describe how to communicate, in this case using TCP
        private Binding createBinding(bool secured)
        {
            using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "createBinding"))
            {
                // Unsecured connections use net.tcp with no security. Message, buffer and reader
                // quota limits are raised to int.MaxValue so large transfers are not rejected, and
                // ReceiveTimeout is unlimited.
                if (secured == false)
                {
                    return new NetTcpBinding(SecurityMode.None)
                    {
                        MaxReceivedMessageSize = int.MaxValue,
                        MaxBufferSize = int.MaxValue,
                        MaxBufferPoolSize = int.MaxValue,
                        ReaderQuotas = 
			            {
				            MaxArrayLength = int.MaxValue, 
				            MaxBytesPerRead = int.MaxValue, 
				            MaxDepth = int.MaxValue,
				            MaxNameTableCharCount = int.MaxValue,
				            MaxStringContentLength = int.MaxValue
			            },
                        ReceiveTimeout = TimeSpan.MaxValue,
                        ReliableSession = { InactivityTimeout = TimeOut }
                    };
                }

                WSHttpBinding oBinding;

                // Secured connections use WSHttpBinding with transport security plus user-name
                // credentials carried in the message, and reliable sessions are switched on
                // explicitly.
                oBinding = new WSHttpBinding(SecurityMode.TransportWithMessageCredential);

                oBinding.ReliableSession.Enabled = true;
                oBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                oBinding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
                oBinding.MaxReceivedMessageSize = Int32.MaxValue;
                oBinding.MaxBufferPoolSize = Int32.MaxValue;
                oBinding.ReaderQuotas.MaxArrayLength = Int32.MaxValue;
                oBinding.ReaderQuotas.MaxBytesPerRead = Int32.MaxValue;
                oBinding.ReaderQuotas.MaxDepth = Int32.MaxValue;
                oBinding.ReaderQuotas.MaxNameTableCharCount = Int32.MaxValue;
                oBinding.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
                oBinding.ReceiveTimeout = TimeSpan.MaxValue;
                oBinding.ReliableSession.InactivityTimeout = TimeOut;

                return oBinding;
            }
		}


        /// <summary>
        /// Lifts the serializer's object count limit to int.MaxValue for every operation of the
        /// factory's contract, in line with the raised binding quotas. Operations without a
        /// DataContractSerializerOperationBehavior stay unchanged.
        /// </summary>
        private void increaseMaxContent<T3>(ChannelFactory<T3> channel)
        {
            using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "increaseMaxContent"))
            {
                foreach (OperationDescription op in channel.Endpoint.Contract.Operations)
                {
                    DataContractSerializerOperationBehavior dataContractBehavior =
                        op.Behaviors.Find<DataContractSerializerOperationBehavior>();

                    if (dataContractBehavior != null)
                    {
                        dataContractBehavior.MaxItemsInObjectGraph = Int32.MaxValue;
                    }
                }
            }
        }
        

        /// <summary>
        /// Return a reference to the object representing the remote dataserver
        /// </summary>
        public I2 Server
        {
            get
            {
                using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "get_Server"))
                {
                    if (_channel2 != null)
                    {
                        l_oLogger.LogInfo("Channel state: " + _channel2.State);                        
                    }

                    if (_service != null)
                    {
                        l_oLogger.LogInfo("Service state: " + ((ICommunicationObject)_service).State);                    
                    }

                    // Rebuilds when the I2 factory or the channel is missing, closed or faulted.
                    // Close comes first because the private Open returns early while all three
                    // fields are still set.
                    if (_channel2 == null || _channel2.State == CommunicationState.Closed || _channel2.State == CommunicationState.Faulted ||
                        _service == null || ((ICommunicationObject)_service).State == CommunicationState.Closed || ((ICommunicationObject)_service).State == CommunicationState.Faulted)
                    {
                        l_oLogger.LogInfo("Reopening channel...");

                        Close();
                        Open();
                    }
                    // The cast holds because channels created by ChannelFactory<T>.CreateChannel
                    // implement IClientChannel.
                    l_oLogger.LogInfo("The used Session's ID: " + ((IClientChannel)_service).SessionId);
                    return _service;
                }
            }
        }

        /// <summary>
        /// Returns the endpoint for the service
        /// </summary>
        private string GetChannelDescription(string serviceName, bool secured)
        {
            using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "GetChannelDescription", serviceName))
            {
                return string.Format("{0}://{1}:{2}/{3}", (secured == true ? "https" : "net.tcp"), _hostname, _port.ToString(), serviceName);
            }
        }

        /// <summary>
        /// Opens a WCF client channel
        /// </summary>
		public void Open(string hostname, int port)
		{
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "Open", string.Format("{0}, {1}", hostname, port)))
			{
				// The security flag and the stored host both come from the given hostname, so one
				// string decides the scheme as well as the host. A connection to another address is
				// dropped first, because the private Open keeps one that is already built.
				if (DataSyncHelper.IsHTTPS(hostname) != _secured || DataSyncHelper.BaseAddress(hostname) != _hostname || port != _port)
				{
					Close();
				}
				_secured = DataSyncHelper.IsHTTPS(hostname);
				_hostname = DataSyncHelper.BaseAddress(hostname);
				_port = port;

				Open();
			}
		}

		/// <summary>
		/// Opens a WCF client channel
		/// </summary>
		private void Open()
		{
            using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "Open"))
			{
				try
				{
					// Returning when already connected keeps Open idempotent; this is why Server
					// calls Close before Open when it needs a rebuild.
					if (_channel1 != null && _channel2 != null && _service != null)
					{
						return;
					}

					// Clears any factory left over from an earlier, partly finished attempt.
					Close();

					l_oLogger.LogInfo(Environment.NewLine + "Registering channel ...");

					// Just dummy values
					SpnEndpointIdentity l_oEndPointIdentity = new SpnEndpointIdentity("");

					ServiceEndpoint meta1 = new ServiceEndpoint(
												ContractDescription.GetContract(typeof(I1)),
												createBinding(_secured),
												new EndpointAddress(new Uri(GetChannelDescription(_serviceName, _secured)),
												l_oEndPointIdentity));

					_channel1 = new ChannelFactory<I1>(meta1);

					_channel1.Endpoint.EndpointBehaviors.Add(new ExtendedServiceBehavior());

					setUserAutentication<I1>(_secured, _channel1);

					increaseMaxContent<I1>(_channel1);

					l_oLogger.LogInfo("Getting service");

					// The service object is instantiated with once only for the entire application, i.e. only one unique session
					// This service object creates a channel exposed through Service that returns the IDataSyncronization object
					I1 proxyService = _channel1.CreateChannel();
					// A remote call on the first channel; the returned name becomes the path of
					// the second endpoint.
					string l_sServiceName = proxyService.ServiceName();

					ServiceEndpoint meta2 = new ServiceEndpoint(
												ContractDescription.GetContract(typeof(I2)),
												createBinding(_secured),
												new EndpointAddress(new Uri(GetChannelDescription(l_sServiceName, _secured)),
												l_oEndPointIdentity));

					_channel2 = new ChannelFactory<I2>(meta2);

					_channel2.Endpoint.EndpointBehaviors.Add(new ExtendedServiceBehavior());

					setUserAutentication<I2>(_secured, _channel2);

					increaseMaxContent<I2>(_channel2);

					// On the next line, the channel gets an operation timeout of three hours, so a
					// single call may run that long before failing.
					_service = _channel2.CreateChannel();

					((IContextChannel)_service).OperationTimeout = new TimeSpan(3, 0, 0);
				}
				catch (Exception ex)
				{
					// Tears down whatever was built so far, so the next Open or Server access
					// starts from scratch, then rethrows.
					Close();
					l_oLogger.LogError("Open failed for WCF channel:" + ex.Message);
					throw;
				}
			}
		}

		/// <summary>
		/// Sets the user autentication
		/// </summary>
		private void setUserAutentication<T>(bool secured, ChannelFactory<T> channel)
		{
			// Secured channels get user-name credentials for message security and validate the
			// server certificate by chain trust; unsecured channels are left as they are.
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "setUserAutentication"))
			{
				if (!secured)
				{
					return;
				}
				channel.Credentials.UserName.UserName = "<USERNAME_PLACEHOLDER>";
				channel.Credentials.UserName.Password = "<PASSWORD_PLACEHOLDER>";
				channel.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.ChainTrust;
			}
		}

		/// <summary>
		/// Closes the WCF client channel
		/// </summary>
        public void Close()
        {
            using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "Close"))
            {
                // A failed Close on a factory, for example after a fault, is followed by Abort.
                // Any further error is only logged, and the field is set to null in every case, so
                // WCF errors from closing are not passed on.
                if (_channel2 != null)
                {
                    l_oLogger.LogInfo("\nUnregistering channel1 ...");
                    try
                    {
                        _channel2.Close();
                    }
                    catch (Exception ex)
                    {
                        l_oLogger.LogInfo("Problem with closing channel2: " + ex.Message);
                        try
                        {
                            _channel2.Abort();
                            _channel2.Close();
                        }
                        catch (Exception ex2)
                        {
                            l_oLogger.LogInfo("Problem with aborting channel2: " + ex2.Message);
                        }
                    }
                    finally
                    {
                        _channel2 = null;
                    }

                    l_oLogger.LogInfo("Channel unregistered");
                }

                // The I1 factory goes last, after the I2 factory whose endpoint name it supplied.
                if (_channel1 != null)
                {
                    l_oLogger.LogInfo("\nUnregistering channel1 ...");
                    try
                    {
                        _channel1.Close();
                    }
                    catch (Exception ex)
                    {
                        l_oLogger.LogInfo("Problem with closing channel1: " + ex.Message);
                        try
                        {
                            _channel1.Abort();
                            _channel1.Close();
                        }
                        catch (Exception ex2)
                        {
                            l_oLogger.LogInfo("Problem with aborting channel1: " + ex.Message);
                            l_oLogger.LogInfo(ex2.Message);
                        }
                    }
                    finally
                    {
                        _channel1 = null;
                    }

                    l_oLogger.LogInfo("Channel unregistered");
                }
            }
        }

		/// <summary>
		/// Destructor
		/// </summary>
		~WCFChannelClient()
		{
			// Closes both factories when the object is collected without an explicit Close.
			using (DataSyncLogger l_oLogger = new DataSyncLogger(ms_sModuleName, "~WCFChannelClient"))
			{
				try
				{
					Close();
				}
				catch (Exception ex)
				{
					l_oLogger.LogError("~WCFChannelClient failed. " + ex.ToString());
				}
			}
		}
	}
}
