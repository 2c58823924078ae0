/*
 * Stand-in for the host's interop assembly (SpeechMagic.Interop.SmIa), which no registry serves.
 * It holds only the types the sync proxy uses: the language ids, the input channel description
 * and the data query interface the host calls.
 */
using System;

namespace SpeechMagic.Interop.SmIa
{
	/// <summary>
	/// Languages known to the host.
	/// </summary>
	public enum LanguageId
	{
		Undefined = 0,
		EnglishUS,
		EnglishUK,
		German,
		French,
		Dutch
	}

	/// <summary>
	/// Describes an input channel: its type name, bandwidth and resolution.
	/// </summary>
	public struct SInputChannel
	{
		public string type;
		public int bw;
		public int res;
	}

	/// <summary>
	/// Data queries the host asks of the sync server.
	/// </summary>
	public interface IDataQuery2
	{
		String[] QueryAllUsers();
		String[] QueryConTexts(String a_user, LanguageId a_language);
		String[] QueryAllConTexts();
		LanguageId[] QueryAllLanguages();
		LanguageId QueryConTextLanguage(string a_conText);
		int QueryNumberOfConnections();
		String[] QueryUsers(ref SInputChannel a_inputChannel, LanguageId a_language, String a_conText);
		SInputChannel[] QueryInputChannels(String a_user, LanguageId a_language);
		LanguageId[] QueryInputChannelLanguages(String a_user, ref SInputChannel a_inputChannel);
	}
}
