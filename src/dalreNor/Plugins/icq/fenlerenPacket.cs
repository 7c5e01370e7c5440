/*
 * Holds one packet's type, protocol byte, body length and body; the receiver deflates bodies on
 * send and inflates received ones marked 110.
 */
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace dalreNor.Plugins.icq
{
	/// <summary>
	/// Класс, описывающий стандартный пакет клиент-сервер
	/// </summary>
	public class fenlerenPacket 
	{
		public fenlerenPacketType msg;		
		public byte prot_id = 109; 
		public ushort dlen;			
		public byte[] packetdata;	

		public fenlerenPacket(fenlerenPacketType type)
		{
			msg = type;
		}

		public fenlerenPacket(){}
	}
}
