// The contact-list jobs of the running program (add, groups, rename and delete, hide offline, the
// filter, save to and delete from the server, the visible list), driven as a user drives them: the
// contact menu's items, the add/rename box with the toolbar's OK button, the settings drop-down,
// the filter box; the server jobs against the local ICQ server, started in-process.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using dalreNor.Interface;
using dalreNor.Plugins.icq;
using LocalIcq;
using Xunit;

[Collection("Program")]
public class ContactListJobTests : IDisposable
{
	/// <summary>
	/// Lets reflection reach the form's private instance fields and handlers, and the message box's
	/// private text and button handlers.
	/// </summary>
	const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
	readonly ProgramFixture app;
	/// <summary>
	/// list is the program's live contact table; contacts is a copy taken at construction that
	/// Dispose refills list from, so contacts added, moved or deleted by a test are undone.
	/// </summary>
	readonly Hashtable list = ConfigParser.Instance.cList, contacts;
	readonly string file = ConfigParser.Instance.settings_apppath + "contacts.cdb";
	readonly byte[] fileBytes;
	/// <summary>
	/// Read once at construction, defaulting to "False", so Dispose can put back both the setting
	/// and the menu check mark.
	/// </summary>
	readonly string hideOffline = ConfigParser.Instance.ReadConfigValue("interface_hideoffline", "False");
	/// <summary>
	/// Set only by LogIn; Dispose treats null as "no server job ran" and skips the logout.
	/// </summary>
	Server srv;

	public ContactListJobTests(ProgramFixture app)
	{
		this.app = app;
		// Hashtable.Clone copies the table, not the ContactItem objects, so only membership is
		// restored, not changes made to an item.
		contacts = (Hashtable)list.Clone();
		// Null when no contacts file exists, so Dispose deletes any file the test caused to be
		// written instead of restoring one.
		fileBytes = File.Exists(file) ? File.ReadAllBytes(file) : null;
	}

	public void Dispose()
	{
		if (srv != null)
		{
			// Goes offline through the status menu before the server stops, so the client
			// disconnects cleanly; then the plugin rereads its configuration.
			Status(dalreNorProtocolStatus.Offline);
			Icq.ic.settings_changestatus = false;
			Icq.ReadConfig();
			srv.Stop();
		}
		app.Run(delegate
		{
			ConfigParser.Instance["interface_hideoffline"] = hideOffline;
			Field<MenuItem>("menu_hideoffline").Checked = hideOffline == "True";
			Field<TextBox>("FilterTextBox").Text = "";
			app.Form.treeView.NodeFilter = "";
			// The original table is put back as cList and refilled in place under its SyncRoot
			// lock.
			ConfigParser.Instance.cList = list;
			lock (list.SyncRoot)
			{
				list.Clear();
				foreach (DictionaryEntry e in contacts)
					list.Add(e.Key, e.Value);
			}
			ContactList cl = Field<ContactList>("cl");
			// Rebuilds the tree from the restored list with the restored hide-offline flag, then
			// the move-to-group menu, so groups a test created disappear from both.
			cl.LoadList(ConfigParser.Instance.cList, app.Form.treeView, hideOffline == "True", false);
			cl.CreateMoveToGroupMenu(Field<MenuItem>("MoveToGroupMI"));
		});
		if (fileBytes != null)
			File.WriteAllBytes(file, fileBytes);
		else
			File.Delete(file);
	}

	static IcqPlugin Icq { get { return (IcqPlugin)Global.InstalledProtocols["ICQ"]; } }

	T Field<T>(string name)
	{
		// GetField returns null for an unknown name, so a misspelt field fails here with a
		// NullReferenceException.
		return (T)typeof(gsForm).GetField(name, Private).GetValue(app.Form);
	}

	void Click(string item)
	{
		app.Run(delegate { Field<MenuItem>(item).PerformClick(); });
	}

	/// <summary>Types into the add/rename box and presses the toolbar's OK button.</summary>
	void Enter(string text)
	{
		app.Run(delegate
		{
			Field<TextBox>("cTextBox").Text = text;
			// The OK button is the first one whose FunctionName is INTF_OK. The form's private
			// click handler is called with that button, as a tap on it would.
			ToolBarButton ok = app.Form.toolBar.Buttons.Cast<gsToolBarButton>().First(b => b.FunctionName == "INTF_OK");
			typeof(gsForm).GetMethod("toolBar_ButtonClick", Private).Invoke(app.Form, new object[] { app.Form.toolBar, new ToolBarButtonClickEventArgs(ok) });
		});
	}

	/// <summary>Runs code that shows a message box, answers it and returns its text (null if none).</summary>
	string Answer(MethodInvoker code, DialogResult answer)
	{
		// BeginInvoke is used instead of app.Run because a message box keeps the call from
		// returning. The wait ends either when the code finishes with no box or when a
		// MessageBoxForm is open.
		IAsyncResult r = app.Form.BeginInvoke(code);
		Form box = null;
		ProgramFixture.WaitFor(() => r.IsCompleted || (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null);
		string text = null;
		if (box != null)
			box.Invoke((MethodInvoker)delegate
			{
				text = (string)box.GetType().GetField("msgbox_text", Private).GetValue(box);
				// The button handler is found by name, ignoring case: DialogResult.Yes looks for a
				// private method named "YesClick" in any casing.
				box.GetType().GetMethods(Private).First(m => string.Equals(m.Name, answer + "Click", StringComparison.OrdinalIgnoreCase)).Invoke(box, new object[] { null, EventArgs.Empty });
			});
		// Waits for the code to finish once the box is answered; EndInvoke rethrows any exception
		// the code raised.
		app.Form.EndInvoke(r);
		return text;
	}

	ContactItem AddContact(string uin)
	{
		Click("AddContactMI");
		Enter(uin);
		// Null when the add was refused, since nothing was stored under that uin.
		return (ContactItem)ConfigParser.Instance.cList[uin];
	}

	/// <summary>Taps the contact, opening its group first (a hidden row takes no selection).</summary>
	void Select(ContactItem ci)
	{
		app.Run(delegate
		{
			if (ci.iface.group != null)
				ci.iface.group.Collapsed = false;
			app.Form.treeView.SelectedNode = ci.iface.node;
		});
	}

	[Fact]
	public void AddContactRefusesAUinThatIsNotANumber()
	{
		Click("AddContactMI");
		bool belowToolbar = false;
		// The box's parent must start at or below the toolbar's bottom edge, otherwise the toolbar
		// covers it.
		app.Run(delegate { belowToolbar = Field<TextBox>("cTextBox").Parent.Top >= app.Form.toolBar.Bottom; });
		Assert.True(belowToolbar, "the uin box is hidden under the toolbar");
		Assert.Equal("[sys]baduin", Answer(() => Enter("12ab"), DialogResult.OK));
		Assert.False(ConfigParser.Instance.cList.ContainsKey("12ab"));

		Enter("900001");
		ContactItem ci = (ContactItem)ConfigParser.Instance.cList["900001"];
		Assert.Equal("ICQ", ci.pID);
		// The node's Tag points back at its ContactItem, and a nonnegative index means the node is
		// in the tree.
		Assert.Same(ci, ci.iface.node.Tag);
		Assert.True(app.Form.treeView.Nodes.GetIndex(ci.iface.node) >= 0);
	}

	[Fact]
	public void CreateGroupMoveRenameAndDeleteAContact()
	{
		ContactItem ci = AddContact("900002");
		Click("CreateGroupMI");
		Enter("Team");
		MenuItem move = Field<MenuItem>("MoveToGroupMI");
		Select(ci);
		app.Run(delegate { move.MenuItems.Cast<MenuItem>().Single(m => m.Text == "Team").PerformClick(); });
		Assert.Equal("Team", ci.group);
		Assert.Equal("<b>Team</b>", ci.iface.group.Text);

		Select(ci);
		Click("RenameMI");
		Enter("Dave");
		Assert.Equal("Dave", ci.nickname);
		Assert.Equal("Dave", ci.iface.node.Text);

		// The group is renamed from its own node; the rename outlives a reload of the list.
		app.Run(delegate { app.Form.treeView.SelectedNode = ci.iface.group; });
		Click("RenameMI");
		Enter("Crew");
		// Reloading the list proves the new group name is stored on the contact, not only shown on
		// the node.
		app.Run(delegate { Field<ContactList>("cl").LoadList(ConfigParser.Instance.cList, app.Form.treeView, false, false); });
		Assert.Equal("Crew", ci.group);
		Assert.Equal("<b>Crew</b>", ci.iface.group.Text);
		Assert.Contains("Crew", move.MenuItems.Cast<MenuItem>().Select(m => m.Text));

		Select(ci);
		Assert.Equal("[dlg]deletecontact", Answer(() => Field<MenuItem>("DeleteMI").PerformClick(), DialogResult.Yes));
		Assert.False(ConfigParser.Instance.cList.ContainsKey("900002"));
		// GetIndex returns -1 for a node no longer in the tree.
		Assert.Equal(-1, app.Form.treeView.Nodes.GetIndex(ci.iface.node));
	}

	[Fact]
	public void CreateGroupsNextToGroupsLoadedFromTheContactsFile()
	{
		// A server group (4) and a group made here (tags count down from the top) read back at start.
		string cdb = Path.GetTempFileName();
		File.WriteAllText(cdb, "Mine;900005;Ann;4;0;5;ICQ;\r\nLocal;900006;Cid;18446744073709551610;0;0;ICQ;\r\n");
		ContactList cl = Field<ContactList>("cl");
		app.Run(delegate
		{
			cl.LoadContactsFromFile(cdb);
			cl.LoadList(ConfigParser.Instance.cList, app.Form.treeView, false, false);
		});
		File.Delete(cdb);
		for (int i = 0; i < 3; i++)
		{
			Click("CreateGroupMI");
			Enter("New" + i);
		}
		// Two groups come from the file (Mine and Local) and three are made here: 2 + 3 = 5.
		Assert.Equal(5, cl.glist.Count);

		// A name already in the list is refused.
		Click("CreateGroupMI");
		// The refusal leaves the count at 5; the next name, New3, makes it 6.
		Assert.Equal("exist", Answer(() => Enter("Mine"), DialogResult.OK));
		Enter("New3");
		Assert.Equal(6, cl.glist.Count);
	}

	[Fact]
	public void HideOfflineAndFilterByText()
	{
		ContactItem on = AddContact("900003"), off = AddContact("900004");
		app.Run(delegate
		{
			ConfigParser.Instance["interface_hideoffline"] = "False";
			on.status = dalreNorProtocolStatus.Online;
		});
		// With only 900003 online, hiding offline contacts hides 900004. The second click shows it
		// again.
		Click("menu_hideoffline");
		Assert.True(on.iface.node.Visible);
		Assert.False(off.iface.node.Visible);
		Click("menu_hideoffline");
		Assert.True(off.iface.node.Visible);

		app.Run(delegate
		{
			TextBox box = Field<TextBox>("FilterTextBox");
			box.Text = "0004";
			// The filter applies through the form's key-up handler on Return. "0004" matches
			// 900004 only.
			typeof(gsForm).GetMethod("FilterTB_KeyUp", Private).Invoke(app.Form, new object[] { box, new KeyEventArgs(Keys.Return) });
		});
		Assert.False(on.iface.node.Visible);
		Assert.True(off.iface.node.Visible);
	}

	[Fact]
	public void GroupsAndContactsKeepTheirPlaces()
	{
		// Groups in name order, each with its own contacts under it, and the contacts outside a
		// group after them.
		string cdb = Path.GetTempFileName();
		File.WriteAllText(cdb, "Alpha;900101;Zed;1;0;11;ICQ;\r\nBeta;900102;Amy;2;0;12;ICQ;\r\nAlpha;900103;Yan;1;0;13;ICQ;\r\nGamma;900104;Cat;3;0;14;ICQ;\r\nBeta;900105;Bob;2;0;15;ICQ;\r\n;900106;Top;0;0;16;ICQ;\r\n;900107;Zoe;0;0;17;ICQ;\r\n");
		fenlerenViewTree tree = app.Form.treeView;
		string order = null;
		app.Run(delegate
		{
			Field<ContactList>("cl").LoadContactsFromFile(cdb);
			Field<ContactList>("cl").LoadList(ConfigParser.Instance.cList, tree, false, false);
			order = string.Join(" ", Enumerable.Range(0, tree.Nodes.Count).Select(i => tree.Nodes[i].Text));
		});
		File.Delete(cdb);
		// Groups sort by name and contacts by nickname inside them (Yan before Zed, Amy before
		// Bob). The two contacts with an empty group come last.
		Assert.Equal("<b>Alpha</b> Yan Zed <b>Beta</b> Amy Bob <b>Gamma</b> Cat Top Zoe", order);

		// Filtered to "Top", the contact has a row of its own, and Space there (it has no group)
		// keeps it selected.
		fenlerenViewTreeNode top = ((ContactItem)ConfigParser.Instance.cList["900106"]).iface.node;
		app.Run(delegate
		{
			TextBox box = Field<TextBox>("FilterTextBox");
			box.Text = "Top";
			typeof(gsForm).GetMethod("FilterTB_KeyUp", Private).Invoke(app.Form, new object[] { box, new KeyEventArgs(Keys.Return) });
			tree.SelectedNode = top;
			// Space reaches the tree through Control's protected OnKeyUp, as a key release would.
			typeof(Control).GetMethod("OnKeyUp", Private).Invoke(tree, new object[] { new KeyEventArgs(Keys.Space) });
		});
		// A positive HOffset on the node's last block closes the row, so Top is not laid out on
		// the same row as a filtered-out contact.
		Assert.True(top.blocks[top.blocks.Count - 1].HOffset > 0, "the row is shared with a hidden contact");
		Assert.Same(top, tree.SelectedNode);
	}

	/// <summary>Logs the program's ICQ client in to a local server as uin by the status menu.</summary>
	void LogIn(string uin, dalreNorProtocolStatus status)
	{
		// The accounts file is found three directories above the test assembly. Port 0 lets the
		// server pick a port, which is then read from srv.Endpoint.
		srv = new Server(Accounts.Load(Path.Combine(Path.GetDirectoryName(typeof(ContactListJobTests).Assembly.Location), "..", "..", "..", "stubs", "icqserver", "accounts.txt")), 0);
		srv.Log = TextWriter.Null;
		srv.Start();
		icqClient ic = Icq.ic;
		ic.loginServer = "127.0.0.1";
		ic.loginPort = srv.Endpoint.Port.ToString();
		ic.loginUIN = uin;
		// The password is "pass" plus the uin from its sixth character: "100001" gives "pass1".
		ic.loginPass = "pass" + uin.Substring(5);
		ic.settings_disablesrvlist = false;
		// The server-side list is switched on so the server's groups arrive. Auto-reconnect is off
		// so a dropped link fails the login wait instead of retrying.
		ic.settings_autoReconnect = false;
		Status(status);
		Assert.True(ProgramFixture.WaitFor(() => ic.isOnline), "no login");
	}

	void Status(dalreNorProtocolStatus s)
	{
		ToolBarButton icq = app.Form.toolBar.Buttons.Cast<gsToolBarButton>().First(b => b.FunctionName == "ICQ");
		// Changes status as a user does, through the ICQ toolbar button's drop-down, clicking the
		// first item whose SCode matches.
		app.Run(delegate { ((Menu)icq.DropDownMenu).MenuItems.OfType<GSMenuItem>().First(m => m.SCode == s).PerformClick(); });
	}

	[Fact]
	public void SaveToServerAndDeleteFromServer()
	{
		// A fresh install: no contacts, so no group to move to until the server's list arrives.
		app.Run(delegate { lock (list.SyncRoot) list.Clear(); Field<ContactList>("cl").ClearList(); Field<ContactList>("cl").CreateMoveToGroupMenu(Field<MenuItem>("MoveToGroupMI")); });
		LogIn("100001", dalreNorProtocolStatus.Online);
		Assert.True(ProgramFixture.WaitFor(() => Field<MenuItem>("MoveToGroupMI").MenuItems.Cast<MenuItem>().Any(m => m.Text == "Friends")), "the server's group is not in the move-to-group menu");
		ContactItem carol = AddContact("100003");
		Click("CreateGroupMI");
		Enter("Club");
		Select(carol);
		app.Run(delegate { Field<MenuItem>("MoveToGroupMI").MenuItems.Cast<MenuItem>().Single(m => m.Text == "Club").PerformClick(); });

		Select(carol);
		Click("SaveToSrvMI");
		// A nonzero ID means the server accepted the item.
		Assert.True(ProgramFixture.WaitFor(() => carol.ID != 0), "not saved to the server");
		Assert.Equal("Club", carol.group);
		// The group's tag must be a server id between 1 and 0x7FFF.
		Assert.True(carol.grouptag > 0 && carol.grouptag < 0x8000, "no server group id");

		// Saved again, and moved to Friends and saved: she stays on the server once, in her group.
		List<SsiItem> items = srv.Accounts.Find("100001").Items;
		foreach (string g in new string[] { "Club", "Friends" })
		{
			Select(carol);
			app.Run(delegate { Field<MenuItem>("MoveToGroupMI").MenuItems.Cast<MenuItem>().Single(m => m.Text == g).PerformClick(); });
			Select(carol);
			Click("SaveToSrvMI");
			// On the first pass Carol is already saved in Club, so the wait could pass before the
			// new save arrives. The pause lets it reach the server first.
			Thread.Sleep(500);
			// The item must appear exactly once, under the group id the client now holds.
			Assert.True(ProgramFixture.WaitFor(() => carol.group == g && items.Count(i => i.Name == "100003") == 1 && items.Single(i => i.Name == "100003").Gid == (int)carol.grouptag), "saved twice or in the wrong group: " + g);
		}
		SsiItem club = items.Single(i => i.Type == 1 && i.Name == "Club");
		Assert.Equal(new byte[] { 0, 0xC8, 0, 0 }, club.Tlvs);

		Select(carol);
		Click("DelFromServerMI");
		Assert.True(ProgramFixture.WaitFor(() => carol.ID == 0), "not deleted from the server");
		// Deleting from the server keeps the contact in the local list.
		Assert.True(ConfigParser.Instance.cList.ContainsKey("100003"));
	}

	[Fact]
	public void InvisibleUserIsSeenOnlyFromItsVisibleList()
	{
		lock (ConfigParser.Instance.cList.SyncRoot)
			ConfigParser.Instance.cList["100002"] = new ContactItem { uin = "100002", nickname = "bob", status = dalreNorProtocolStatus.Offline };
		LogIn("100002", dalreNorProtocolStatus.Invisible);
		// A second client signs in as 100001 to watch how 100002's status looks from outside.
		IcqPeer alice = new IcqPeer(srv.Endpoint.Port, "100001", "pass1", false, false).Login();
		try
		{
			ContactItem a = AddContact("100001");
			Select(a);
			Click("ViewInInvisMI");
			Assert.True(a.invList);
			// Setting Invisible again sends the status with the changed visible list.
			Status(dalreNorProtocolStatus.Invisible);
			alice.Wait<ContactItem>(c => c.uin == "100002" && c.status == dalreNorProtocolStatus.Invisible);

			// Clears what alice has seen, so the earlier Invisible status cannot satisfy the next
			// wait.
			alice.Clear();
			Select(a);
			Click("ViewInInvisMI");
			Assert.False(a.invList);
			Status(dalreNorProtocolStatus.Invisible);
			alice.Wait<ContactItem>(c => c.uin == "100002" && c.status == dalreNorProtocolStatus.Offline);
		}
		finally
		{
			// Alice is disconnected even when an assertion fails, so the server can stop in
			// Dispose.
			alice.C.SrvDisconnect(true);
		}
	}
}
