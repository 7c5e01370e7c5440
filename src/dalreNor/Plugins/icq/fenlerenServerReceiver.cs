using System;
using System.Threading;
using System.Net.Sockets;
using System.Collections;
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace dalreNor.Plugins.icq
{
	/// <summary>
	/// Reads framed packets from the server on its own thread and sends queued packets from that
	/// same thread, between reads.
	/// </summary>
	internal class fenlerenServerReceiver
	{
		public event fenlerenICQEvent OnNetworkError;
		public event fenlerenICQEventPacket OnReceivePacket;

		/// <summary>
		/// Outgoing queue; LockObj guards it, since SendPacket is called from other threads.
		/// </summary>
		private ArrayList packets = new ArrayList();
		private Object LockObj = new Object();
		public Thread _thread;
		
		public bool receive_loop = true;

		public Socket ServerSocket;

		// Напомню:  Inflater - распаковщик, Deflater - упаковщик
		Inflater Inflata = new Inflater();
		/// <summary>
		/// Level 9, the highest compression; used for every outgoing packet.
		/// </summary>
		Deflater Deflata = new Deflater(9);

		// Приемка указанного числа байтов.
		// Возвращает true, если все успешно получено.
		private bool Receive(byte[] buf, int offset, int len)
		{
			int totalrecv = len;
			int total = 0;

			while(totalrecv>0)
			{
				// Socket.Receive may return fewer bytes than asked, so this loops until len bytes
				// arrive; 0 means the peer closed.
				int recv = ServerSocket.Receive(buf, offset+total, totalrecv, SocketFlags.None);
				if(recv==0) return false;
				totalrecv-=recv;
				total+=recv;
			}
			return true;
		}

		// Разбор заголовка пакета
		private fenlerenPacket ParsePacketHeader(byte[] buf)
		{
			// Формирование пакета
			fenlerenPacket packet = new fenlerenPacket();
			// Header is 4 bytes: protocol id, packet type, then a big-endian body length.
			packet.msg = (fenlerenPacketType)buf[1];
			packet.prot_id = buf[0];
			packet.dlen = Read_USHORT(buf,2);
			// The body buffer is sized from the header so Receive can fill it exactly.
			packet.packetdata = new byte[packet.dlen];

			return packet;
		}

		private void SendNetError()
		{
			try
			{
				// Errors from closing an already broken socket are swallowed so the error event
				// still fires.
				ServerSocket.Shutdown(SocketShutdown.Both);
				ServerSocket.Close();
			}
			catch(Exception){}
			if(OnNetworkError!=null)
				OnNetworkError(this, null);
		}

		private int counter;

		/// <summary>
		/// Запускает процесс прослушивания пакетов с сервера.
		/// </summary>
		public void StartReceiving()
		{
			try
			{
				byte[] buf = new byte[4];
				while(receive_loop)
				{
					// Waits for a whole 4-byte header while polling every 100 ms, flushing the
					// send queue meanwhile so sends are not blocked by a quiet server.
					while(ServerSocket.Available<buf.Length) 
					{
						SendQueue();
						Thread.Sleep(100);
						if(!ServerSocket.Connected)
						{
							SendNetError();
							return;
						}
					}

					if(!Receive(buf, 0, buf.Length))
					{
						if(OnNetworkError!=null)
							OnNetworkError(this, null);
						break;
					}

					fenlerenPacket packet = ParsePacketHeader(buf);

					// The packet is raised only when its full body arrived; a peer that closes
					// part way through is a network error, as with the header.
					if(Receive(packet.packetdata, 0, packet.dlen))
					{
						// Распаковываем пакет, если надо
						InflatePacket(packet);

						if(OnReceivePacket!=null)
							OnReceivePacket(this, packet);
					}
					else
					{
						if(OnNetworkError!=null)
							OnNetworkError(this, null);
						break;
					}

					SendQueue();
				}
			}
			catch(System.Exception e)
			{
				if(OnNetworkError!=null)
					OnNetworkError(this, e);
			}
		}

		~fenlerenServerReceiver()
		{
			// Закрываем инфлейтор/дефлейтор (может и не надо)
			Inflata.Reset();
			Deflata.Reset();
		}

		private void InflatePacket(fenlerenPacket packet)
		{
			// Protocol id 110 marks a compressed body; other ids pass through unchanged.
			if(packet.prot_id==110)//компресия
			{
				Inflata.SetInput(packet.packetdata, 0, packet.packetdata.Length);
				int Count = 0;
				// Output is capped at 65536 bytes, the most that fits in a 16-bit dlen.
				byte[] newdata = new byte[65536];
				Count = Inflata.Inflate(newdata);
				packet.packetdata = new byte[Count];
				Array.Copy(newdata, packet.packetdata, Count);
				// dlen must follow the new body length, since handlers read it.
				packet.dlen = (ushort) Count;
			}
		}

		private void WritePackToLog(byte[] pck, int counter, string prefix)
		{
			// A debugging dump, written only while packets are logged (the logpackets setting).
			// Counters below 10 get a leading zero, so 7 gives "in_data07.pck".
			if(!dalreNor.Core.ConfigParser.Instance.settings_WriteDebugLog)
				return;
			string filename = counter.ToString()+".pck";
			if(counter<10)
				filename = "0"+filename;
			filename = "in_"+prefix+filename;

			// A failed dump is dropped so that it never stops the send.
			try
			{
				using(System.IO.FileStream fs = new System.IO.FileStream(filename, FileMode.Create, FileAccess.Write))
					fs.Write(pck, 0, pck.Length);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Получает ULONG (4 байта) из массива байтов.
		/// </summary>
		/// <param name="buf">Массив байтов, содержащий данные.</param>
		/// <param name="offset">Смещение, по которому следует получить ULONG.</param>
		/// <returns>ulong.</returns>
		public ulong Read_ULONG(byte[] buf, int offset)
		{
			// Little-endian across the two words, each big-endian: bytes 00 01 00 02 give 1 +
			// 2*65536 = 131073.
			return (ulong)Read_USHORT(buf, offset)+(ulong)Read_USHORT(buf, offset+2)*65536;
		}

		/// <summary>
		/// Получает ULONG (4 байта) из массива байтов.
		/// </summary>
		/// <param name="buf">Массив байтов, содержащий данные.</param>
		/// <param name="offset">Смещение, по которому следует получить ULONG.</param>
		/// <returns>ulong.</returns>
		public ulong Read_ULONG(byte[] buf, ref int offset)
		{
			ulong value = (ulong)Read_USHORT(buf, offset)+(ulong)Read_USHORT(buf, offset+2)*65536;
			offset+=4;
			return value;
		}

		/// <summary>
		/// Получает USHORT (2 байта) из массива байтов.
		/// </summary>
		/// <param name="buf">Массив байтов, содержащий данные.</param>
		/// <param name="offset">Смещение, по которому следует получить USHORT.</param>
		/// <returns>ushort.</returns>
		public ushort Read_USHORT(byte[] buf, int offset)
		{
			// Big-endian: buf[offset] is the high byte.
			return (ushort)(buf[offset+1]+buf[offset]*256);
		}

		/// <summary>
		/// Получает строку формата String из массива байт. Строка String состоит из байтового префикса длины, после которого идет содержимое строки.
		/// </summary>
		/// <param name="buf">Массив байтов, содержащий строку.</param>
		/// <param name="offset">Смещение, по котрому следует получить строку.</param>
		public string Read_String(byte[] buf, ref int offset)
		{
			int len = buf[offset];
			// An empty string still consumes its one length byte.
			if(len==0)
			{
				offset+=1;
				return String.Empty;
			}

			int start_index = offset+1;
			if(len>buf.Length-start_index)
				len = Math.Max(0, buf.Length-start_index);
			// Advances by the clipped length plus the prefix byte.
			offset+=len+1;
			return System.Text.Encoding.ASCII.GetString(buf, start_index, len);
		}

		/// <summary>
		/// Получает строку формата WString из массива байт. Строка WString состоит из префикса длины типа USHORT, после которого идет содержимое строки.
		/// </summary>
		/// <param name="buf">Массив байтов, содержащий строку.</param>
		/// <param name="offset">Смещение, по котрому следует получить строку.</param>
		/// <param name="codepage">Номер кодовой страницы для конвертации в UTF-16.</param>
		public string Read_WString(byte[] buf, ref int offset, int codepage)
		{
			int len = Read_USHORT(buf,offset);
			if(len==0)
			{
				offset+=2;
				return String.Empty;
			}

			int start_index = offset+2;
			if(len>buf.Length-start_index)
				len = Math.Max(0, buf.Length-start_index);
			offset+= len+2;
			// The codepage number selects the encoding used to decode the bytes.
			return System.Text.Encoding.GetEncoding(codepage).GetString(buf, start_index, len);
		}

		/// <summary>
		/// Обычное взятие массива байт из массива. Кто б сомневался.
		/// Только в первом байте содержится размер следующей за ним последовательности.
		/// </summary>
		/// <param name="buf">Исходный массив.</param>
		/// <param name="offset">Смещение, по которому требуется получить массив</param>
		/// <returns>Выделенный из исходного массива массив байт.</returns>
		public byte[] Read_Bytes(byte[] buf, ref int offset)
		{
			int len = buf[offset];
			// The length prefix is clipped to the bytes left after it.
			if(len>buf.Length-offset-1)
				len = Math.Max(0, buf.Length-offset-1);
			byte[] res = new byte[len];
			for(int i=0; i<len; i++)
				res[i] = buf[offset+1+i];
			offset+=1+len;
			return res;
		}

		/// <summary>
		/// Отправляет стандартный пакет на сервер.
		/// </summary>
		/// <param name="packet">Пакет.</param>
		public void SendPacket(fenlerenPacket packet)
		{
			// Only queues; the receive thread sends it on its next SendQueue.
			lock(LockObj)
			{
				packets.Add(packet);
			}
		}

		/// <summary>
		/// Отправляет стандартный пакет на сервер.
		/// </summary>
		/// <param name="packet">Пакет.</param>
		public void SendPacket(fenlerenServerPacketBuilder packet)
		{
			// Reading packet copies the builder's buffer into the packet at this moment.
			SendPacket(packet.packet);
		}

		/// <summary>
		/// Отправка очереди.
		/// </summary>
		private void SendQueue()
		{
			fenlerenPacket packet = null;

			//Случайный доступ не есть хорошо. Пробрасывает исключения.
			lock(LockObj)
			{
				// The lock covers only taking the item, so the network send happens outside it.
				if(packets.Count>0)
				{
					packet = (fenlerenPacket)packets[0];
					packets.RemoveAt(0);
				}
				else
					return;
			}

			//Отправка пакета.
			byte[] buf = PreparePacketHeader(packet);

			try
			{

				//Отправка заголовка
				ServerSocket.Send(buf, 0, buf.Length, SocketFlags.None);

				//Если есть данные - отправляем.
				if(packet.dlen>0)
				{
					ServerSocket.Send(packet.packetdata, 0, packet.dlen, SocketFlags.None);
					WritePackToLog(packet.packetdata, counter, "data");
					counter++;
				}
			}
			catch(System.Exception e)
			{
				if(OnNetworkError!=null)
					OnNetworkError(this, e);
			}

			//Рекурсивно вызываем отправку.
			SendQueue();

			return;
		}

		/// <summary>
		/// Подготавливает пакет отправки.
		/// </summary>
		/// <param name="packet">Пакет для отправки.</param>
		/// <returns>Массив байт с заголовком.</returns>
		private byte[] PreparePacketHeader(fenlerenPacket packet)
		{
			byte[] buf;
			buf = new byte[4];

			buf[0] = 109;
			buf[1] = (byte)packet.msg;
			// Compression must happen before dlen is written, since it replaces the body, dlen and
			// prot_id.
			DeflatePacket(packet);
			buf[0] = packet.prot_id;
			Write_USHORT(buf, 2, packet.dlen);

			return buf;
		}

		/// <summary>
		/// Дефлятор.
		/// </summary>
		private void DeflatePacket(fenlerenPacket packet)
		{
			// Copies only dlen bytes, so packetdata must hold at least dlen bytes; a packet made with
			// only a type has no body to copy.
			byte[] newdata = new byte[packet.dlen];
			if(packet.dlen>0)
				Array.Copy(packet.packetdata, newdata, newdata.Length);

			// Flush lets the output end on a boundary the server can decode per packet.
			Deflata.Flush();
			
			Deflata.SetInput(newdata);
			byte[] out_data;
			// Output room is twice the input, or 32 bytes for small bodies, so tiny incompressible
			// input still fits.
			if(packet.dlen>16)
				out_data = new byte[packet.dlen*2];
			else
				out_data = new byte[32];

			int Count = Deflata.Deflate(out_data);
			packet.packetdata = new byte[Count];
			Array.Copy(out_data, packet.packetdata, Count);
			// 110 tells the server the body is compressed.
			packet.prot_id = 110;
			packet.dlen = (ushort)Count;
		}

		/// <summary>
		/// USHORT Writer
		/// </summary>
		/// <param name="buf">ref byte[] Array</param>
		/// <param name="offset">ByteOffset</param>
		/// <param name="Value">USHORT to write</param>
		private void Write_USHORT(byte[] buf, int offset, ushort Value)
		{
			byte Hi = (byte)(Value/256);
			byte Lo = (byte)(Value-Hi*256);
			buf[offset+1] = Lo;
			buf[offset  ] = Hi;
		}

		/// <summary>
		/// ULONG Writer
		/// </summary>
		/// <param name="buf">ref byte[] Array</param>
		/// <param name="offset">ByteOffset</param>
		/// <param name="Value">ULONG(ulong) to write</param>
		private void Write_ULONG(byte[] buf, int offset, ulong Value)
		{
			// Splits into two words; Write_ULONG puts the low word first, matching Read_ULONG.
			ushort Hi = (ushort)(Value/0x10000);
			ushort Lo = (ushort)((long)Value-Hi*0x10000);

			Write_USHORT(buf, offset  , Lo);
			Write_USHORT(buf, offset+2, Hi);
		}
	}
}
