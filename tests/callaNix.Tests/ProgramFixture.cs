using System;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using dalreNor.Core;
using dalreNor.Interface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the program as Program.Main does: gsForm on its own UI thread with a message loop, so the
/// plugins' Invoke calls are served. ConfigParser and Global are singletons, so one program serves
/// every test of the collection.
/// </summary>
public class ProgramFixture
{
	public gsForm Form;

	public ProgramFixture()
	{
		ManualResetEvent ready = new ManualResetEvent(false);
		Thread ui = new Thread(delegate()
		{
			Form = new gsForm();
			Form.Load += delegate { ready.Set(); };
			Application.Run(Form);
		});
		ui.IsBackground = true;
		ui.SetApartmentState(ApartmentState.STA);
		ui.Start();
		if (!ready.WaitOne(60000)) throw new TimeoutException("gsForm did not load");
		Run(delegate { });
	}

	/// <summary>Runs code on the UI thread, after the messages queued before it.</summary>
	public void Run(MethodInvoker code)
	{
		Form.Invoke(code);
	}

	/// <summary>Waits until the condition holds, letting the UI thread work meanwhile.</summary>
	public static bool WaitFor(Func<bool> condition, int ms = 10000)
	{
		DateTime end = DateTime.Now.AddMilliseconds(ms);
		while (!condition())
		{
			if (DateTime.Now > end) return false;
			Thread.Sleep(50);
		}
		return true;
	}

	/// <summary>Puts a setting back as a test found it. One it found unset is taken out again, since
	/// a setting stored as null could not be set again.</summary>
	public static void Restore(string key, string value)
	{
		if (value != null)
			ConfigParser.Instance[key] = value;
		else
			((Hashtable)typeof(ConfigParser).GetField("plugin_settings", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ConfigParser.Instance)).Remove("plugins_" + key);
	}
}

[CollectionDefinition("Program")]
public class ProgramCollection : ICollectionFixture<ProgramFixture>
{
}
