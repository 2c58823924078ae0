/*
 * Data contract carrying an SInputChannel over WCF, with the same three fields.
 */
using System;
using System.Runtime.Serialization;
using SpeechMagic.Interop.SmIa;

namespace SpeechMagic.InterActive.Internal
{
	/// <summary>
	/// Only the three DataMember fields cross WCF. Both conversions copy them one by one, so a
	/// field added to SInputChannel must be added here and in both conversions.
	/// </summary>
	[DataContract]
	public class SerializableInputChannel
	{
		[DataMember]
		public string type;
		[DataMember]
		public int bw;
		[DataMember]
		public int res;

		public SerializableInputChannel(SInputChannel a_sInputChannel)
		{
			type = a_sInputChannel.type;
			bw = a_sInputChannel.bw;
			res = a_sInputChannel.res;
		}

		public static explicit operator SerializableInputChannel(SInputChannel a_sInputChannel)
		{
			return new SerializableInputChannel(a_sInputChannel);
		}

		public static explicit operator SInputChannel(SerializableInputChannel a_oInputChannel)
		{
			// The struct is declared without new, so every field is set before it is returned.
			SInputChannel l_sInputChannel;
			l_sInputChannel.type = a_oInputChannel.type;
			l_sInputChannel.bw = a_oInputChannel.bw;
			l_sInputChannel.res = a_oInputChannel.res;
			return l_sInputChannel;
		}
	}
}
