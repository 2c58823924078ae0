/*
 * Does the host's part against a data sync server: connects, prepares a user sync, writes a blob in
 * a transaction and reads it back, runs the data queries and closes.
 * Usage: dotnet run --project examples -- HOST PORT
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using SpeechMagic.InterActive.Internal;
using SpeechMagic.Interop.SmIa;
using SpeechMagic.Interop.SmIaDataSynchronization;

class Example
{
	static void Main(string[] args)
	{
		// args[0] is the host and args[1] the port. A missing argument, or a port that int.Parse
		// cannot read, throws before anything connects.
		SmIaWCFSyncServerProxy l_oProxy = new SmIaWCFSyncServerProxy();
		l_oProxy.Open(args[0], int.Parse(args[1]));
		// The tests expect (3 << 16) | (1 << 8) | 2, which is 196866, from a current server, and 0
		// from a server that lacks GetVersion.
		Console.WriteLine("Server version: " + l_oProxy.GetServerVersion());

		// Index 0 throws when the server knows no channel for the user and language. With the
		// server's data it is Microphone, the first of alice's channels that supports EnglishUS.
		SInputChannel l_sChannel = l_oProxy.QueryInputChannels("alice", LanguageId.EnglishUS)[0];
		Console.WriteLine("PrepareUserSync(alice): " + l_oProxy.PrepareUserSync("alice"));
		Console.WriteLine("PrepareUserSync(nobody): " + l_oProxy.PrepareUserSync("nobody"));
		Console.WriteLine("PrepareUserSync2(alice): " + l_oProxy.PrepareUserSync2("alice", ref l_sChannel, LanguageId.EnglishUS));
		// This is true with the server's data: alice has Microphone, which supports EnglishUS, and
		// Radiology, whose language is EnglishUS.
		Console.WriteLine("PrepareUserSync3(alice, Radiology): " + l_oProxy.PrepareUserSync3("alice", ref l_sChannel, LanguageId.EnglishUS, "Radiology"));
		Console.WriteLine("PreparePhoneticTranscriberSync(German, Cardiology): " + l_oProxy.PreparePhoneticTranscriberSync(LanguageId.German, "Cardiology"));

		ISyncServer l_oSync = l_oProxy;
		l_oSync.OpenSession(SessionType.UserSync);
		Console.WriteLine("Open sessions: " + l_oProxy.QueryNumberOfConnections());
		// The same request bytes serve three calls. GetSyncInfo reads each line as a name prefix,
		// EndTransaction reads each line as a blob to remove, and alice/ names no blob.
		byte[] l_aRequest = Encoding.UTF8.GetBytes("alice/");
		l_oSync.BeginTransaction(ref l_aRequest);
		byte[] l_aName = Encoding.UTF8.GetBytes("alice/profile");
		IStream l_oStream = (IStream)l_oSync.OpenStream(ref l_aName);
		byte[] l_aData = Encoding.UTF8.GetBytes("Hello from the workstation");
		IntPtr l_pCount = Marshal.AllocHGlobal(4);
		l_oStream.Write(l_aData, l_aData.Length, l_pCount);
		Console.WriteLine("Written: " + Marshal.ReadInt32(l_pCount) + " bytes");
		// Inside a transaction the server holds the closed blob aside. It reaches the store and
		// shows in GetSyncInfo only after EndTransaction, which replies alice/profile:26 plus a
		// newline that Trim drops.
		l_oSync.CloseStream();
		Console.WriteLine("EndTransaction: " + Encoding.UTF8.GetString(l_oSync.EndTransaction(ref l_aRequest)).Trim());
		Console.WriteLine("GetSyncInfo(alice/): " + Encoding.UTF8.GetString(l_oSync.GetSyncInfo(ref l_aRequest)).Trim());

		l_oStream = (IStream)l_oSync.OpenStream(ref l_aName);
		// The 26 bytes come back as 8, 8, 8 and 2, and the loop ends on the read that reports 0.
		byte[] l_aBuffer = new byte[8];
		StringBuilder l_oRead = new StringBuilder();
		do
		{
			l_oStream.Read(l_aBuffer, l_aBuffer.Length, l_pCount);
			l_oRead.Append(Encoding.UTF8.GetString(l_aBuffer, 0, Marshal.ReadInt32(l_pCount)));
		}
		while (Marshal.ReadInt32(l_pCount) > 0);
		l_oSync.CloseStream();
		Marshal.FreeHGlobal(l_pCount);
		Console.WriteLine("Read back: " + l_oRead);

		// The struct is declared without new, so both fields must be set before it can be passed.
		SyncStatistics l_sStatistics;
		l_sStatistics.transactions = 1;
		l_sStatistics.kBytesTransferred = 1;
		l_oSync.UpdateStatistics(l_sStatistics);
		l_oSync.CloseSession();

		IDataQuery2 l_oQuery = l_oProxy;
		Console.WriteLine("QueryAllUsers: " + string.Join(", ", l_oQuery.QueryAllUsers()));
		Console.WriteLine("QueryConTexts(alice, EnglishUS): " + string.Join(", ", l_oQuery.QueryConTexts("alice", LanguageId.EnglishUS)));
		Console.WriteLine("QueryAllConTexts: " + string.Join(", ", l_oQuery.QueryAllConTexts()));
		Console.WriteLine("QueryAllLanguages: " + string.Join(", ", l_oQuery.QueryAllLanguages()));
		Console.WriteLine("QueryConTextLanguage(Cardiology): " + l_oQuery.QueryConTextLanguage("Cardiology"));
		Console.WriteLine("QueryNumberOfConnections: " + l_oQuery.QueryNumberOfConnections());
		// Only alice has both the General context in EnglishUK and the Microphone channel; carol
		// has General but only Telephone.
		Console.WriteLine("QueryUsers(" + l_sChannel.type + ", EnglishUK, General): " + string.Join(", ", l_oQuery.QueryUsers(ref l_sChannel, LanguageId.EnglishUK, "General")));
		Console.WriteLine("QueryInputChannels(bob, German): " + string.Join(", ", Array.ConvertAll(l_oQuery.QueryInputChannels("bob", LanguageId.German), c => c.type + "|" + c.bw + "|" + c.res)));
		Console.WriteLine("QueryInputChannelLanguages(alice, " + l_sChannel.type + "): " + string.Join(", ", l_oQuery.QueryInputChannelLanguages("alice", ref l_sChannel)));

		l_oProxy.Close();
	}
}
