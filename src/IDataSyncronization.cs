/*
 * WCF contract of the data sync service, reached at the path IDdServerFactory.ServiceName gives.
 * Each operation is in the form SmIaWCFSyncServerProxy calls it.
 */
using System;
using System.ServiceModel;
using SpeechMagic.Interop.SmIa;
using SpeechMagic.Interop.SmIaDataSynchronization;

namespace SpeechMagic.InterActive.Internal
{
	[ServiceContract]
	public interface IDataSyncronization
	{
		/// <summary>
		/// Server version; servers of version 2.4 or less lack this operation.
		/// </summary>
		[OperationContract]
		int GetVersion();

		/// <summary>
		/// Opens the server session.
		/// </summary>
		[OperationContract]
		void Open();

		[OperationContract]
		bool PrepareUserSync(string user);

		[OperationContract]
		bool PrepareUserSync2(string user, SerializableInputChannel inputChannel, LanguageId language);

		[OperationContract]
		bool PrepareUserSync3(string user, SerializableInputChannel inputChannel, LanguageId language, string conText);

		[OperationContract]
		bool PreparePhoneticTranscriberSync(LanguageId language, string conText);

		[OperationContract]
		void OpenSession(SessionType sessionType);

		[OperationContract]
		void CloseSession();

		[OperationContract]
		void UpdateStatistics(SyncStatistics statistics);

		[OperationContract]
		byte[] GetSyncInfo(ref byte[] syncInfoRequest);

		[OperationContract]
		void BeginTransaction(ref byte[] beginTransactionRequest);

		[OperationContract]
		byte[] EndTransaction(ref byte[] endTransactionRequest);

		/// <summary>
		/// Opens the blob the given info names as the stream of this session.
		/// </summary>
		[OperationContract]
		void OpenStream(ref byte[] blobInfo);

		[OperationContract]
		void CloseStream();

		/// <summary>
		/// Older read: fills the given buffer with at most cb bytes and returns their count.
		/// </summary>
		[OperationContract]
		int Read(ref byte[] buffer, int cb);

		/// <summary>
		/// Read of servers with a version: returns a new buffer of at most cb bytes, empty at the end.
		/// </summary>
		[OperationContract]
		int Read2(ref byte[] buffer, int cb);

		/// <summary>
		/// Writes the first cb bytes of pv to the stream and returns the count written.
		/// </summary>
		[OperationContract]
		int Write(byte[] pv, int cb);

		[OperationContract]
		string[] QueryAllUsers();

		[OperationContract]
		string[] QueryConTexts(string user, LanguageId language);

		[OperationContract]
		string[] QueryAllConTexts();

		[OperationContract]
		LanguageId[] QueryAllLanguages();

		[OperationContract]
		LanguageId QueryConTextLanguage(string conText);

		[OperationContract]
		int QueryNumberOfConnections();

		[OperationContract]
		string[] QueryUsers(SerializableInputChannel inputChannel, LanguageId language, string conText);

		[OperationContract]
		SerializableInputChannel[] QueryInputChannels(string user, LanguageId language);

		[OperationContract]
		LanguageId[] QueryInputChannelLanguages(string user, SerializableInputChannel inputChannel);
	}
}
