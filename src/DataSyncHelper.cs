/*
 * Reads a host string as the sync client is given it: "https://name" asks for a secured
 * connection, while a bare name, or one with any other scheme, means net.tcp.
 */
using System;

namespace SpeechMagic.InterActive.Internal
{
	public static class DataSyncHelper
	{
		private const string ms_sHttpsScheme = "https://";

		/// <summary>
		/// True when the host string starts with https://, in any case.
		/// </summary>
		public static bool IsHTTPS(string a_sHostname)
		{
			return a_sHostname.StartsWith(ms_sHttpsScheme, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The bare host: the host string without its scheme and without trailing slashes.
		/// </summary>
		public static string BaseAddress(string a_sHostname)
		{
			int l_iSchemeEnd = a_sHostname.IndexOf("://", StringComparison.Ordinal);
			string l_sHost = l_iSchemeEnd < 0 ? a_sHostname : a_sHostname.Substring(l_iSchemeEnd + 3);
			return l_sHost.TrimEnd('/');
		}
	}
}
