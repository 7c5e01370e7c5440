using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using dalreNor.Core;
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

	// Lays out the values in a template of the given width on a thread of its own, so that a layout
	// that never ends fails the test instead of hanging it.
	static Exception Layout(fenlerenViewTemplate t, int width, params object[] values)
	{
		Exception error = null;
		ImgsViewBlockCollection blocks = new fenlerenViewBlockCollection();
		fenlerenViewTemplateCollection templates = new fenlerenViewTemplateCollection();
		fenlerenViewFontCollection fonts = new fenlerenViewFontCollection();
		t.Width = width;
		Thread th = new Thread(() => { try { t.CalcModule(values, ref blocks, ref templates, ref fonts); } catch (Exception e) { error = e; } });
		th.Start();
		if (th.Join(10000))
			return error;
		th.Abort();
		return new TimeoutException("the layout never ends");
	}

	[Fact]
	public void RowsAndMessagesLayOutInAViewNarrowerThanACharacter()
	{
		// A contact row with its indent, in a column with no room, and with a little room.
		Assert.Null(Layout(new fenlerenViewTemplateColumn(), 0, 2, "bob"));
		Assert.Null(Layout(new fenlerenViewTemplateColumn(), 4, 2, "bob"));
		// A chat message: each letter goes on a line of its own.
		Assert.Null(Layout(new fenlerenViewTemplateStringSmileys(), 5, "hello a"));
	}

	[Fact]
	public void ADisposedTemplateLeavesTheFontsItSharesWithTheView()
	{
		ImgsViewBlockCollection blocks = new fenlerenViewBlockCollection();
		fenlerenViewTemplateCollection templates = new fenlerenViewTemplateCollection();
		fenlerenViewFontCollection fonts = new fenlerenViewFontCollection();
		fenlerenViewTemplateString first = new fenlerenViewTemplateString(), second = new fenlerenViewTemplateString();
		first.Width = second.Width = 100;
		first.CalcModule(new object[] { "one" }, ref blocks, ref templates, ref fonts);
		first.Dispose();
		second.CalcModule(new object[] { "two" }, ref blocks, ref templates, ref fonts);
		Assert.Equal("two ", blocks[1].Text);
		Assert.Equal(FontStyle.Regular, fonts[blocks[1].Font].Style);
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
}
