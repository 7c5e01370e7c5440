// The plugin jobs of the running program: white-pages search, history, the smiley picker, the New
// Chat view and its options, anti-spam, the dialer and keep-alive. It logs in to a local ICQ server
// as alice (100001) by its status menu, set up by its settings keys; bob and carol are peers. Taps
// are stood in for by the handlers they raise.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using dalreNor.Interface;
using dalreNor.Plugins.Chat;
using dalreNor.Plugins.Smiles;
using dalreNor.Plugins.icq;
using LocalIcq;
using OpenNETCF.Net;
using Xunit;

[Collection("Program")]
public class PluginJobTests : IDisposable
{
	const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
	static readonly string Dir = Path.GetDirectoryName(typeof(ConfigParser).Assembly.Location);
	readonly ProgramFixture app;
	readonly Accounts accounts = Accounts.Load(Path.Combine(Dir, "..", "..", "..", "stubs", "icqserver", "accounts.txt"));
	Server srv;
	readonly List<IcqPeer> peers = new List<IcqPeer>();
	readonly Hashtable saved = new Hashtable(), contacts = (Hashtable)Cfg.cList.Clone();
	readonly string[] files = { "contacts.cdb", "History/100002.txt", "History/100002.idx", "History/100003.txt", "History/100003.idx" };
	readonly byte[][] fileBytes;

	public PluginJobTests(ProgramFixture app)
	{
		this.app = app;
		fileBytes = files.Select(f => File.Exists(At(f)) ? File.ReadAllBytes(At(f)) : null).ToArray();
		Start(0);
		Set("icq_server", "127.0.0.1", "icq_serverport", srv.Endpoint.Port.ToString(), "icq_uin", "100001", "icq_password", "pass1", "icq_md5login", "False",
			"icq_disablesrvlist", "False", "icq_autoreconnect", "False", "interface_always_show_inputbox", "True", "interface_viewstyle_current", "default");
		Status(dalreNorProtocolStatus.Online);
		Assert.True(Wait(() => Icq.ic.isOnline && Bob != null && Bob.iface != null && Bob.iface.node != null), "no login");
	}

	public void Dispose()
	{
		peers.ForEach(p => p.C.SrvDisconnect(true));
		Status(dalreNorProtocolStatus.Offline);
		Icq.ic.settings_changestatus = false;
		srv.Stop();
		app.Run(delegate
		{
			while (app.Form.tabControl.Count > 1)
			{
				app.Form.tabControl.SelectedIndex = 1;
				ContactItem ci = app.Form.tabControl.Selected.Tag as ContactItem;
				if (ci != null) ci.iface.stb.Text = "";
				Call("closeTabButton_Click", EventArgs.Empty);
			}
			foreach (DictionaryEntry e in saved)
				ProgramFixture.Restore((string)e.Key, (string)e.Value);
			lock (Cfg.cList.SyncRoot)
			{
				Cfg.cList.Clear();
				foreach (DictionaryEntry e in contacts)
					Cfg.cList.Add(e.Key, e.Value);
			}
			((ContactList)Get(app.Form, "cl")).LoadList(Cfg.cList, app.Form.treeView, false, false);
		});
		Set();
		for (int i = 0; i < files.Length; i++)
			if (fileBytes[i] != null) File.WriteAllBytes(At(files[i]), fileBytes[i]);
			else File.Delete(At(files[i]));
	}

	static ConfigParser Cfg { get { return ConfigParser.Instance; } }
	static IcqPlugin Icq { get { return (IcqPlugin)Global.InstalledProtocols["ICQ"]; } }
	static ContactItem Bob { get { return (ContactItem)Cfg.cList["100002"]; } }
	static T Plugin<T>() { return (T)Global.Plugins._plugins[typeof(T).FullName]; }
	static object Get(object o, string field) { return o.GetType().GetField(field, Private).GetValue(o); }
	static string At(string file) { return Path.Combine(Dir, file); }
	static bool Wait(Func<bool> condition, int ms = 10000) { return ProgramFixture.WaitFor(condition, ms); }

	void Start(int port) { srv = new Server(accounts, port) { Log = TextWriter.Null }; srv.Start(); }

	// Sets config keys (pairs), keeping the old values, and the plugins read them as the settings' OK has them do.
	void Set(params string[] kv)
	{
		app.Run(delegate
		{
			for (int i = 0; i < kv.Length; i += 2)
			{
				if (!saved.ContainsKey(kv[i])) saved[kv[i]] = Cfg[kv[i]];
				Cfg[kv[i]] = kv[i + 1];
			}
			foreach (object p in Global.Plugins._plugins.Values)
				if (p is dalreNorConfigControlPlugin && !(p is ChatPlugin)) ((dalreNorConfigControlPlugin)p).ReadConfig();
			Plugin<ChatPlugin>().ReadOption();
		});
	}

	IcqPeer Peer(string uin)
	{
		IcqPeer p = new IcqPeer(srv.Endpoint.Port, uin, "pass" + uin.Substring(5), false, false);
		peers.Add(p);
		return p.Login();
	}

	void Call(string name, object e)
	{
		typeof(gsForm).GetMethod(name, Private, null, new[] { typeof(object), e.GetType() }, null).Invoke(app.Form, new[] { app.Form, e });
	}

	gsToolBarButton Button(string name) { return app.Form.toolBar.Buttons.Cast<gsToolBarButton>().First(b => b.FunctionName == name); }

	void Status(dalreNorProtocolStatus s) { app.Run(delegate { ((Menu)Button("ICQ").DropDownMenu).MenuItems.OfType<GSMenuItem>().First(m => m.SCode == s).PerformClick(); }); }

	// A tap on a toolbar button: its ButtonClick reaches the form and the plugins.
	void Tap(string function)
	{
		app.Run(delegate { typeof(ToolBar).GetMethod("OnButtonClick", Private).Invoke(app.Form.toolBar, new object[] { new ToolBarButtonClickEventArgs(Button(function)) }); });
	}

	void OpenBob()
	{
		app.Run(delegate
		{
			Bob.iface.group.Collapsed = false;
			app.Form.treeView.SelectedNode = Bob.iface.node;
			Call("treeView_OnDoubleClick", new fenlerenViewClickData());
		});
	}

	void Send(ContactItem ci, string text) { app.Run(delegate { ci.iface.stb.Text = text; ci.iface.tb.tabsheet.Controls.OfType<Button>().Single().PerformClick(); }); }

	// A chat's log: the default view's blocks, or New Chat's elements (a smiley as "(n)").
	string Log(ContactItem ci)
	{
		string log = "";
		app.Run(delegate
		{
			if (ci.iface == null || ci.iface.dialog == null || ci.iface.dialog.messagelog == null) return;
			Control c = ci.iface.dialog.messagelog.getControl();
			if (c is fenlerenView)
				for (int i = 0; i < ((fenlerenView)c).blocks.Count; i++) log += ((fenlerenView)c).blocks[i].Text + "|";
			else
				foreach (object m in (IEnumerable)Get(c, "items"))
					foreach (object e in (IEnumerable)Get(m, "elements"))
						log += (e.GetType().Name == "ImageElement" ? "(" + Get(e, "index") + ")" : Get(e, "text")) + "|";
		});
		return log;
	}

	// Waits for a message box (on any thread), closes it and returns its text.
	static string Box()
	{
		Form box = null;
		Wait(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null);
		if (box == null) return null;
		string text = null;
		box.Invoke((MethodInvoker)delegate { text = (string)Get(box, "msgbox_text"); box.Close(); });
		Wait(() => !Application.OpenForms.Cast<Form>().Contains(box));
		return text;
	}

	[Fact]
	public void SearchFromTheIcqMenuShowsResultsNotFoundCancelAndTheEmptyMessage()
	{
		MenuItem menu = ((Menu)Button("ICQ").DropDownMenu).MenuItems.Cast<MenuItem>().Single(m => m.Text == "[plug.SearchEm]menu1");
		Control[] page = null;
		app.Run(delegate { menu.MenuItems[0].PerformClick(); page = app.Form.tabControl.Selected.tabsheet.Controls.Cast<Control>().ToArray(); });
		// Every field lies clear of the labels, so a tap reaches it.
		foreach (Label l in page.OfType<Label>())
			Assert.DoesNotContain(page, c => !(c is Label) && c.Bounds.IntersectsWith(l.Bounds));
		// The nick box, then the search (item1) or cancel (item2) button.
		Action<string, string> search = (nick, button) => app.Form.BeginInvoke((MethodInvoker)delegate
		{
			page.OfType<TextBox>().First().Text = nick;
			page.OfType<Button>().Single(b => b.Text == "[plug.SearchEm]" + button).PerformClick();
		});
		search("", "item1");
		Assert.Equal("[plug.SearchEm]nothingsearch", Box());
		search("bob", "item1");
		Assert.Equal("[plug.SearchEm]searchcomplete", Box());
		ContactItem results = (ContactItem)Cfg.cList["1"];
		Assert.True(Wait(() => Log(results).Contains("100002") && Log(results).Contains("bob@example.com")), Log(results));
		search("zzz", "item1");
		Assert.Equal("[plug.SearchEm]notfound", Box());

		// Offline the request gets no answer, so the search is still running when cancelled.
		Status(dalreNorProtocolStatus.Offline);
		search("carol", "item1");
		search("carol", "item2");
		Assert.Equal("[plug.SearchEm]cancelsearch", Box());
	}

	[Fact]
	public void HistoryIsWrittenForTheChatAndItsLastMessagesReplayWhenItOpensAgain()
	{
		foreach (string f in files.Skip(1)) File.Delete(At(f));
		Set("history_loadlastmsgcount", "2");
		IcqPeer bob = Peer("100002");
		bob.C.SendMessage("100001", "first in", false);
		Assert.True(Wait(() => Log(Bob).Contains("first in")));
		bob.C.SendMessage("100001", "second in", false);
		Assert.True(Wait(() => Log(Bob).Contains("second in")));
		Send(Bob, "third out");
		bob.Wait<dalreNorMessage>(m => m.msgtext == "third out");
		Assert.Equal(new[] { "<first in", "<second in", ">third out" }, File.ReadAllLines(At(files[1])).Select(l => l.Substring(l.IndexOfAny(new[] { '<', '>' }))));

		app.Run(delegate { app.Form.tabControl.Selected = Bob.iface.tb; Call("closeTabButton_Click", EventArgs.Empty); });
		OpenBob();
		Assert.True(Wait(() => Log(Bob).Contains("second in") && Log(Bob).Contains("third out")), Log(Bob));
		Assert.DoesNotContain("first in", Log(Bob));
	}

	[Fact]
	public void SmileyPickerInsertsCodesAndTheChatDrawsThemAsSmileys()
	{
		Set("interface_viewstyle_current", "New Chat", "newchat_use_smiles", "True");
		IcqPeer bob = Peer("100002");
		// The keyboard is up. On the search tab, no contact's, the button opens no picker and keeps it up.
		bool sip = app.Form.iPanel.Enabled;
		app.Run(delegate { ((Menu)Button("ICQ").DropDownMenu).MenuItems.Cast<MenuItem>().Single(m => m.Text == "[plug.SearchEm]menu1").MenuItems[0].PerformClick(); app.Form.iPanel.Enabled = true; });
		Tap("SOL_ToolBarSmile");
		Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is SmilesForm);
		Assert.True(app.Form.iPanel.Enabled, "the keyboard is off with no picker");
		OpenBob();
		app.Run(delegate { Bob.iface.stb.Text = "hi"; });
		Tap("SOL_ToolBarSmile");
		Form picker = Application.OpenForms.Cast<Form>().Single(f => f is SmilesForm);
		Assert.False(app.Form.iPanel.Enabled);
		app.Run(delegate
		{
			// The picker spans the window right under the toolbar on top, with the whole grid.
			Assert.Equal(new System.Drawing.Rectangle(0, app.Form.toolBar.Bottom, app.Form.ClientRectangle.Width, picker.Height), picker.Bounds);
			int side = Cfg.smileys.Height, left = (int)Get(picker, "_scLeft"), cols = (int)Get(picker, "_cols");
			// Taps on cell 0 (":)") and on the last cell of the first row (13, ":-D").
			foreach (int c in new[] { 0, cols - 1 })
				typeof(Control).GetMethod("OnMouseUp", Private).Invoke(picker, new object[] { new MouseEventArgs(MouseButtons.Left, 1, left + 1 + c * side + side / 2, side / 2, 0) });
			Assert.Equal("hi :)  :-D ", Bob.iface.stb.Text);
		});
		// A second tap closes the picker, and the keyboard is up again.
		Tap("SOL_ToolBarSmile");
		Assert.DoesNotContain(picker, Application.OpenForms.Cast<Form>());
		Assert.True(app.Form.iPanel.Enabled, "the keyboard stays off after the picker");
		app.Run(delegate { app.Form.iPanel.Enabled = sip; });
		Send(Bob, Bob.iface.stb.Text);
		bob.Wait<dalreNorMessage>(m => m.msgtext.StartsWith("hi"));
		Assert.Contains("hi |(0)|  |(13)|", Log(Bob));
	}

	[Fact]
	public void NewChatViewChosenInTheSettingsShowsChatsWithItsOptions()
	{
		Func<string, fenlerenViewTreeSettingsData> row = key => ((Hashtable)Get(Get(app.Form, "cfview"), "sections")).Values.Cast<fenlerenViewNodeCollection>().SelectMany(nc => Enumerable.Range(0, nc.Values.Count).Select(i => nc.Values[i].Tag as fenlerenViewTreeSettingsData)).First(d => d != null && d.value[1] == key);
		Set("newchat_use_smiles", "True");
		// The settings screen: the view style row, the New Chat tab's smiley option, then OK.
		Action<bool> smileys = on =>
		{
			app.Run(delegate { ((Menu)Button("INTF_SETTINGS").DropDownMenu).MenuItems[0].PerformClick(); });
			app.Run(delegate
			{
				row("interface_viewstyle_current").selected_value = "New Chat";
				((ExtControls.PropertyTree)Get(Plugin<ChatPlugin>(), "opt_tree")).setBool("newchat_use_smiles", on);
			});
			Tap("INTF_OK");
		};
		smileys(true);
		// A chat closed before: its log is gone, and the options pass it by.
		IcqPeer bob = Peer("100002"), carol = Peer("100003");
		carol.C.SendMessage("100001", "hi", false);
		ContactItem ci = null;
		Assert.True(Wait(() => (ci = Cfg.cList["100003"] as ContactItem) != null && Log(ci).Contains("hi")));
		app.Run(delegate { app.Form.tabControl.Selected = ci.iface.tb; Call("closeTabButton_Click", EventArgs.Empty); });
		OpenBob();
		app.Run(delegate { Assert.IsType<ExtControls.ChatControl>(Bob.iface.dialog.messagelog.getControl()); });
		bob.C.SendMessage("100001", "hey :)", false);
		Assert.True(Wait(() => Log(Bob).Contains("hey |(0)|")), Log(Bob));
		// Each OK applies the smiley option to the open chat, the second time as well.
		smileys(false);
		Assert.Contains("hey :)", Log(Bob));
		// A drag over bob's message selects it; the next layout keeps no stale selection to paint.
		Control v = null;
		app.Run(delegate
		{
			v = Bob.iface.dialog.messagelog.getControl();
			int[] top = (int[])Get(v, "coords1"), bottom = (int[])Get(v, "coords2");
			int y = (top[top.Length - 1] + bottom[top.Length - 1]) / 2;
			foreach (string e in new[] { "OnMouseDown", "OnMouseMove", "OnMouseUp" })
				typeof(Control).GetMethod(e, Private).Invoke(v, new object[] { new MouseEventArgs(MouseButtons.Left, 1, e == "OnMouseDown" ? 1 : v.Width - 30, y, 0) });
		});
		smileys(true);
		Assert.Contains("hey |(0)|", Log(Bob));
		Exception paint = Record.Exception(() => app.Run(delegate { typeof(Control).GetMethod("OnPaint", Private).Invoke(v, new object[] { new PaintEventArgs(v.CreateGraphics(), v.ClientRectangle) }); }));
		Assert.True(paint == null, "the chat threw in paint: " + paint);
	}

	[Fact]
	public void NewChatViewShowsTheNewestLinesAndKeepsItsScrollAndSelectionInRange()
	{
		foreach (string f in files.Skip(1)) File.Delete(At(f));
		Set("interface_viewstyle_current", "New Chat", "newchat_sel_message", "False");
		IcqPeer bob = Peer("100002");
		bob.C.SendMessage("100001", string.Join("\r\n", Enumerable.Range(1, 60)), false);
		Assert.True(Wait(() => Log(Bob).Contains("60")), Log(Bob));
		Action<Control, string, int, int> mouse = (c, e, x, y) => typeof(Control).GetMethod(e, Private).Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
		app.Run(delegate
		{
			Control v = Bob.iface.dialog.messagelog.getControl();
			ScrollBar bar = (ScrollBar)Get(v, "scroll_bar");
			// The message is taller than the view, which shows its last line at the bottom.
			int bottom = ((int[])Get(v, "coords2"))[0];
			Assert.InRange(bottom - bar.Value, 1, v.Height);
			// The pointer passing over it before any press selects nothing: a copy takes the message.
			mouse(v, "OnMouseMove", v.Width - 30, 10);
			Assert.EndsWith("59\r\n60", Bob.iface.dialog.messagelog.SelectedText);

			// Dragged a little way from the top, the Up key scrolls back up to the top.
			bar.Value = 3;
			typeof(Control).GetMethod("OnKeyDown", Private).Invoke(v, new object[] { new KeyEventArgs(Keys.Up) });
			Assert.Equal(0, bar.Value);

			// A selection dragged above the view at the top: its auto-scroll stays at the top.
			mouse(v, "OnMouseDown", 1, 10);
			mouse(v, "OnMouseMove", v.Width - 30, 10);
			mouse(v, "OnMouseMove", v.Width - 30, -10);
			try
			{
				// The timer's tick, which would come 200 ms later.
				typeof(ExtControls.ChatControl).GetMethod("SelTimerTick", Private).Invoke(v, new object[] { null, EventArgs.Empty });
			}
			finally
			{
				mouse(v, "OnMouseUp", v.Width - 30, -10);
			}
			Assert.Equal(0, bar.Value);

			// A tap at the end of a dragged selection keeps it.
			mouse(v, "OnMouseDown", 1, 10);
			mouse(v, "OnMouseMove", v.Width - 30, 10);
			mouse(v, "OnMouseUp", v.Width - 30, 10);
			string selected = Bob.iface.dialog.messagelog.SelectedText;
			Assert.DoesNotContain("60", selected);
			mouse(v, "OnMouseDown", v.Width - 30, 10);
			mouse(v, "OnMouseUp", v.Width - 30, 10);
			Assert.Equal(selected, Bob.iface.dialog.messagelog.SelectedText);
		});
	}

	[Fact]
	public void AntiSpamChallengesAnUnknownSenderAndDeliversOnlyAfterTheRightReply()
	{
		Set("plug_antispam_enable", "True");
		IcqPeer carol = Peer("100003");
		Func<string, dalreNorMessage> answer = text => { carol.Clear(); carol.C.SendMessage("100001", text, false); return carol.Wait<dalreNorMessage>(m => m.frommsg.uin == "100001"); };
		Func<string> log = () => Log((ContactItem)Cfg.cList["100003"] ?? new ContactItem());
		Assert.Equal("Please, type 'antispam' to pass through my anti-spam filter", answer("buy pills").msgtext);
		// Deleted by the user while its message is held, the sender writes again and is held anew.
		app.Run(delegate { typeof(gsForm).GetMethod("DeleteContact", Private).Invoke(app.Form, new[] { Cfg.cList["100003"] }); });
		Assert.False(Cfg.cList.ContainsKey("100003"));
		Assert.StartsWith("Please, type", answer("buy more").msgtext);
		Assert.Equal("Spamers - must die! :)", answer("no").msgtext);
		Assert.True(Wait(() => !Cfg.cList.ContainsKey("100003")));

		Assert.StartsWith("Please, type", answer("buy again").msgtext);
		Assert.DoesNotContain("buy again", log());
		Assert.Equal("Thanks, your messages will be delivered.", answer("ok antispam").msgtext);
		Assert.True(Wait(() => log().Contains("ok antispam")), log());
		Assert.Contains("buy again", log());
		Assert.DoesNotContain("buy pills", log());
		Assert.DoesNotContain("buy more", log());
	}

	[Fact]
	public void DialerReconnectsIcqAfterANetworkErrorThroughTheChosenConnection()
	{
		string first = new ConnectionManager().EnumDestinations().Cast<DestinationInfo>().First().description;
		foreach (string connection in new[] { first, "no such connection" })
		{
			Set("dialer_connection", connection);
			srv.Stop();
			Assert.True(Wait(() => !Icq.ic.isOnline));
			Start(srv.Endpoint.Port);
			// Auto-reconnect is off: only the dialer logs in again, and only through a known connection.
			Assert.Equal(connection == first, Wait(() => Icq.ic.isOnline, 3000));
		}

		// Two protocols fail before the dial completes: each is connected again, not only the last.
		Set("dialer_connection", first);
		Counter[] two = { new Counter(), new Counter() };
		try
		{
			for (int i = 0; i < two.Length; i++) Global.InstalledProtocols.Add("P" + i, two[i]);
			// The dial is on another thread and may end between the two errors, so the pair is sent ten times.
			for (int n = 1; n <= 10; n++)
			{
				for (int i = 0; i < two.Length; i++)
					Global.NotifyQueue.onNetworkError(new dalreNorNetworkErrorMessage { protocol = "P" + i, status = dalreNorNetworkStatus.NetworkError });
				Assert.True(Wait(() => two.All(p => p.Connects >= n), 3000), "a protocol was not connected again");
			}
		}
		finally
		{
			for (int i = 0; i < two.Length; i++) Global.InstalledProtocols.Remove("P" + i);
		}
	}

	// A protocol that only counts its connects.
	class Counter : dalreNorProtocolPlugin
	{
		public int Connects;
		public void Connect() { Interlocked.Increment(ref Connects); }
		public bool Connected() { return false; }
		public void SrvDisconnect(bool normal) { }
		public void RequestInfo(ContactItem ci) { }
		public void RequestAuth(ContactItem ci, string reason) { }
		public void SendAuthReply(ContactItem ci, string reason, bool val) { }
		public string GetProtocolID() { return "P"; }
		public void SaveContact(ContactItem ci) { }
		public void RemoveContact(ContactItem ci) { }
		public void Start() { }
		public void Stop() { }
		public string Name() { return "P"; }
	}

	[Fact]
	public void KeepAliveSettingsHoldTheLinkAndASilentLinkTimesOut()
	{
		int errors = 0;
		dalreNorEvent onError = e => Interlocked.Increment(ref errors);
		Status(dalreNorProtocolStatus.Offline);
		Set("icq_send_ka", "True", "icq_ka_interval", "1", "icq_ka_timeout", "3");
		Global.NotifyQueue.OnNetworkError += onError;
		try
		{
			Status(dalreNorProtocolStatus.Online);
			Assert.True(Wait(() => Icq.ic.isOnline));
			Thread.Sleep(4500);
			Assert.Equal(0, errors);
			// The server stops answering: the link falls silent and times out.
			srv.EchoKeepAlive = false;
			Assert.True(Wait(() => errors > 0, 6000));
		}
		finally
		{
			Global.NotifyQueue.OnNetworkError -= onError;
		}
	}
}
