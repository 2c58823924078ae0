/*
 * Settings of the sync client read from the application's config file.
 */
using System;
using System.Configuration;

namespace SpeechMagic.InterActive.Internal
{
	public static class Configuration
	{
		/// <summary>
		/// Path of the first endpoint (IDdServerFactory) on the server: the DataSyncServiceName app
		/// setting, or DdServerFactory when it is not set.
		/// </summary>
		public static string ServiceName
		{
			get
			{
				return ConfigurationManager.AppSettings["DataSyncServiceName"] ?? "DdServerFactory";
			}
		}
	}
}
