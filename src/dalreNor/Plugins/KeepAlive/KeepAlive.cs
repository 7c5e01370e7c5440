/*
 * Keeps a Windows CE device from going idle by calling SystemIdleTimerReset from a timer every 20
 * seconds while the instance lives. Dispose, or the finalizer, stops the timer.
 */
using System;
using System.Threading;
using dalreNor.Plugins;
using System.Runtime.InteropServices;

namespace dalreNor.Plugins.KeepAlive
{
	/// <summary>
	/// Reset system timer to avoid turning device off
	/// </summary>
	public class KeepAlive : IDisposable
	{
		private TimerCallback ResetSystemIdle;
		Timer ResetTimer;
	      
		public static void ResetSystemTimerIdle(object StateInfo)
		{
			SystemIdleTimerReset();
		}

		public KeepAlive()
		{
			this.ResetSystemIdle = new TimerCallback(KeepAlive.ResetSystemTimerIdle);
			// A due time of 0 resets the idle timer at once, then the 20000 ms period repeats it;
			// the field keeps the timer referenced until Dispose.
			this.ResetTimer = new Timer(ResetSystemIdle, null, 0, 20000);
		}

		public void Dispose()
		{
			this.ResetTimer.Dispose();
		}
		~KeepAlive()
		{
			Dispose();
		}
		[DllImport("coredll.dll")]
		static extern void SystemIdleTimerReset();
	}
}
