using System;
using System.IO;
using System.Text;

namespace dalreNor.Plugins.icq
{
	/// <summary>
	/// Builds an outgoing packet body by appending fields in the server's byte order.
	/// </summary>
	internal class fenlerenServerPacketBuilder
	{

		public fenlerenPacket packet
		{
			get
			{
				// dlen is reset to the stream length here, overriding the running totals kept by
				// the Add methods.
				_packet.dlen = (ushort)_buf.Length;
				_packet.packetdata = new byte[_buf.Length];
				_buf.Seek(0, SeekOrigin.Begin);
				_buf.Read(_packet.packetdata, 0, _packet.packetdata.Length);
				return _packet;
			}
		}

		private fenlerenPacket _packet = new fenlerenPacket();
		private MemoryStream _buf = new MemoryStream();


		public fenlerenServerPacketBuilder(fenlerenPacketType PacketType)
		{
			// Sets msg on the inner packet; reading the property with an empty buffer just gives
			// dlen 0.
			packet.msg = PacketType;
		}

		/// <summary>
		/// Добавляет данные в формате WString string (64 k).
		/// </summary>
		/// <param name="data">Строка для добавления.</param>
		/// <param name="encoding">Номер кодовой страницы для конвертации из UTF-16.</param>
		public void Add_WString(string data, int encoding)
		{
			byte[] buf = System.Text.Encoding.Convert(Encoding.Unicode, Encoding.GetEncoding(encoding), Encoding.Unicode.GetBytes(data));
			// The length prefix counts encoded bytes, not characters; over 65535 bytes it wraps.
			Write_USHORT((ushort)buf.Length);
			_buf.Write(buf, 0, buf.Length);
			_packet.dlen+=(ushort)(buf.Length+2);
		}

		/// <summary>
		/// Добавляет данные в формате UString string (64 k).
		/// </summary>
		/// <param name="data">Строка для добавления.</param>
		public void Add_UString(string data)
		{
			// UTF-16 little-endian, two bytes per char, prefixed by the byte count.
			byte[] buf = Encoding.Unicode.GetBytes(data);
			Write_USHORT((ushort)buf.Length);
			_buf.Write(buf, 0, buf.Length);
			_packet.dlen+=(ushort)(buf.Length+2);
		}

		/// <summary>
		/// Добавляет данные в формате String string (255 b).
		/// </summary>
		/// <param name="data">Строка для добавления.</param>
		/// <param name="encoding">Номер кодовой страницы для конвертации из UTF-16.</param>

		public void Add_String(string data, int encoding)
		{
			byte[] buf;
			buf = System.Text.Encoding.Convert(System.Text.Encoding.Unicode,
				Encoding.GetEncoding(encoding), Encoding.Unicode.GetBytes(data));
			// One length byte: strings over 255 bytes get a wrapped prefix.
			_buf.WriteByte((byte)buf.Length);
			_buf.Write(buf, 0, buf.Length);
			_packet.dlen+=(ushort)(buf.Length+1);
		}

		/// <summary>
		/// Добавляет данные в формате ArrayBytes (255 b).
		/// </summary>
		/// <param name="data">Массив для добавления.</param>
		public void Add_Bytes(byte[] data)
		{
			// Same one-byte length limit as Add_String.
			_buf.WriteByte((byte)data.Length);
			_buf.Write(data, 0, data.Length);
			_packet.dlen+=(ushort)(1+data.Length);
		}

		/// <summary>
		/// Добавляет данные в формате Byte.
		/// </summary>
		/// <param name="data">Байт для добавления.</param>
		public void Add_Byte(byte data)
		{
			_buf.WriteByte(data);
			_packet.dlen++;
		}

		/// <summary>
		/// Добавляет данные в формате ULONG (4 б).
		/// </summary>
		/// <param name="data">ULONG для добавления.</param>
		public void AddUL(ulong data)
		{
			Write_ULONG(data);
			_packet.dlen+=4;
		}

		/// <summary>
		/// Добавляет данные в формате USHORT.
		/// </summary>
		/// <param name="data">USHORT для добавления.</param>
		public void Add_Word(ushort data)
		{
			Write_USHORT(data);
			_packet.dlen+=2;
		}

		/// <summary>
		/// USHORT Writer
		/// </summary>
		/// <param name="Value">USHORT to write</param>
		private void Write_USHORT(ushort Value)
		{
			byte Hi = (byte)(Value/256);
			byte Lo = (byte)(Value-Hi*256);
			_buf.WriteByte(Hi);
			_buf.WriteByte(Lo);
		}

		/// <summary>
		/// ULONG Writer
		/// </summary>
		/// <param name="Value">ULONG(ulong) to write</param>
		private void Write_ULONG(ulong Value)
		{
			ushort Hi = (ushort)(Value/0x10000);
			ushort Lo = (ushort)((long)Value-Hi*0x10000);
			// High word first here, unlike Write_ULONG in the receiver: 131073 is written 00 02 00
			// 01.
			Write_USHORT(Hi);
			Write_USHORT(Lo);
		}
	}
}
