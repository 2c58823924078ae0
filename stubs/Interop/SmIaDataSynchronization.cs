/*
 * Stand-in for the host's interop assembly (SpeechMagic.Interop.SmIaDataSynchronization), which no
 * registry serves. It holds only the types the sync proxy uses: the sync server interface the host
 * calls, the session types and the statistics sent to the server.
 */
using System;
using SpeechMagic.Interop.SmIa;

namespace SpeechMagic.Interop.SmIaDataSynchronization
{
	/// <summary>
	/// Kinds of sync session.
	/// </summary>
	public enum SessionType
	{
		UserSync = 0,
		PhoneticTranscriberSync
	}

	/// <summary>
	/// Client statistics: transactions made and kilobytes transferred. Sent over WCF.
	/// </summary>
	[Serializable]
	public struct SyncStatistics
	{
		public int transactions;
		public int kBytesTransferred;
	}

	/// <summary>
	/// The sync server as the host calls it.
	/// </summary>
	public interface ISyncServer
	{
		bool PrepareUserSync(string user);
		bool PrepareUserSync2(string user, ref SInputChannel inputChannel, LanguageId language);
		bool PrepareUserSync3(string user, ref SInputChannel inputChannel, LanguageId language, string conText);
		bool PreparePhoneticTranscriberSync(LanguageId language, string conText);
		void OpenSession(SessionType sessionType);
		void CloseSession();
		void UpdateStatistics(SyncStatistics statistics);
		byte[] GetSyncInfo(ref byte[] a_aSyncInfoRequest);
		void BeginTransaction(ref byte[] a_aBeginTransactionRequest);
		byte[] EndTransaction(ref byte[] a_aEndTransactionRequest);
		object OpenStream(ref byte[] a_aBlobInfo);
		void CloseStream();
	}
}
