using System;
using System.Net.Sockets;
using System.IO;

namespace dalreNor.Plugins.icq
{
	/// <summary>
	/// Per-connection receive state: a 64 KB buffer, the socket, and the last address and port
	/// used.
	/// </summary>
	public class StateObject
	{
		// Размер буфера приема - 64k
		public const int BufferSize = 65536;

		// Буфер под принимаемые данные
		public byte[] buffer = new byte[BufferSize];

		public Socket s;   // Инстанция сокета

		public string buf = String.Empty; // Строка, содержащая принятые данные

		public string ConnectAddr = "";		// Адрес последнего подключения
		public int ConnectPort;         	// Порт последнего подключения
		public bool AuthServ = false;		// Флаг, указывающий авторизация или сервер

		/// <summary>
		/// Marks whether the next bytes expected are a header rather than a body.
		/// </summary>
		public bool isHeader = true;
		public MemoryStream pck;
	}
}
