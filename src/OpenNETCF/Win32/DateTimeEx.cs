/*
 * Exposes the clock and time-zone functions of coredll.dll as static methods. DateTime values are
 * turned into a SystemTime and then into bytes before they reach the native setters.
 */
using System;
using System.Runtime.InteropServices;

namespace OpenNETCF.Win32
{
	public class DateTimeEx
	{
		// time API sigs
		[DllImport("coredll", EntryPoint="GetTimeZoneInformation", SetLastError=true)]
		internal static extern TimeZoneState GetTimeZoneInformationCE( byte[] tzice );

		[DllImport("coredll", EntryPoint="SetTimeZoneInformation", SetLastError=true)]
		internal static extern bool SetTimeZoneInformationCE( byte[] tzice );

		[DllImport("coredll", EntryPoint="SetLocalTime", SetLastError=true)]
		internal static extern bool SetLocalTime( byte[] st );

		[DllImport("coredll", EntryPoint="SetSystemTime", SetLastError=true)]
		internal static extern bool SetSystemTime( byte[] st );

		private DateTimeEx()
		{

		}

        public static void SetTimeZoneInformation(TimeZoneInformation tzi)
        {
            
                SetTimeZoneInformationCE(tzi);
            
        }

        public static TimeZoneState GetTimeZoneInformation(ref TimeZoneInformation tzi)
        {
            return GetTimeZoneInformationCE(tzi);
        }

        public static void SetLocalTime(DateTime dt)
        {
            SystemTime st = SystemTime.FromDateTime(dt);

            // Overload resolution picks the byte[] import here rather than this method, so there
            // is no recursion. The native call treats the value as local time.
            SetLocalTime(st.ToByteArray());
        }

        public static void SetSystemTime(DateTime dt)
        {
            SystemTime st = SystemTime.FromDateTime(dt);

            // Same conversion as above, but the native SetSystemTime treats the value as UTC.
            SetSystemTime(st.ToByteArray());
        }
	}
}
