/*
 * Keeps the device awake while the plugin runs.
 */
using dalreNor.Core;

namespace dalreNor.Plugins.KeepAlive
{
	public class KeepAlivePlugin : dalreNorPlugin
	{
		KeepAlive keepAlive;

		public void Start()
		{
			keepAlive = new KeepAlive();
		}

		public void Stop()
		{
			keepAlive.Dispose();
		}

		public string Name()
		{
			return "Keep alive";
		}
	}
}
