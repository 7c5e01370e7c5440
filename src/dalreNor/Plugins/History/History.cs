/*
 * Reads a contact's stored messages by number from two read-only files under the configured
 * history path. One is an index file of 8-byte entries, each a big-endian 4-byte offset followed
 * by a 4-byte length, and the other is a text file that holds the message bytes. The indexer finds
 * an entry, reads that span of the text file and converts it from the configured code page to a
 * string. CloseHistory releases both streams.
 */
using System;
using System.Text;
using System.IO;
using dalreNor.Core;

namespace dalreNor.Plugins.History
{
    /// <summary>
    /// Summary description for History.
    /// </summary>
    public class History
    {
        FileStream hist;
        FileStream indx;
        int count;
        bool h_opened = false;

        public History(String uin)
        {
            try
            {
                this.hist = new FileStream(ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath) + uin + ".txt", System.IO.FileMode.Open, System.IO.FileAccess.Read);
                this.indx = new FileStream(ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath) + uin + ".idx", System.IO.FileMode.Open, System.IO.FileAccess.Read);
                // Each index entry takes 8 bytes, so an 80-byte index holds 10 messages.
                this.count = (int)(this.indx.Length / 8);
                this.h_opened = true;
            }
            catch
            {
            }
        }
        public int Count
        {
            get
            {
                return this.count;
            }
        }

        public String this[int index]
        {
            get
            {
                // An index at or past Count, or a history whose files failed to open, gives null.
                if (index >= this.count)
                    return null;
                if (!h_opened) return null;
                long offs = this.ReadOffset(index);
                // ReadOffset leaves the index stream just past the offset field, so this next read
                // returns the entry's length field; two bytes are taken off it before reading.
                long size = this.ReadData() - 2;

                hist.Seek(offs, SeekOrigin.Begin);
                byte[] bArray = new byte[size];
                hist.Read(bArray, 0, bArray.Length);

                byte[] data = System.Text.Encoding.Convert(
                    System.Text.Encoding.GetEncoding(ConfigParser.Instance.settings_codepage),
                    System.Text.Encoding.Unicode,
                    bArray);

                return System.Text.Encoding.Unicode.GetString(data, 0, data.Length);
            }
        }

        long ReadOffset(int index)
        {
            this.indx.Seek(index * 8, SeekOrigin.Begin);
            return this.ReadData();
        }

        long ReadSize(int index)
        {
            this.indx.Seek(index * 8 + 4, SeekOrigin.Begin);
            return this.ReadData();
        }

        /// <summary>
        /// Reads four bytes as a big-endian value built from two 16-bit halves: bytes 00 01 02 03
        /// give 1 * 65536 + 515 = 66051.
        /// </summary>
        long ReadData()
        {
            int hi, lo;
            byte b = (byte)this.indx.ReadByte();
            hi = b * 256;
            b = (byte)this.indx.ReadByte();
            hi += b;
            b = (byte)this.indx.ReadByte();
            lo = b * 256;
            b = (byte)this.indx.ReadByte();
            lo += b;
            return hi * 65536 + lo;
        }
        public void CloseHistory()
        {
            if (this.hist != null) this.hist.Close();
            if (this.indx != null) this.indx.Close();
        }
    }
}
