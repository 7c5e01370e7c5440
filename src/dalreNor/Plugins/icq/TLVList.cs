using System;
using System.IO;
using System.Collections;
using dalreNor.common;

//-------------------------------------------------------------------------
// Список Type-Length-Value
//-------------------------------------------------------------------------
namespace dalreNor.Plugins.icq
{
	/// <summary>
	/// Класс, реализующий список tlv.
	/// </summary>
	internal class TLVList
	{
		/// <summary>
		/// Keyed by TLV type, so a repeated type in one packet makes Hashtable.Add throw.
		/// </summary>
		private Hashtable tlv_list = new Hashtable();

		/// <summary>
		/// Конструктор класса, который из потока получает tlv-блоки, пока поток не закончится.
		/// </summary>
		/// <param name="pck">Поток для анализа.</param>
		public TLVList(MemoryStream pck)
		{
			// Fewer than 4 bytes left cannot hold a type and length, so the trailing bytes are
			// ignored.
			while(pck.Position<pck.Length)
			{
				if(pck.Length-pck.Position<4)
					break;
				TLVData tlv = new TLVData();
				tlv.ID = bindata.ReadWord(pck);
				tlv.Length = bindata.ReadWord(pck);
				// A declared length past the end is clipped to the bytes left, so a truncated
				// block keeps a partial value.
				if(tlv.Length>pck.Length-pck.Position)
					tlv.Length = (int)(pck.Length-pck.Position);
				tlv.value = new byte[tlv.Length];
				pck.Read(tlv.value, 0, tlv.Length);
				tlv_list.Add(tlv.ID, tlv);
			}
		}

		/// <summary>
		/// Конструктор класса, который из потока читает определенное число tlv-блоков.
		/// </summary>
		/// <param name="pck">Поток для анализа.</param>
		/// <param name="tlvcount">Количество tlv блоков для получения.</param>
		public TLVList(MemoryStream pck, int tlvcount)
		{
			while(pck.Position<pck.Length)
			{
				if(pck.Length-pck.Position<4)
					break;
				TLVData tlv = new TLVData();
				tlv.ID = bindata.ReadWord(pck);
				tlv.Length = bindata.ReadWord(pck);
				if(tlv.Length>pck.Length-pck.Position)
					tlv.Length = (int)(pck.Length-pck.Position);
				tlv.value = new byte[tlv.Length];
				pck.Read(tlv.value, 0, tlv.Length);
				tlv_list.Add(tlv.ID, tlv);
				// Stops after tlvcount distinct blocks, leaving the stream right after the last
				// one read.
				if(tlvcount==tlv_list.Count)
					break;
			}
		}

		/// <summary>
		/// Конструктор класса, который из байтового массива получает tlv-блоки, пока массив не закончится.
		/// </summary>
		/// <param name="data">Рассматриваемый массив.</param>
		/// <param name="off">Начальное смещение относительно массива, с которого надо начинать анализ (по умолчанию=0).</param>
		public TLVList(byte[] data, params int[] off)
		{
			int offset = 0;
			// The optional params argument gives the start offset; only the first value is used,
			// and none means 0.
			if(off.Length>0)
				offset=off[0];
		
			while(offset<data.Length)
			{
				if(data.Length-offset<4)
					break;
				TLVData tlv = new TLVData();
				tlv.ID = ReadWord(data, ref offset);
				tlv.Length = ReadWord(data, ref offset);
				if(tlv.Length>data.Length-offset)
					tlv.Length = data.Length-offset;
				tlv.value = new byte[tlv.Length];
				Array.Copy(data, offset, tlv.value, 0, tlv.Length);
				tlv_list.Add(tlv.ID, tlv);
				// Moves past the value so the next block header is read next.
				offset+=tlv.Length;
			}
		}

		/// <summary>
		/// Чтение 2 байт WORD.
		/// </summary>
		private ushort ReadWord(byte[] pck, ref int offset)
		{
			byte b1 = pck[offset];
			byte b2 = pck[offset+1];
			// Big-endian, as in the packet header: 0x00 0x05 gives 5.
			ushort w = (ushort)(b1*256+b2);
			offset+=2;
			return w;
		}

		/// <summary>
		/// Свойство индексатора, позволяющее в классе Hashtable найти указанный элемент.
		/// </summary>
		public TLVData this[int tlv_code]
		{
			get
			{
				// Returns null when no block of that type was present.
				return (TLVData)tlv_list[tlv_code];
			}
		}
	}
}
