// The settings, about and exit jobs as the running program does them: menu items and toolbar
// buttons are clicked through their own handlers, and the settings rows are those of the screen.
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using dalreNor.CfgView;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using dalreNor.Plugins.icq;
using LocalIcq;
using Xunit;

[Collection("Program")]
public class SettingsJobTests
{
	/// <summary>
	/// Both private and public instance members, since the tests read the form's and the view's
	/// private fields and call a private handler.
	/// </summary>
	const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
	private ProgramFixture program;

	public SettingsJobTests(ProgramFixture program)
	{
		this.program = program;
	}

	/// <summary>
	/// Reads a form field by reflection; an unknown name makes GetField return null and the call
	/// throw. Use it on the UI thread.
	/// </summary>
	object Field(string name) { return program.Form.GetType().GetField(name, Any).GetValue(program.Form); }

	string Status() { string s = null; program.Run(delegate { s = Field("FormStatus").ToString(); }); return s; }

	/// <summary>
	/// First button with that function name, or null, on which Tap would throw.
	/// </summary>
	gsToolBarButton Button(string function)
	{
		foreach (gsToolBarButton b in program.Form.toolBar.Buttons)
			if (b.FunctionName == function) return b;
		return null;
	}

	/// <summary>A tap on a toolbar button; one with a drop-down gives its menu item number item instead.</summary>
	void Tap(string function, int item = -1)
	{
		program.Run(delegate
		{
			gsToolBarButton b = Button(function);
			// An item number clicks that drop-down menu item; otherwise the form's private click
			// handler is called directly with the button's event args.
			if (item >= 0) b.DropDownMenu.MenuItems[item].PerformClick();
			else program.Form.GetType().GetMethod("toolBar_ButtonClick", Any).Invoke(program.Form, new object[] { program.Form.toolBar, new ToolBarButtonClickEventArgs(b) });
		});
	}

	fenlerenViewTreeSettingsData Row(string key)
	{
		// Searches every section of the settings view's private table; value[1] of a row's tag
		// holds its setting key. Returns the first match or null, in Hashtable order.
		foreach (fenlerenViewNodeCollection nc in ((Hashtable)typeof(ConfigView).GetField("sections", Any).GetValue(Field("cfview"))).Values)
			for (int i = 0; i < nc.Values.Count; i++)
			{
				fenlerenViewTreeSettingsData dt = nc.Values[i].Tag as fenlerenViewTreeSettingsData;
				if (dt != null && dt.value[1] == key) return dt;
			}
		return null;
	}

	[Fact]
	public void SettingsOkSavesTheRowsAppliesThemAndTheNextConnectUsesThem()
	{
		string dir = Path.GetDirectoryName(typeof(SettingsJobTests).Assembly.Location);
		// The stub server loads the accounts three directories above the test output; it is given
		// port 0 and the port used is read from srv.Endpoint.
		Server srv = new Server(Accounts.Load(Path.Combine(dir, "..", "..", "..", "stubs", "icqserver", "accounts.txt")), 0);
		StringWriter log = new StringWriter();
		srv.Log = log;
		srv.Start();
		IcqPlugin icq = (IcqPlugin)Global.InstalledProtocols["ICQ"];
		string[] keys = { "icq_server", "icq_serverport", "icq_uin", "icq_password", "icq_disablesrvlist", "interface_hideoffline" };
		string[] old = new string[keys.Length];
		for (int i = 0; i < keys.Length; i++) old[i] = ConfigParser.Instance[keys[i]];
		// Opposite of the current hide-offline value, so OK visibly changes it; bool.Parse throws
		// if the setting is unset.
		bool hide = !bool.Parse(old[5]);
		try
		{
			// README: the settings item of the settings button's menu, ICQ section, then OK.
			Tap("INTF_SETTINGS", 0);
			Assert.Equal("Settings", Status());
			program.Run(delegate
			{
				Row("icq_server").selected_value = "127.0.0.1";
				Row("icq_serverport").selected_value = srv.Endpoint.Port.ToString();
				Row("icq_uin").selected_value = "100003";
				Row("icq_password").selected_value = "pass3";
				Row("icq_disablesrvlist").selected_value = "True";
				Row("interface_hideoffline").selected_value = hide.ToString();
			});
			Tap("INTF_OK");
			Assert.Equal("Normal", Status());
			Assert.Equal("127.0.0.1", ConfigParser.Instance["icq_server"]);
			Assert.Equal("pass3", ConfigParser.Instance["icq_password"]);
			Assert.Equal(hide, ((MenuItem)Field("menu_hideoffline")).Checked);

			// The ICQ button's first item (online) connects with the saved server, port and uin.
			Tap("ICQ", 0);
			// Up to ten seconds for the stub's login line; log is locked because the server may
			// write it meanwhile, and it is shown if the wait fails.
			Assert.True(ProgramFixture.WaitFor(delegate { lock (log) return log.ToString().Contains("login 100003 accepted"); }), log.ToString());

			// Hide offline toggled from the menu is kept by the next OK of the settings screen.
			Tap("INTF_SETTINGS", 1);
			// Takes out any setting under the empty key, so the check below shows that reopening
			// the screen stored none.
			ProgramFixture.Restore("", null);
			Tap("INTF_SETTINGS", 0);
			// The menu toggle flipped hide-offline back, and the reopened screen shows that value,
			// not the one last saved.
			Assert.Equal((!hide).ToString(), Row("interface_hideoffline").selected_value);
			Assert.Null(ConfigParser.Instance[""]);
			Tap("INTF_OK");
			Assert.Equal((!hide).ToString(), ConfigParser.Instance["interface_hideoffline"]);
		}
		finally
		{
			program.Run(delegate { icq.SrvDisconnect(true); });
			srv.Stop();
			for (int i = 0; i < keys.Length; i++) ConfigParser.Instance[keys[i]] = old[i];
			// Reopened, the screen shows the restored values; OK applies them again.
			if (Status() == "Settings") Tap("INTF_CLOSEWIN");
			Tap("INTF_SETTINGS", 0);
			Tap("INTF_OK");
		}
		Assert.Equal(old[0], icq.ic.loginServer);
		Assert.Equal(old[5], ConfigParser.Instance["interface_hideoffline"]);
	}

	[Fact]
	public void AboutOpensFromTheSettingsMenuAndOkClosesIt()
	{
		Tap("INTF_SETTINGS", 2);
		Assert.Equal("About", Status());
		Label title = null;
		program.Run(delegate
		{
			foreach (Control c in program.Form.Controls)
				if (c is Label && c.Text.StartsWith("callaNix ")) title = (Label)c;
			Assert.False(program.Form.tabControl.Visible);
			Assert.True(Button("INTF_OK").Visible);
		});
		Assert.NotNull(title);

		Tap("INTF_OK");
		Assert.Equal("Normal", Status());
		program.Run(delegate
		{
			Assert.True(title.IsDisposed);
			Assert.True(program.Form.tabControl.Visible);
			Assert.True(Button("INTF_SETTINGS").Visible);
		});
	}

	/// <summary>Stands in for the plugins while the close path stops them.</summary>
	class StopRecorder : dalreNorPlugin
	{
		public int Stops;
		public void Start() { }
		public void Stop() { Stops++; }
		public string Name() { return "stop recorder"; }
	}

	/// <summary>Answers the exit question, once it shows, with the button of that text.</summary>
	void Answer(string text)
	{
		// Runs on its own thread because Tap blocks in Invoke while the question is open; it polls
		// open forms for the exit title and a created handle, then clicks the button on that
		// form's thread, ignoring &.
		new System.Threading.Thread(delegate()
		{
			Form box = null;
			ProgramFixture.WaitFor(delegate
			{
				foreach (Form f in Application.OpenForms)
					if (f != program.Form && f.Text == ConfigParser.Instance.GetLangValue("exit")) box = f;
				return box != null && box.IsHandleCreated;
			});
			box.BeginInvoke((MethodInvoker)delegate
			{
				foreach (Control c in box.Controls)
					if (c is Button && c.Text.Replace("&", "") == text) ((Button)c).PerformClick();
			});
		}) { IsBackground = true }.Start();
	}

	[Fact]
	public void CloseAsksAndYesStopsThePluginsSavesTheContactsAndCloses()
	{
		string cdb = ConfigParser.Instance.settings_apppath + "contacts.cdb";
		// Contacts file as found; restored in finally, or deleted if absent.
		byte[] kept = File.Exists(cdb) ? File.ReadAllBytes(cdb) : null;
		Hashtable plugins = Global.Plugins._plugins;
		StopRecorder recorder = new StopRecorder();
		bool? closing = null;
		// Records whether the close was still allowed when Closing fired, then cancels it so the
		// shared form stays open; null means it never fired.
		CancelEventHandler keepOpen = delegate(object s, CancelEventArgs e) { closing = !e.Cancel; e.Cancel = true; };
		try
		{
			// A sentinel shows whether closing rewrote the contacts file.
			File.WriteAllText(cdb, "sentinel");
			// Only the recorder is installed, so the stop count is the recorder's own; the table
			// is put back in finally.
			Global.Plugins._plugins = new Hashtable();
			Global.Plugins._plugins.Add("recorder", recorder);
			program.Run(delegate { program.Form.tabControl.SelectedIndex = 0; program.Form.Closing += keepOpen; });

			Answer("No");
			Tap("INTF_CLOSEWIN");
			Assert.Null(closing);
			Assert.Equal(0, recorder.Stops);
			Assert.Equal("sentinel", File.ReadAllText(cdb));

			Answer("Yes");
			Tap("INTF_CLOSEWIN");
			Assert.True(closing == true, "the confirmed close was cancelled");
			Assert.Equal(1, recorder.Stops);
			string saved = File.ReadAllText(cdb);
			Assert.DoesNotContain("sentinel", saved);
			// Each contact's uin must appear between semicolons.
			foreach (ContactItem ci in ConfigParser.Instance.cList.Values)
				Assert.Contains(";" + ci.uin + ";", saved);
		}
		finally
		{
			program.Run(delegate
			{
				program.Form.Closing -= keepOpen;
				// Unhooked, and the form's private close flag set back to true, on the UI thread.
				program.Form.GetType().GetField("_cancel_form_close", Any).SetValue(program.Form, true);
			});
			Global.Plugins._plugins = plugins;
			if (kept != null) File.WriteAllBytes(cdb, kept);
			else File.Delete(cdb);
		}
	}
}
