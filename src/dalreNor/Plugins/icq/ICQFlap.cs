/*
 * Splits a received frame's data into a ten-byte snac header and the remaining body, taking family
 * and subtype from the header's first two words. The helpers read big-endian words and
 * word-length-prefixed ASCII strings, moving the caller's offset past what they read.
 */
using System;
using System.Text;

namespace dalreNor.Plugins.icq
{
	//-------------------------------------------------------------------------
	// Класс Flaps - передач пакетов без сериализации
	//-------------------------------------------------------------------------
	public class ICQFlap
	{
		public byte[] header;
		public byte[] data;

		public byte[] snacheader;
		public int FamilyID;
		public int SubtypeID;

		public void ParseSnacHeader()
		{
			// Runs only once; a repeat call would strip ten more bytes from the body.
			if(snacheader!=null) 
				return;

			snacheader = new byte[10];
			Array.Copy(data, 0, snacheader, 0, 10);
			byte[] packet_data = new byte[data.Length - 10];
			Array.Copy(data, 10, packet_data, 0, packet_data.Length);
			data = packet_data;
			int offset = 0;
			FamilyID   = ReadWord(snacheader, ref offset);
			SubtypeID  = ReadWord(snacheader, ref offset);
		}

		/// <summary>
		/// Чтение 2 байт WORD.
		/// </summary>
		public UInt16 ReadWord(byte[] pck, ref int offset)
		{
			byte b1 = pck[offset];
			byte b2 = pck[offset+1];
			// Big-endian: bytes 01 02 give 258.
			UInt16 w = (UInt16)(b1*256+b2);
			offset+=2;
			return w;
		}

		public string ReadASCIIString(byte[] pck, ref int offset)
		{
			int len = ReadWord(pck, ref offset);
			// Clips a length that runs past the array end to the bytes left.
			if(len>pck.Length-offset)
				len = Math.Max(0, pck.Length-offset);
			string S = Encoding.ASCII.GetString(pck, offset, len);
			offset +=len;
			return S;
		}
	}
}
