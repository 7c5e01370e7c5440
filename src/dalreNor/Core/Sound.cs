/*
 * Plays a notification .wav through coredll's PlaySound unless interface_disable_all_sound is set.
 * PlaySound plays asynchronously, and a missing file plays nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace dalreNor.Core
{
	public static class Sound
	{
		const int SND_ASYNC = 0x0001;
		const int SND_FILENAME = 0x00020000;

		[DllImport("coredll.dll")]
		static extern bool PlaySound(string pszSound, IntPtr hmod, int fdwSound);

		public static void Play(string fileName)
		{
			if (ConfigParser.Instance.ReadBoolValue("interface_disable_all_sound", false))
				return;
			PlaySound(fileName, IntPtr.Zero, SND_FILENAME | SND_ASYNC);
		}
	}
}
