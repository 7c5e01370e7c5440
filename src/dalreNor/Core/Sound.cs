/*
 * Plays a notification .wav unless interface_disable_all_sound is set. A missing file or a
 * missing sound device plays nothing.
 */
using System;
using System.Media;
using System.Threading;

namespace dalreNor.Core
{
	public static class Sound
	{
		/// <summary>
		/// Plays on a background thread of its own: Mono's SoundPlayer.Play rethrows a load or
		/// device error on a pool thread, which would end the program.
		/// </summary>
		public static void Play(string fileName)
		{
			if (ConfigParser.Instance.ReadBoolValue("interface_disable_all_sound", false))
				return;
			Thread player = new Thread(delegate()
			{
				try
				{
					new SoundPlayer(fileName).PlaySync();
				}
				catch (Exception)
				{
				}
			});
			player.IsBackground = true;
			player.Start();
		}
	}
}
