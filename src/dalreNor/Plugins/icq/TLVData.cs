using System;
using System.Text;
using dalreNor.common;

namespace dalreNor.Plugins.icq
{
	/// <summary>
	/// Класс, описывающий один tlv-блок.
	/// </summary>
	internal class TLVData
	{
		/// <summary>
		/// Length may be smaller than declared when the block was truncated; it always equals
		/// value.Length.
		/// </summary>
		public int ID;			// Код типа блока
		public int Length;		// Длина
		public byte[] value;	// Данные

		/// <summary>
		/// Выделяет из данных блока 2 последовательных байта и объединяет их в WORD.
		/// </summary>
		public int ReadWord(int offset)
		{
			// Offset is relative to value; needs offset+1 inside value.
			byte b1 = value[offset];
			byte b2 = value[offset+1];
			return b1*256+b2;
		}

		/// <summary>
		/// Преобразование данных в строку типа ASCII string.
		/// </summary>
		/// <returns>Данные tlv в виде строки типа ASCII string.</returns>
		public override string ToString()
		{
			// An empty block yields an empty string rather than decoding zero bytes.
			if(Length==0) 
				return String.Empty;
			return System.Text.Encoding.ASCII.GetString(value, 0, Length);
		}
	}


}
