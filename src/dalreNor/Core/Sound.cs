/*
 * Plays a notification .wav unless interface_disable_all_sound is set. A missing file or a
 * missing sound device plays nothing.
 */
using System;
using System.Media;

namespace dalreNor.Core
{
	public static class Sound
	{
		public static void Play(string fileName)
		{
			if (ConfigParser.Instance.ReadBoolValue("interface_disable_all_sound", false))
				return;
			try
			{
				new SoundPlayer(fileName).Play();
			}
			catch (Exception)
			{
			}
		}
	}
}
