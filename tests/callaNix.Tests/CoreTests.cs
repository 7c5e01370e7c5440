using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using dalreNor.Plugins.Chat;
using ExtControls;
using Xunit;

/// <summary>A settings tree whose protected input and paint handlers the tests can call.</summary>
class TapSettings : fenlerenViewTreeSettings
{
	public TapSettings() : base(new Rectangle(0, 0, 240, 320), 16)
	{
		Images = new Bitmap(256, 16);
	}

	public void Paint()
	{
		using (Bitmap b = new Bitmap(240, 320))
		using (Graphics g = Graphics.FromImage(b))
			OnPaint(new PaintEventArgs(g, new Rectangle(0, 0, 240, 320)));
	}

	public void Tap(int x, int y)
	{
		OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
		OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
	}

	public void Tap(fenlerenViewBlock bl)
	{
		Tap(bl.ClientRectangle.X + 2, bl.AbsTop + 2);
	}

	public void Key(Keys k)
	{
		OnKeyUp(new KeyEventArgs(k));
	}

	public fenlerenViewTreeSettingsData Row(string key)
	{
		for (int i = 0; i < Nodes.Count; i++)
		{
			fenlerenViewTreeSettingsData dt = Nodes[i].Tag as fenlerenViewTreeSettingsData;
			if (dt != null && dt.value[1] == key)
				return dt;
		}
		return null;
	}
}

[Collection("Program")]
public class CoreTests
{
	private ProgramFixture program;

	public CoreTests(ProgramFixture program)
	{
		this.program = program;
	}

	[Fact]
	public void ContactListLoadsGroupsFromFileAndMovesAContact()
	{
		string file = Path.GetTempFileName();
		File.WriteAllText(file, "Friends;111;Alice;1\r\nFriends;222;Bob;1\r\nWork;333;Carol;2\r\n");
		System.Collections.Hashtable saved = ConfigParser.Instance.cList;
		program.Run(delegate
		{
			try
			{
				ContactList cl = new ContactList();
				cl.LoadContactsFromFile(file);
				TapSettings tree = new TapSettings();
				cl.LoadList(ConfigParser.Instance.cList, tree, false, false);
				Assert.Equal(2, cl.glist.Count);

				MenuItem move = new MenuItem();
				cl.CreateMoveToGroupMenu(move);
				GSMenuItem work = null;
				foreach (GSMenuItem mi in move.MenuItems)
					if (mi.Text == "Work")
						work = mi;
				Assert.Equal(2UL, work.Tag);

				ContactItem alice = (ContactItem)ConfigParser.Instance.cList["111"];
				alice.iface.group.Collapsed = false;
				tree.SelectedNode = alice.iface.node;
				work.PerformClick();
				Assert.Equal(2UL, alice.grouptag);
				Assert.Equal("Work", alice.group);
				Assert.Same(alice.iface.group, alice.iface.node.parent);
				Assert.Equal("<b>Work</b>", alice.iface.group.Text);
			}
			finally
			{
				ConfigParser.Instance.cList = saved;
				File.Delete(file);
			}
		});
	}

	[Fact]
	public void DoubleTapWithinDoubleClickTimeOpens()
	{
		program.Run(delegate
		{
			TapSettings tree = new TapSettings();
			int opened = 0;
			tree.OnDoubleClick += delegate { opened++; };
			tree.Tap(10, 10);
			Thread.Sleep(100);
			tree.Tap(10, 10);
			Assert.Equal(1, opened);
			Thread.Sleep(OpenNETCF.Windows.Forms.SystemInformationEx.DoubleClickTime + 100);
			tree.Tap(10, 10);
			Assert.Equal(1, opened);
		});
	}

	[Fact]
	public void SettingsRowsLayOutAndEdit()
	{
		program.Run(delegate
		{
			ConfigParser.Instance["coretest_cb"] = "True";
			ConfigParser.Instance["coretest_pw"] = "secret";
			ConfigParser.Instance["coretest_proxy"] = "socks5";
			TapSettings t = new TapSettings();
			t.AddSettingsNode(new string[] {
				"coretest|coretest_cb|cb|10|1|False",
				"coretest|coretest_pw|pw|30|5|",
				"coretest|coretest_proxy|proxy|30|3|socks5|socks5|http",
				"coretest||note|1|0|" });
			t.Nodes.FindByCaption("coretest", true).Collapsed = false;
			t.ForceRefreshItems();
			t.Paint();

			fenlerenViewTreeSettingsData cb = t.Row("coretest_cb"), pw = t.Row("coretest_pw"), proxy = t.Row("coretest_proxy");
			Assert.Equal(fenlerenViewBlockType.Image, cb.control_block.Type);
			Assert.Equal(16 * 14, cb.control_block.ImageRectangle.X);
			Assert.Same(pw.control_block, pw.node.blocks[pw.node.blocks.Count - 1]);
			Assert.Equal("******", pw.control_block.Text);
			Assert.Same(proxy.control_block, proxy.node.blocks[proxy.node.blocks.Count - 1]);
			Assert.Equal("socks5", proxy.node.blocks[proxy.node.blocks.Count - 2].Text);

			t.Tap(cb.control_block);
			Assert.Equal("False", cb.selected_value);
			Assert.Equal(16 * 15, cb.control_block.ImageRectangle.X);

			// The password editor starts from the password, not from its mask, and the row shows
			// the new mask once it closes.
			t.Tap(pw.control_block);
			TextBox tb = null;
			foreach (Control c in t.Controls)
				if (c is TextBox)
					tb = (TextBox)c;
			Assert.Equal("secret", tb.Text);
			tb.Text = "hunter2";
			typeof(Control).GetMethod("OnLostFocus", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tb, new object[] { EventArgs.Empty });
			Assert.Equal("hunter2", pw.selected_value);
			Assert.Equal("*******", pw.control_block.Text);

			// Enter on a row without a control opens nothing.
			int controls = t.Controls.Count;
			t.SelectedNode = t.Row("").node;
			t.Key(Keys.Enter);
			Assert.Equal(controls, t.Controls.Count);
		});
	}

	[Fact]
	public void NewChatOptionsTreeTakesPresetsAndEditsAndWritesTheConfig()
	{
		program.Run(delegate
		{
			ConfigParser.Instance["newchat_font_size"] = "9";
			ConfigParser.Instance["newchat_show_nick"] = "False";
			ChatPlugin plugin = (ChatPlugin)Global.Plugins._plugins[typeof(ChatPlugin).FullName];
			fenlerenTab tab = new fenlerenTab();
			tab.Size = new Size(240, 320);
			plugin.StartConfig(tab);
			PropertyTree tree = null;
			ComboBox preset = null;
			foreach (Control c in tab.GetItem(0).tabsheet.Controls)
			{
				if (c is PropertyTree) tree = (PropertyTree)c;
				if (c is ComboBox) preset = (ComboBox)c;
			}
			preset.SelectedIndex = 2; // "Hacker :-)"
			plugin.ReadConfig();
			Assert.Equal(Utils.ColorToString(Color.LightGreen), ConfigParser.Instance["newchat_text_color2"]);
			Assert.Equal("False", ConfigParser.Instance["newchat_use_smiles"]);
			Assert.Equal("True", ConfigParser.Instance["newchat_show_nick"]);
			plugin.CloseConfig();
		});
	}

	[Fact]
	public void SoundMenuItemSetsTheSetting()
	{
		program.Run(delegate
		{
			ConfigParser.Instance["interface_disable_all_sound"] = "False";
			GSMenuItem sounds = null;
			foreach (ToolBarButton b in program.Form.toolBar.Buttons)
				if (((gsToolBarButton)b).FunctionName == "INTF_SETTINGS")
					foreach (MenuItem mi in b.DropDownMenu.MenuItems)
						if (mi.Text == ConfigParser.Instance.GetLangValue("[plug.ntfcontrol]menutext"))
							sounds = (GSMenuItem)mi.MenuItems[1];
			sounds.Checked = false;
			sounds.PerformClick();
			Assert.Equal("True", ConfigParser.Instance["interface_disable_all_sound"]);
			sounds.PerformClick();
			Assert.Equal("False", ConfigParser.Instance["interface_disable_all_sound"]);
		});
	}
}
