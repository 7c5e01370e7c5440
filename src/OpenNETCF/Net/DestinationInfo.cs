/*
 * Builds a destination record from native memory, taking the first 16 bytes as a Guid and reading
 * a Unicode description from offset 16.
 */
using System;
using System.Runtime.InteropServices;
using OpenNETCF.Win32;
using OpenNETCF.Runtime.InteropServices;

namespace OpenNETCF.Net
{  
    #region structures used for various P/Invokes

    public class DestinationInfo
    {
        public Guid guid;
        public string description;

        public DestinationInfo()
        {
        }

        public DestinationInfo(IntPtr baseAddr)
        {
            lock (syncRoot)
            {
                guid = new Guid(MarshalEx.ReadByteArray(baseAddr, 0, 16));
                description = MarshalEx.PtrToStringUni(baseAddr, 16, 256);
            }
        }

        /// <summary>
        /// This equals the 16 Guid bytes plus the 256 passed as the description length.
        /// </summary>
        public static int NativeSize = 272;

        private object syncRoot = new object();
    }
    #endregion
}
