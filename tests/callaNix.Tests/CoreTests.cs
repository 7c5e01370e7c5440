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

/// <summary>A grid whose protected key and paint handlers the tests can call; it records the cell
/// that Return reaches.</summary>
class TapGrid : ExtControls.DrawGrid
{
	public int ClickedCol = -1, ClickedRow = -1;

	public int[] Widths { get { return colWidths; } }

	public void Key(Keys k)
	{
		OnKeyDown(new KeyEventArgs(k));
	}

	public Bitmap Paint()
	{
		Bitmap b = new Bitmap(Width, Height);
		using (Graphics g = Graphics.FromImage(b))
			OnPaint(new PaintEventArgs(g, new Rectangle(0, 0, Width, Height)));
		return b;
	}

	protected override void cellClicked(int col, int row, int x, int y)
	{
		ClickedCol = col;
		ClickedRow = row;
	}
}

/// <summary>A chat view whose protected mouse handlers the tests can call.</summary>
class TapChat : ExtControls.ChatControl
{
	public void Drag(int x1, int y1, int x2, int y2)
	{
		OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x1, y1, 0));
		OnMouseMove(new MouseEventArgs(MouseButtons.Left, 1, x2, y2, 0));
		OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x2, y2, 0));
	}

	/// <summary>The middle of message i, in view coordinates while unscrolled.</summary>
	public int Middle(int i)
	{
		Func<string, int[]> coords = name => (int[])typeof(ExtControls.ChatControl).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
		return (coords("coords1")[i] + coords("coords2")[i]) / 2;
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
	public void GridKeepsItsScrollBarsCursorAndLinesRight()
	{
		program.Run(delegate
		{
			TapGrid g = new TapGrid();
			g.DefaultColWidth = 30;
			g.Widths[1] = 150;
			ScrollBar v = null, h = null;
			foreach (Control c in g.Controls)
				if (c is VScrollBar) v = (ScrollBar)c; else if (c is HScrollBar) h = (ScrollBar)c;
			// Made at zero size and then sized: a page is the rows (of 20 and a line) and columns
			// (20, 150 and part of a 30) that fill what the other bar leaves, the last partly.
			g.Size = new Size(200, 120);
			Assert.Equal(new[] { (120 - h.Height) / 21 + 1, 3 }, new[] { v.LargeChange, h.LargeChange });

			// The cursor on row 10 and column 4 stays on the last row and column when the grid shrinks.
			for (int i = 0; i < 10; i++)
				g.Key(Keys.Down);
			for (int i = 0; i < 4; i++)
				g.Key(Keys.Right);
			g.RowCount = 4;
			g.ColCount = 3;
			g.Key(Keys.Return);
			Assert.Equal(new[] { 2, 3 }, new[] { g.ClickedCol, g.ClickedRow });

			// Scrolled right to the end, with room left after the last column: a page is the
			// columns that fill the width from the last one (30, 30, 30 and part of the 150).
			g.ColCount = 5;
			h.Value = 0;
			h.Value = 3;
			Assert.Equal(4, h.LargeChange);

			// With the lines off, none is drawn over the cells' last pixel row.
			g.ShowGridLines = false;
			using (Bitmap b = g.Paint())
				Assert.Equal(Color.White.ToArgb(), b.GetPixel(40, 19).ToArgb());

			// A tree sized, and so painted, before its rows are built draws the rows it has.
			ExtControls.PropertyTree tree = new ExtControls.PropertyTree();
			tree.Size = new Size(200, 120);
			using (Bitmap b = new Bitmap(200, 120))
			using (Graphics gr = Graphics.FromImage(b))
				typeof(Control).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tree, new object[] { new PaintEventArgs(gr, new Rectangle(0, 0, 200, 120)) });
		});
	}

	[Fact]
	public void ChatViewHasNoCurrentMessagePastItsEnd()
	{
		program.Run(delegate
		{
			TapChat c = new TapChat();
			c.Bounds = new Rectangle(0, 0, 240, 200);
			c.SelectionType = ExtControls.ChatSelectType.Message;
			// A fresh view has no message to copy.
			Assert.Null(c.GetSelectedText());

			// Deleting the last message while it is current, or while a text selection reaches it.
			foreach (ExtControls.ChatSelectType mode in new[] { ExtControls.ChatSelectType.Message, ExtControls.ChatSelectType.Text })
			{
				c.Clear();
				c.SelectionType = mode;
				c.AddMessage(ExtControls.ChatMessageType.Incoming, null, null, "one", false, false);
				c.AddMessage(ExtControls.ChatMessageType.Outgoing, null, null, "two", false, false);
				c.CurrentIndex = 1;
				if (mode == ExtControls.ChatSelectType.Text)
					c.Drag(1, c.Middle(0), 200, c.Middle(1));
				c.DeleteMessage(1);
				Assert.StartsWith("one", c.GetSelectedText());
			}
		});
	}

	[Fact]
	public void ColorSelectorTakesAnOffsetThatIsNoNumberAsZero()
	{
		program.Run(delegate
		{
			ExtControls.ColorSelector cs = new ExtControls.ColorSelector();
			Func<string, object> field = name => typeof(ExtControls.ColorSelector).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cs);
			Form form = (Form)field("form");
			// The user types a word into the offset box, looks at the sample and taps Ok.
			form.Shown += delegate
			{
				((ComboBox)field("cbxGamma")).Text = "abc";
				form.Refresh();
				((MenuItem)field("miOk")).PerformClick();
			};
			Color color = Color.Red;
			Assert.True(cs.Execute(ref color));
			Assert.Equal(Color.Red.ToArgb(), color.ToArgb());
		});
	}
}
