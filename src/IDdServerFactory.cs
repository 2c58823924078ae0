/*
 * WCF contract of the server's first endpoint, reached at Configuration.ServiceName. It only
 * names the path of the second endpoint, where IDataSyncronization is served.
 */
using System;
using System.ServiceModel;

namespace SpeechMagic.InterActive.Internal
{
	[ServiceContract]
	public interface IDdServerFactory
	{
		/// <summary>
		/// Path of the IDataSyncronization endpoint on the same host and port.
		/// </summary>
		[OperationContract]
		string ServiceName();
	}
}
