/*
 * Finds a top-level window by class name or title. It calls FindWindowW from user32.dll when
 * Global.RunningDevice is "PC" and from coredll.dll otherwise, so the same call works on desktop
 * and device.
 */
using System;
using System.Runtime.InteropServices;
using dalreNor.Core;

namespace OpenNETCF.Win32
{
	public class Windows
	{
        [DllImport("user32.dll", EntryPoint = "FindWindowW", SetLastError = true)]
        private static extern IntPtr PC_FindWindowCE(
        string lpClassName,
        string lpWindowName
        );

        [DllImport("coredll.dll", EntryPoint = "FindWindowW", SetLastError = true)]
        private static extern IntPtr PPC_FindWindowCE(
        string lpClassName,
        string lpWindowName
        );
        private Windows() { }

        public static IntPtr FindWindow(string lpClassName,
        string lpWindowName)
        {
            // Returns IntPtr.Zero when no window matches. SetLastError on both imports lets
            // callers read the error code through Marshal.GetLastWin32Error.
            return FindWindowCE(lpClassName,
            lpWindowName);
        }

        private static IntPtr FindWindowCE(string lpClassName,
        string lpWindowName)
        {
            if (Global.RunningDevice == "PC")
            {
                return PC_FindWindowCE(lpClassName, lpWindowName);
            }
            else
            {
                return PPC_FindWindowCE(lpClassName, lpWindowName);
            }
        }
    }
}
