// The chat and notification jobs of the running program: opening a chat and sending, incoming
// messages with their notification and vibration, how the log wraps smileys and long words, copy
// and paste, info and authorisation, sounds and the notification menu. The program logs in to a
// local ICQ server as alice (100001) by the status menu, and bob (100002) is a peer client. Clicks
// are stood in for by the handlers they raise.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using dalreNor.Interface;
using dalreNor.Plugins.icq;
using dalreNor.Plugins.Vibration;
using LocalIcq;
using Xunit;

/// <summary>
/// The tests share the "Program" collection, so xUnit runs them one at a time against the one
/// running form. Each test gets its own constructor and Dispose, which put the config, contact
/// list, tabs and files back as they were.
/// </summary>
[Collection("Program")]
public class ChatJobTests : IDisposable
{
	/// <summary>
	/// Reaches the form's and the plugins' private instance handlers and fields by reflection.
	/// </summary>
	const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
	/// <summary>
	/// The folder of the assembly that holds ConfigParser. The contact database, history files and
	/// sound fifos are looked up here, and the accounts file three folders above it, under
	/// stubs/icqserver.
	/// </summary>
	static readonly string Dir = Path.GetDirectoryName(typeof(ConfigParser).Assembly.Location);
	// The last three are the notification-control menu's.
	static readonly string[] Keys_ = { "interface_always_show_inputbox", "interface_send_by_enter", "interface_use_d_enter", "interface_sounds_incoming", "interface_sounds_gotonline", "interface_playsound_gotonline", "interface_disableallnotify", "interface_disable_all_sound", "vibration_enabled" };
	readonly ProgramFixture app;
	readonly Server srv;
	readonly IcqPeer bob;
	/// <summary>
	/// Hashtable.Clone makes a shallow copy, so it holds the same ContactItem objects. Dispose
	/// clears the live list and refills it from this copy.
	/// </summary>
	readonly Hashtable contacts = (Hashtable)ConfigParser.Instance.cList.Clone();
	/// <summary>
	/// The values of Keys_ at the start of the test, written back through ProgramFixture.Restore in
	/// Dispose.
	/// </summary>
	readonly Hashtable saved = new Hashtable();
	/// <summary>
	/// Paths relative to Dir of the files a test may write. The history files are those of bob's
	/// UIN.
	/// </summary>
	readonly string[] files = { "contacts.cdb", Path.Combine("History", "100002.txt"), Path.Combine("History", "100002.idx") };
	/// <summary>
	/// The starting bytes of each entry of files, or null where the file did not exist, so that
	/// Dispose either rewrites it or deletes it.
	/// </summary>
	readonly byte[][] fileBytes;
	/// <summary>
	/// Receives the program's console output; the vibration shows up there as "LED 1: On" and "LED
	/// 1: Off" lines that the tests search.
	/// </summary>
	readonly StringWriter console = new StringWriter();
	readonly TextWriter oldOut = Console.Out;

	/// <summary>
	/// The order matters. Files and settings are saved first, then any running vibration ends and
	/// the console is captured. After that the local server starts, alice goes online through the
	/// status menu, and bob's peer logs in only once bob's contact has a tree node.
	/// </summary>
	public ChatJobTests(ProgramFixture app)
	{
		this.app = app;
		fileBytes = files.Select(f => File.Exists(Path.Combine(Dir, f)) ? File.ReadAllBytes(Path.Combine(Dir, f)) : null).ToArray();
		foreach (string k in Keys_)
			saved[k] = ConfigParser.Instance[k];
		ConfigParser.Instance["interface_always_show_inputbox"] = "True";
		// A vibration still running from an earlier test would swallow this test's.
		object vbr = typeof(PluginVibrate).GetField("vbr", Private).GetValue(Global.Plugins._plugins[typeof(PluginVibrate).FullName]);
		// Polls the private _vibrating flag of the plugin's vbr object until it turns false.
		Assert.True(ProgramFixture.WaitFor(() => !(bool)vbr.GetType().GetField("_vibrating", Private).GetValue(vbr)));
		Console.SetOut(TextWriter.Synchronized(console));
		// The server is started on port 0, and the port it actually listens on is read back from
		// srv.Endpoint just below.
		srv = new Server(Accounts.Load(Path.Combine(Dir, "..", "..", "..", "stubs", "icqserver", "accounts.txt")), 0);
		srv.Log = TextWriter.Null;
		srv.Start();
		icqClient ic = Icq.ic;
		ic.loginServer = "127.0.0.1";
		ic.loginPort = srv.Endpoint.Port.ToString();
		ic.loginUIN = "100001";
		ic.loginPass = "pass1";
		ic.settings_disablesrvlist = false;
		ic.settings_autoReconnect = false;
		Status(dalreNorProtocolStatus.Online);
		// Login counts as done only when bob's ContactItem exists with an interface and a tree
		// node, because OpenByDoubleTap and Log dereference both.
		Assert.True(ProgramFixture.WaitFor(() => ic.isOnline && Bob != null && Bob.iface != null && Bob.iface.node != null), "no login");
		bob = new IcqPeer(srv.Endpoint.Port, "100002", "pass2", false, false).Login();
	}

	/// <summary>
	/// Teardown runs roughly in reverse. Bob disconnects and alice goes offline. Then, on the UI
	/// thread, notifications and chat tabs are closed and the settings and contact tree are
	/// restored. Last, the console is restored and the saved files are rewritten or deleted.
	/// </summary>
	public void Dispose()
	{
		bob.C.SrvDisconnect(true);
		Status(dalreNorProtocolStatus.Offline);
		Icq.ic.settings_changestatus = false;
		Icq.ReadConfig();
		srv.Stop();
		app.Run(delegate
		{
			foreach (Form f in Balloons())
				f.Close();
			// Marks the form active again, after tests that raised gsForm_Deactivate.
			Call("gsForm_Activated", app.Form, EventArgs.Empty);
			// Tab 0 is never closed. Tab 1 is selected and closed, with its input box emptied
			// first, until only the first tab is left.
			while (app.Form.tabControl.ItemsCount() > 1)
			{
				app.Form.tabControl.SelectedIndex = 1;
				((ContactItem)app.Form.tabControl.Selected.Tag).iface.stb.Text = "";
				Call("closeTabButton_Click", app.Form, EventArgs.Empty);
			}
			foreach (string k in Keys_)
				ProgramFixture.Restore(k, (string)saved[k]);
			// Runs after the keys are restored, so the form takes up the restored values.
			Call("ReadSettings");
			// The list is replaced under its SyncRoot lock, then the tree is rebuilt from it.
			lock (ConfigParser.Instance.cList.SyncRoot)
			{
				ConfigParser.Instance.cList.Clear();
				foreach (DictionaryEntry e in contacts)
					ConfigParser.Instance.cList.Add(e.Key, e.Value);
			}
			((ContactList)typeof(gsForm).GetField("cl", Private).GetValue(app.Form)).LoadList(ConfigParser.Instance.cList, app.Form.treeView, false, false);
		});
		Console.SetOut(oldOut);
		for (int i = 0; i < files.Length; i++)
			if (fileBytes[i] != null)
				File.WriteAllBytes(Path.Combine(Dir, files[i]), fileBytes[i]);
			else
				File.Delete(Path.Combine(Dir, files[i]));
	}

	/// <summary>
	/// The ICQ protocol plugin as registered under "ICQ".
	/// </summary>
	static IcqPlugin Icq { get { return (IcqPlugin)Global.InstalledProtocols["ICQ"]; } }
	/// <summary>
	/// Null until bob's contact has arrived in the list; the constructor waits on this.
	/// </summary>
	static ContactItem Bob { get { return (ContactItem)ConfigParser.Instance.cList["100002"]; } }

	/// <summary>
	/// Finds the first private instance method of gsForm with this name and argument count. When
	/// there are two or more arguments and the second is not null, its second parameter must also
	/// accept that argument. For example, Call("sendTextBox_KeyUp", stb, KeyEventArgs) picks the
	/// overload whose second parameter takes a KeyEventArgs.
	/// </summary>
	object Call(string name, params object[] args)
	{
		MethodInfo m = typeof(gsForm).GetMethods(Private).First(x => x.Name == name && x.GetParameters().Length == args.Length && (args.Length < 2 || args[1] == null || x.GetParameters()[1].ParameterType.IsInstanceOfType(args[1])));
		return m.Invoke(app.Form, args);
	}

	/// <summary>
	/// Picks the menu item whose SCode equals s from the drop-down of the ICQ toolbar button and
	/// clicks it on the UI thread.
	/// </summary>
	void Status(dalreNorProtocolStatus s)
	{
		ToolBarButton icq = app.Form.toolBar.Buttons.Cast<gsToolBarButton>().First(b => b.FunctionName == "ICQ");
		app.Run(delegate { ((Menu)icq.DropDownMenu).MenuItems.OfType<GSMenuItem>().First(m => m.SCode == s).PerformClick(); });
	}

	/// <summary>
	/// Raises the form's toolbar click handler for the button with this FunctionName, as a tap on
	/// it would.
	/// </summary>
	void Toolbar(string function)
	{
		app.Run(delegate
		{
			ToolBarButton b = app.Form.toolBar.Buttons.Cast<gsToolBarButton>().First(x => x.FunctionName == function);
			Call("toolBar_ButtonClick", app.Form.toolBar, new ToolBarButtonClickEventArgs(b));
		});
	}

	/// <summary>Opens bob's chat by a double tap on his node, in his group opened by a tap.</summary>
	void OpenByDoubleTap()
	{
		app.Run(delegate
		{
			// The group is expanded and the tree refreshed before the node is selected for the
			// double-click handler.
			Bob.iface.group.Collapsed = false;
			app.Form.treeView.ForceRefreshItems();
			app.Form.treeView.SelectedNode = Bob.iface.node;
			Call("treeView_OnDoubleClick", app.Form.treeView, new fenlerenViewClickData());
		});
	}

	/// <summary>Types text into the chat's input box and releases a key there.</summary>
	void KeyUp(string text, Keys key)
	{
		app.Run(delegate
		{
			// The text is set as a whole, and then only the key release is raised, so the handler
			// sees the finished text with its line ends.
			Bob.iface.stb.Text = text;
			Call("sendTextBox_KeyUp", Bob.iface.stb, new KeyEventArgs(key));
		});
	}

	/// <summary>The lines of bob's chat log.</summary>
	string[] Log()
	{
		// Read on the UI thread. A block with null text counts as "", and every line is trimmed so
		// that tests can compare exact strings.
		string[] lines = null;
		app.Run(delegate
		{
			fenlerenView v = (fenlerenView)Bob.iface.dialog.messagelog.getControl();
			lines = Enumerable.Range(0, v.blocks.Count).Select(i => (v.blocks[i].Text ?? "").Trim()).ToArray();
		});
		return lines;
	}

	dalreNorMessage FromProgram(string text)
	{
		// Waits on bob's side for a message from 100001 whose text starts with text.
		return bob.Wait<dalreNorMessage>(m => m.frommsg.uin == "100001" && m.msgtext.StartsWith(text));
	}

	/// <summary>The notification showing text, or null.</summary>
	Form Balloon(string text, int ms = 5000)
	{
		Form f = null;
		// Each poll scans the open forms on the UI thread for a label that contains the text.
		ProgramFixture.WaitFor(() => { app.Run(delegate { f = Balloons().FirstOrDefault(x => x.Controls.OfType<Label>().Any(l => l.Text.Contains(text))); }); return f != null; }, ms);
		return f;
	}

	static Form[] Balloons()
	{
		// A notification is recognised as an open form that holds a FlowLayoutPanel.
		return Application.OpenForms.Cast<Form>().Where(f => f.Controls.OfType<FlowLayoutPanel>().Any()).ToArray();
	}

	/// <summary>True when the code opens the named sound file (a fifo beside the exe) for playing:
	/// a writer in another process gets through the fifo only once a reader opens it.</summary>
	static bool Plays(string name, Action code)
	{
		string fifo = Path.Combine(Dir, name);
		// Removes any leftover file first, so that mkfifo can create the fifo.
		File.Delete(fifo);
		Process.Start("mkfifo", fifo).WaitForExit();
		// The writer's open of the fifo blocks until a reader opens it. timeout kills it after 4
		// seconds with a nonzero exit (124), so an exit of 0 means the sound was opened.
		Process writer = Process.Start("timeout", "4 sh -c ': > " + fifo + "'");
		code();
		writer.WaitForExit();
		File.Delete(fifo);
		return writer.ExitCode == 0;
	}

	[Fact]
	public void ChatOpensByDoubleTapAndMenuAndSendsByEnterDoubleEnterAndButton()
	{
		ConfigParser.Instance["interface_send_by_enter"] = "True";
		OpenByDoubleTap();
		Assert.Same(Bob.iface.tb, app.Form.tabControl.Selected);
		// With send-by-Enter on, a single Enter sends the text without its line end and empties
		// the box.
		KeyUp("hello bob\n", Keys.Return); // Mono's text box types Enter as a bare LF
		Assert.Equal("hello bob", FromProgram("hello bob").msgtext);
		Assert.Equal("", Bob.iface.stb.Text);

		// With double-Enter on, the first Enter leaves the text in the box, and the text ending in
		// two line breaks is sent, trimmed to "twice".
		app.Run(delegate { ConfigParser.Instance["interface_send_by_enter"] = "False"; ConfigParser.Instance["interface_use_d_enter"] = "True"; });
		KeyUp("twice\r\n", Keys.Return);
		Assert.Equal("twice\r\n", Bob.iface.stb.Text);
		KeyUp("twice\r\n\r\n", Keys.Return);
		Assert.Equal("twice", FromProgram("twice").msgtext);

		app.Run(delegate
		{
			// Closes bob's tab and reopens it through the send-message menu item with his node
			// selected.
			Call("closeTabButton_Click", app.Form, EventArgs.Empty);
			app.Form.treeView.SelectedNode = Bob.iface.node;
			((MenuItem)typeof(gsForm).GetField("SendMessageMI", Private).GetValue(app.Form)).PerformClick();
		});
		Assert.Same(Bob.iface.tb, app.Form.tabControl.Selected);
		app.Run(delegate
		{
			Bob.iface.stb.Text = "by button";
			// The chat sheet holds exactly one button, the send button.
			Bob.iface.tb.tabsheet.Controls.OfType<Button>().Single().PerformClick();
		});
		Assert.Equal("by button", FromProgram("by button").msgtext);
	}

	[Fact]
	public void IncomingWhileInactiveFlashesNotifiesVibratesAndTheLinksAct()
	{
		// The form is made inactive, so that the incoming message notifies, flashes the tab and
		// vibrates instead of showing quietly.
		app.Run(delegate { Call("gsForm_Deactivate", app.Form, EventArgs.Empty); });
		bob.C.SendMessage("100001", "ping & <pong>", false);
		Form balloon = Balloon("ping & <pong>");
		Assert.NotNull(balloon);
		Assert.NotSame(Bob.iface.tb, app.Form.tabControl.Selected);
		Assert.True(ProgramFixture.WaitFor(() => Bob.iface.tb.Flashed, 3000), "the tab does not flash");
		// Both lines must appear, so the vibration has to start and then end.
		Assert.True(ProgramFixture.WaitFor(() => console.ToString().Contains("LED 1: On") && console.ToString().Contains("LED 1: Off"), 5000), "no vibration");

		// The notification's button tagged with bob's UIN opens his chat, stops the flashing and
		// closes the notification.
		app.Run(delegate { balloon.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => (string)b.Tag == "100002").PerformClick(); });
		Assert.Same(Bob.iface.tb, app.Form.tabControl.Selected);
		Assert.False(Bob.iface.tb.Flashed);
		Assert.DoesNotContain(balloon, Application.OpenForms.Cast<Form>());

		// Selects tab 0, so the button tagged "close" can be shown to close only the notification
		// and leave the selection at 0. The message still reaches the log.
		app.Run(delegate { app.Form.tabControl.SelectedIndex = 0; });
		bob.C.SendMessage("100001", "second", false);
		balloon = Balloon("second");
		app.Run(delegate { balloon.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => (string)b.Tag == "close").PerformClick(); });
		Assert.DoesNotContain(balloon, Application.OpenForms.Cast<Form>());
		Assert.Equal(0, app.Form.tabControl.SelectedIndex);
		Assert.Contains("second", Log());

		// Vibration patterns typed in the settings: empty, then a doubled space and a letter with no
		// number. Each message vibrates to its end, and the next one vibrates again.
		PluginVibrate plugin = (PluginVibrate)Global.Plugins._plugins[typeof(PluginVibrate).FullName];
		object vbr = typeof(PluginVibrate).GetField("vbr", Private).GetValue(plugin);
		FieldInfo field = typeof(PluginVibrate).GetField("_vibratestring", Private);
		object was = field.GetValue(plugin);
		string pattern = ConfigParser.Instance["vibration_config"];
		try
		{
			foreach (string typed in new[] { "", "v50  x p50", "v50" })
			{
				// Each pattern waits for the previous vibration to end, so every message starts a
				// new one.
				Assert.True(ProgramFixture.WaitFor(() => !(bool)vbr.GetType().GetField("_vibrating", Private).GetValue(vbr)), "the vibration before '" + typed + "' never ended");
				app.Run(delegate { ConfigParser.Instance["vibration_config"] = typed; plugin.ReadConfig(); });
				// Marks the console length, so that only output after this send counts.
				int at = console.ToString().Length;
				bob.C.SendMessage("100001", "buzz", false);
				Assert.True(ProgramFixture.WaitFor(() => console.ToString().Substring(at).Contains("LED 1: Off"), 5000), "no vibration with '" + typed + "'");
			}
		}
		finally
		{
			// Restores both the setting and the plugin's private pattern field that ReadConfig had
			// changed.
			app.Run(delegate { ProgramFixture.Restore("vibration_config", pattern); field.SetValue(plugin, was); });
		}
	}

	[Fact]
	public void CopyAndPasteThroughTheToolbar()
	{
		bob.C.SendMessage("100001", "from the log", false);
		Assert.True(ProgramFixture.WaitFor(() => Bob.iface != null && Bob.iface.tb != null && Log().Contains("from the log")));
		// Copy with a selection in the input box copies that selection.
		app.Run(delegate { app.Form.tabControl.Selected = Bob.iface.tb; Bob.iface.stb.Text = "copy me"; Bob.iface.stb.SelectAll(); });
		Toolbar("INTF_COPY");
		// The caret is put at index 2, after "x ", so the paste gives "x copy me".
		app.Run(delegate { Bob.iface.stb.Text = "x "; Bob.iface.stb.Select(2, 0); });
		Toolbar("INTF_PASTE");
		Assert.Equal("x copy me", Bob.iface.stb.Text);

		// A drag over the log selects its lines; copy takes them while the box has no selection.
		app.Run(delegate
		{
			Bob.iface.stb.Text = "";
			Control v = Bob.iface.dialog.messagelog.getControl();
			v.Refresh();
			// The protected mouse handlers are invoked directly, for a drag from the top-left
			// corner to the bottom-right corner of the log.
			typeof(Control).GetMethod("OnMouseDown", Private).Invoke(v, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
			typeof(Control).GetMethod("OnMouseMove", Private).Invoke(v, new object[] { new MouseEventArgs(MouseButtons.Left, 0, v.Width - 1, v.Height - 1, 0) });
			typeof(Control).GetMethod("OnMouseUp", Private).Invoke(v, new object[] { new MouseEventArgs(MouseButtons.Left, 1, v.Width - 1, v.Height - 1, 0) });
		});
		Toolbar("INTF_COPY");
		string clip = null;
		app.Run(delegate { clip = Clipboard.GetText(); });
		Assert.Contains("from the log", clip);
	}

	[Fact]
	public void InfoAndContactServicesReachThePeerAndTheChat()
	{
		OpenByDoubleTap();
		ToolBarButton info = app.Form.toolBar.Buttons.Cast<gsToolBarButton>().First(b => b.FunctionName == "INTF_INFO");
		// As the assertions below use them, the items are: info, then the auth request, auth
		// granted and auth denied.
		MenuItem[] services = ((Menu)info.DropDownMenu).MenuItems.Cast<MenuItem>().ToArray();
		app.Run(delegate { services[0].PerformClick(); });
		// Every line of the reply shows as it came, the street with its space.
		Assert.True(ProgramFixture.WaitFor(() => Log().Contains("street:Strandkaien 1")), string.Join("|", Log()));
		Assert.Contains("nick:bob", Log());

		app.Run(delegate { Bob.iface.stb.Text = "add me please"; services[1].PerformClick(); });
		// The request text is taken from the input box, and the box is emptied after sending.
		Assert.Equal("add me please", bob.Message("100001", dalreNorMessageType.AuthRequest).msgtext);
		Assert.Equal("", Bob.iface.stb.Text);

		app.Run(delegate { Bob.iface.stb.Text = "yes"; services[2].PerformClick(); });
		Assert.Equal("[icq]authgranted: yes", bob.Wait<dalreNorMessage>(m => m.frommsg.uin == "100001" && m.msgtext.StartsWith("[icq]auth")).msgtext);
		// Clears bob's received messages, so the wait for the denial cannot match the earlier
		// grant.
		bob.Clear();
		app.Run(delegate { Bob.iface.stb.Text = "no"; services[3].PerformClick(); });
		Assert.Equal("[icq]authdenied: no", bob.Wait<dalreNorMessage>(m => m.frommsg.uin == "100001" && m.msgtext.StartsWith("[icq]auth")).msgtext);

		bob.C.SendAuthRequest(new ContactItem { uin = "100001" }, "let me in");
		// An auth request bob sends shows in the chat as a line ending in "> let me in".
		Assert.True(ProgramFixture.WaitFor(() => Log().Any(l => l.EndsWith("> let me in"))), "the auth request is not in the chat");
	}

	[Fact]
	public void SmileysAndLongWordsWrapOntoTheirOwnLinesInTheChat()
	{
		// The word is 120 letters long, so two such words make 240 letters in all.
		string word = new string('W', 120);
		OpenByDoubleTap();
		int start = Log().Length;
		// "hi" followed by 40 smileys. Together with the one in the third message, this gives the
		// 41 images asserted below.
		bob.C.SendMessage("100001", "hi" + string.Concat(Enumerable.Repeat(" :)", 40)), false);
		bob.C.SendMessage("100001", word, false);
		bob.C.SendMessage("100001", "some words here :) " + word, false);
		// Both words have arrived and wrapped once the lines made only of W add up to 240 letters.
		Assert.True(ProgramFixture.WaitFor(() => Log().Skip(start).Where(l => l.Trim('W') == "").Sum(l => l.Length) == 240), string.Join("|", Log()));
		app.Run(delegate
		{
			// Blocks are laid out as the paint does: each goes down by the offset of the one before.
			fenlerenView v = (fenlerenView)Bob.iface.dialog.messagelog.getControl();
			var images = new System.Collections.Generic.List<System.Drawing.Rectangle>();
			// top adds up the HOffset of the blocks before each block. Each image is kept as a
			// rectangle 1 pixel high at its top, so two images overlap only if they share both a
			// line and x positions.
			for (int i = 0, top = 0; i < v.blocks.Count; top += v.blocks[i].HOffset, i++)
				if (i >= start && v.blocks[i].Type == fenlerenViewBlockType.Image)
					images.Add(new System.Drawing.Rectangle(v.blocks[i].ClientRectangle.X, top, v.blocks[i].ClientRectangle.Width, 1));
			// The smileys that wrap go onto a new line, none over another.
			Assert.Equal(41, images.Count);
			Assert.DoesNotContain(images, a => images.Any(b => a != b && a.IntersectsWith(b)));
		});
		// The long word after text and a smiley is cut into pieces as wide as the line, as alone.
		int[] pieces = Log().Skip(start).Where(l => l.Trim('W') == "").Select(l => l.Length).ToArray();
		// The first half of the pieces comes from the bare word and the second half from the word
		// after text. For example, cuts of 50, 50 and 20 must repeat as 50, 50, 20.
		Assert.Equal(pieces.Take(pieces.Length / 2), pieces.Skip(pieces.Length / 2));
	}

	[Fact]
	public void SoundsPlayOnIncomingAndWentOnlineAndTheNotifyMenuTurnsThemOff()
	{
		app.Run(delegate
		{
			ConfigParser.Instance["interface_sounds_incoming"] = "in.wav";
			ConfigParser.Instance["interface_sounds_gotonline"] = "on.wav";
			ConfigParser.Instance["interface_playsound_gotonline"] = "True";
			Call("ReadSettings");
		});
		Assert.True(Plays("in.wav", () => bob.C.SendMessage("100001", "ring", false)), "no incoming sound");
		// Bob goes offline and the test waits for that, so that his new login counts as coming
		// online.
		bob.C.SrvDisconnect(true);
		Assert.True(ProgramFixture.WaitFor(() => Bob.status == dalreNorProtocolStatus.Offline));
		Assert.True(Plays("on.wav", () => bob.Login()), "no went-online sound");

		// The notification-control menu's items: notifications, sound, vibration.
		ToolBarButton settings = app.Form.toolBar.Buttons.Cast<gsToolBarButton>().First(b => b.FunctionName == "INTF_SETTINGS");
		// The notification-control submenu is found by its untranslated text key.
		MenuItem[] toggles = ((Menu)settings.DropDownMenu).MenuItems.Cast<MenuItem>().Single(m => m.Text == "[plug.ntfcontrol]menutext").MenuItems.Cast<MenuItem>().ToArray();
		Assert.True(ProgramFixture.WaitFor(() => Regex.Matches(console.ToString(), "LED 1: Off").Count >= 3, 5000), "no vibration");
		Assert.All(toggles, m => Assert.True(m.Checked, m.Text + " is on but unchecked"));
		app.Run(delegate { foreach (MenuItem m in toggles) m.PerformClick(); });
		Assert.All(toggles, m => Assert.False(m.Checked, m.Text + " is off but checked"));
		// The last three keys are interface_disableallnotify, interface_disable_all_sound and
		// vibration_enabled. Unchecking all three sets the two disable flags to True and vibration
		// to False.
		Assert.Equal(new[] { "True", "True", "False" }, Keys_.Skip(6).Select(k => ConfigParser.Instance[k]));
		app.Run(delegate { Call("gsForm_Deactivate", app.Form, EventArgs.Empty); });
		// Marks the console length, so that any LED line after this point means a vibration
		// happened while vibration was off.
		int leds = console.ToString().Length;
		Assert.False(Plays("in.wav", () => bob.C.SendMessage("100001", "quiet", false)), "a sound with sounds off");
		Assert.True(ProgramFixture.WaitFor(() => Log().Contains("quiet")));
		Assert.Null(Balloon("quiet", 0));
		Assert.DoesNotContain("LED", console.ToString().Substring(leds));

		// A second click on each item turns everything back on, and the values flip back.
		app.Run(delegate { foreach (MenuItem m in toggles) m.PerformClick(); });
		Assert.Equal(new[] { "False", "False", "True" }, Keys_.Skip(6).Select(k => ConfigParser.Instance[k]));
		bob.C.SendMessage("100001", "loud", false);
		Assert.NotNull(Balloon("loud"));
	}
}
