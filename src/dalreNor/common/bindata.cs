/*
 * Reads and writes fixed-size fields of protocol packets held in a MemoryStream, and each call
 * advances the stream's position, so fields must be read in the order they were written. Word and
 * DWord put the high byte first, and the R variants put the low byte first. A string is a length
 * prefix followed by its bytes: one byte for ASCII, a big-endian word for UTF-8, or a
 * little-endian word for text in the configured codepage. The hex helpers format bytes and write a
 * buffer to the log in rows of sixteen.
 */
using System;
using System.Text;
using System.IO;
using dalreNor.Core;

namespace dalreNor.common
{
    public class bindata
    {
        public bindata() { }

        #region Packet Data read

        public static void WriteRWord(MemoryStream pck, ushort Value)
        {
            // Splits the value into its high and low bytes; 0x1234 gives 0x12 and 0x34
            // and is written here as 34 12.
            byte high = (byte)(Value / 0x100);
            byte low = (byte)(Value - (high * 0x100));

            byte[] data = new byte[2];
            data[1] = high;
            data[0] = low;
            pck.Write(data, 0, 2);
        }

        public static void WriteWord(MemoryStream pck, ushort Value)
        {
            byte high = (byte)(Value / 0x100);
            byte low = (byte)(Value - (high * 0x100));

            byte[] data = new byte[2];
            // High byte first, so 0x1234 is written as 12 34.
            data[0] = high;
            data[1] = low;
            pck.Write(data, 0, 2);
        }

        public static void WriteString(MemoryStream pck, string Value)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(Value);

            // The prefix is one byte, cast from the string's character count.
            pck.WriteByte((byte)Value.Length);
            pck.Write(bytes, 0, bytes.Length);
        }

        public static void WriteRDWord(MemoryStream pck, uint Value)
        {
            ushort part1 = (ushort)(Value / 0x10000);
            ushort part2 = (ushort)(Value - (part1 * 0x10000));
            // Low word first, and each word low byte first, so 0x12345678 is written as 78 56 34
            // 12.
            WriteRWord(pck, part2);
            WriteRWord(pck, part1);
        }

        public static void WriteDWord(MemoryStream pck, uint Value)
        {
            ushort part1 = (ushort)(Value / 0x10000);
            ushort part2 = (ushort)(Value - (part1 * 0x10000));
            // Both words are high byte first, so 0x12345678 is written as 12 34 56 78.
            WriteWord(pck, part1);
            WriteWord(pck, part2);
        }
        public static void WriteDWord(MemoryStream pck, long Value)
        {
            ushort part1 = (ushort)(Value / 0x10000);
            ushort part2 = (ushort)(Value - (part1 * 0x10000));

            WriteWord(pck, part1);
            WriteWord(pck, part2);
        }

        public static ushort ReadWord(MemoryStream pck)
        {
            byte a = (byte)pck.ReadByte();
            byte b = (byte)pck.ReadByte();
            // ReadByte returns -1 past the end of the stream, and the byte cast turns that into
            // 255, so a read beyond the end gives 0xFF bytes rather than an error.
            return (ushort)(a * 256 + b);
        }

        public static ushort ReadRWord(MemoryStream pck)
        {
            byte a = (byte)pck.ReadByte();
            byte b = (byte)pck.ReadByte();
            // The first byte is the low byte, matching WriteRWord.
            return (ushort)(b * 256 + a);
        }

        public static string ReadString(MemoryStream pck)
        {
            byte a = (byte)pck.ReadByte();
            byte[] bytes = new byte[a];
            // Reads as many bytes as the one-byte prefix gives; a prefix of 0 yields an empty
            // string.
            pck.Read(bytes, 0, a);

            return Encoding.ASCII.GetString(bytes, 0, a);
        }

        public static string ReadWString(MemoryStream pck)
        {
            ushort a = ReadWord(pck);
           
            string str = "";
           
            byte[] bytes1 = new byte[a];
            pck.Read(bytes1, 0, a);

            // The word prefix counts UTF-8 bytes, not characters, and the bytes are converted to
            // UTF-16 before decoding.
            byte[] bytes2 = Encoding.Convert(Encoding.UTF8, Encoding.Unicode, bytes1);
            str = Encoding.Unicode.GetString(bytes2, 0, bytes2.Length);
            
            return str;
        }

        public static uint ReadUint(MemoryStream pck)
        {
            ushort a = ReadWord(pck);
            ushort b = ReadWord(pck);
            // Reads two big-endian words, high word first, matching WriteDWord(uint).
            return a * 65536u + b;
        }

        #endregion 

        // Packet Data read (TLV) 

        // Returns string decoded with the configured codepage
        // Make sure you whould recive full TLV content (TLV lenght)
        public static string ReadWNTS(MemoryStream pck)
        {
            // The length is a little-endian word that includes the trailing zero byte, so a length
            // of 5 means 4 text bytes and then the terminator.
            ushort len = ReadRWord(pck);
            string str = string.Empty;
           

            // (i > 1) -> last character is the zero
            // removing last zero 
            if (len > 1)
            {
                byte[] bytes1 = new byte[len - 1];
                pck.Read(bytes1, 0, len - 1);

                byte[] bytes2 = Encoding.Convert(
                    Encoding.GetEncoding(ConfigParser.Instance.settings_codepage), Encoding.Unicode, bytes1);

                str = Encoding.Unicode.GetString(bytes2, 0, bytes2.Length);
            }

            // This function does not process last 0 (zero)
            // So, move position to position +1
            pck.Seek(1, SeekOrigin.Current);
          

            return str;
        }

        public static string ReadUintRString(MemoryStream pck)
        {
            ushort len = ReadRWord(pck);
            // The second little-endian word after the length is read and discarded, so the prefix
            // takes four bytes in all.
            ReadRWord(pck);

            string str = string.Empty;

            if (len > 0)
            {
                byte[] bytes1 = new byte[len];
                pck.Read(bytes1,0, len);
               
                byte[] bytes2 = Encoding.Convert(
                    Encoding.GetEncoding(ConfigParser.Instance.settings_codepage), Encoding.Unicode, bytes1);

                str = Encoding.Unicode.GetString(bytes2, 0, bytes2.Length);
                
            }

            return str;
        }
    

        public static string ByteToHex(byte num)
        {
            byte part1 = 0;
            byte part0 = 0;

            part1 = (byte)(num / 16);
            // For 0xAB, part1 is 10 and part0 is 11, which gives "AB".
            part0 = (byte)(num - part1 * 16);

            return NibbleToHex(part1) + NibbleToHex(part0);
        }

        public static string IntToHex(ushort num)
        {
            byte part1 = 0;
            byte part0 = 0;

            // Gives four hex digits with the high byte first; 300 gives "012C".
            part1 = (byte)(num / 256);
            part0 = (byte)(num - part1 * 256);

            return ByteToHex(part1) + ByteToHex(part0);
        }

        // LogBufer
        public static void LogBufferInHex(byte[] buf, int length)
        {
            // i counts bytes overall and j counts bytes in the current row; each row starts with
            // the offset of its first byte, in at least four hex digits.
            int i = 0;
            int j = 0;
            string str;
            str = i.ToString("X4")+" ";
            while (i < length)
            {
                str += ByteToHex(buf[i]) + " ";
                i++;
                j++;

                // After sixteen bytes the row is logged, and the next row begins with offset i,
                // such as "0010 ".
                if (j == 16)
                {
                    j = 0;
              
                 
                    ConfigParser.Instance.Log(str);
                   
                    str = i.ToString("X4") + " ";
                
                }
               
            }

            // A partial row is logged only when it holds at least one byte.
            if (j > 0)
            {
                ConfigParser.Instance.Log(str);
              
            }

            
        }

        public static string NibbleToHex(byte nb)
        {
            if (nb < 10) return nb.ToString();
            if (nb == 10) return "A";
            if (nb == 11) return "B";
            if (nb == 12) return "C";
            if (nb == 13) return "D";
            if (nb == 14) return "E";
            if (nb == 15) return "F";
            // Values above 15 give an empty string.
            return "";
        }
    }
}
