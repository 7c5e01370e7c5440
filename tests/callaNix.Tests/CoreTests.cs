using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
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

/// <summary>A tab header panel whose protected tap and paint handlers the tests can call.</summary>
class TapTabs : fenlerenTabPanelEx
{
	public void Paint()
	{
		using (Bitmap b = new Bitmap(Width, Height))
		using (Graphics g = Graphics.FromImage(b))
			OnPaint(new PaintEventArgs(g, new Rectangle(0, 0, Width, Height)));
	}

	public void Tap(int x)
	{
		OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, 2, 0));
		OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, 2, 0));
	}
}

/// <summary>A view whose protected input and paint handlers, scroll bar and buffer the tests reach.</summary>
class TapView : fenlerenView
{
	public TapView(Rectangle size) : base(size, true) { }

	public VScrollBar Bar { get { return vs; } }
	public Bitmap Buffer { get { return bmp_buffer; } }

	public void Paint()
	{
		using (Bitmap b = new Bitmap(Width, Height))
		using (Graphics g = Graphics.FromImage(b))
			OnPaint(new PaintEventArgs(g, new Rectangle(0, 0, Width, Height)));
	}

	public void Press(int x, int y)
	{
		OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
	}

	public void Tap(int x, int y)
	{
		Press(x, y);
		OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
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
	public void TabIconsAreCutFromTheStripWhateverIsSetFirst()
	{
		// A 64x32 strip of 16-pixel icons: four a row, icon 6 at (32,16); with the default size
		// kept, and after a wider strip replaces it (eight a row, icon 6 at (96,0)).
		fenlerenBitmap icons = new fenlerenBitmap();
		icons.ImageData = new Bitmap(64, 32);
		Assert.Equal(8, icons.Count);
		Assert.Equal(new Rectangle(32, 16, 16, 16), icons.GetRectByIndex(6));
		icons.ImageSize = 16;
		icons.ImageData = new Bitmap(128, 32);
		Assert.Equal(16, icons.Count);
		Assert.Equal(new Rectangle(96, 0, 16, 16), icons.GetRectByIndex(6));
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
	public void SettingsGroupsByTranslatedCaptionAndEditorsSitOnTheirRowsAndCloseOneAnother()
	{
		string lang = Path.GetTempFileName();
		string device = Global.RunningDevice;
		Hashtable langData = (Hashtable)typeof(ConfigParser).GetField("lang_data", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ConfigParser.Instance);
		try
		{
			program.Run(delegate
			{
				File.WriteAllText(lang, "coretest_grp=Core test group\r\n", Encoding.Unicode);
				ConfigParser.Instance.LoadLangDataFile(lang);
				TapSettings t = new TapSettings();
				t.AddSettingsNode(new string[] { "coretest_grp|coretest_a|a|30|2|one", "coretest_grp|coretest_b|b|30|2|two" });
				Assert.Equal(3, t.Nodes.Count);
				t.Nodes.FindByCaption("Core test group", true).Collapsed = false;
				t.ForceRefreshItems();
				t.Paint();

				// The tree stands right of its parent's edge; the editor is its child, so it lies
				// over the row's block in the tree's own coordinates.
				t.Left = 30;
				Global.RunningDevice = "MSP";
				fenlerenViewTreeSettingsData a = t.Row("coretest_a"), b = t.Row("coretest_b");
				t.Tap(a.control_block);
				TextBox tb = t.Controls.OfType<TextBox>().Single();
				Assert.Equal(a.control_block.ClientRectangle.X, tb.Left);

				// On MSP devices leaving the editor does not close it; opening the next one does,
				// and keeps its text.
				tb.Text = "uno";
				t.Tap(b.control_block);
				Assert.Equal("uno", a.selected_value);
				Assert.Equal("two", t.Controls.OfType<TextBox>().Single().Text);
			});
		}
		finally
		{
			Global.RunningDevice = device;
			langData.Remove("coretest_grp");
			File.Delete(lang);
		}
	}

	[Fact]
	public void TabsMeasureSelectRemoveAndTakeTapsWithoutTabsOrHandlers()
	{
		program.Run(delegate
		{
			// Items measure before they have a width, and before their text is set.
			fenlerenTabItem item = new fenlerenTabItem();
			item.Text = "abc";
			Assert.True(item.Width > 0);
			item = new fenlerenTabItem("abc", 25);
			item.ImageIndex = -1;
			Assert.Equal(" abc  ", item.gText);

			// A header panel with no tabs paints and takes a tap; with tabs and no handler a tap
			// selects.
			TapTabs panel = new TapTabs();
			panel.Size = new Size(200, 25);
			panel.Paint();
			panel.Tap(5);
			fenlerenTabItem one = new fenlerenTabItem("one", 25), two = new fenlerenTabItem("two", 25);
			one.Width = two.Width = 50;
			two.LCoord = new Point(50, 0);
			panel.Add(one);
			panel.Add(two);
			panel.Tap(60);
			Assert.Same(two, panel.selected);

			// A release on an empty strip; removing the first tab selects the next, whose text the
			// strip reads once its memo box has closed.
			fenlerenTab tab = new fenlerenTab();
			tab.Size = new Size(240, 100);
			fenlerenTabPanelEx strip = tab.Controls.OfType<fenlerenTabAutoScrollPanel>().Single().contents;
			typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(strip, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 2, 0) });
			one = tab.AddItem("one", Color.White);
			two = tab.AddItem("two", Color.White);
			tab.RemoveItem(0);
			Assert.Same(two, tab.Selected);
			Assert.DoesNotContain(one.tabsheet, tab.Controls.Cast<Control>());
			Assert.Contains(two.tabsheet, tab.Controls.Cast<Control>());
			two.AsMemo();
			TextBox memo = strip.Controls.OfType<TextBox>().Single();
			typeof(Control).GetMethod("OnLostFocus", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(memo, new object[] { EventArgs.Empty });
			Assert.Equal("two", tab.Text);
		});
	}

	[Fact]
	public void HoldOpensThePopupMenu()
	{
		TapView v = null;
		int popups = 0;
		program.Run(delegate
		{
			v = new TapView(new Rectangle(0, 0, 240, 320));
			v.OnPopupMenu += delegate { popups++; };
			v.Press(10, 10);
		});
		Assert.True(ProgramFixture.WaitFor(() => popups == 1), "no popup menu after a held press");
		program.Run(delegate { v.Dispose(); });
	}

	[Fact]
	public void AnimationTurnsOnAndOff()
	{
		program.Run(delegate
		{
			TapView v = new TapView(new Rectangle(0, 0, 240, 320));
			v.AnimationEnabled = false;
			Assert.False(v.AnimationEnabled);
			v.AnimationEnabled = true;
			v.AnimationEnabled = true;
			Assert.True(v.AnimationEnabled);
			v.AnimationEnabled = false;
			Assert.False(v.AnimationEnabled);
			v.Dispose();
		});
	}

	[Fact]
	public void SmileyCodesWithSpacesAreJoinedAtTheStartOfTheText()
	{
		Assert.Equal("*IN_LOVE* hi", new ImageResolver().ReplaceSmileys("*IN LOVE* hi"));
	}

	[Fact]
	public void PaintFindsBlocksAfterScrollingAndWhenMany()
	{
		program.Run(delegate
		{
			// Scrolled down, and back to the top, a tap reports the id of the block it hits.
			TapView v = new TapView(new Rectangle(0, 0, 240, 100));
			for (int i = 0; i < 30; i++)
				v.AddItem("line " + i, 0, Color.Black, Color.White);
			int id = -2;
			fenlerenViewBlock hit = null;
			v.BlockClick += delegate(object s, fenlerenViewClickData e) { id = e.BlockID; hit = e.block; };
			foreach (int line in new int[] { 5, 0 })
			{
				v.Bar.Value = line;
				v.Paint();
				v.Tap(10, 5);
				Assert.Same(v.blocks[id], hit);
			}

			// A screen of 600 small blocks is painted whole.
			TapView many = new TapView(new Rectangle(0, 0, 240, 320));
			for (int i = 0; i < 600; i++)
				many.blocks.Add(new fenlerenViewBlock { Type = fenlerenViewBlockType.Custom, Text = "", ClientRectangle = new Rectangle(i % 30 * 8, 0, 8, 8), HOffset = i % 30 == 29 ? 8 : 0 });
			many.Paint();
			Assert.True(many.IsPaintedBlock(many.blocks[599]));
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
	public void ScrollBarWidthKeepsThePlace()
	{
		program.Run(delegate
		{
			TapView v = new TapView(new Rectangle(10, 20, 200, 300));
			v.ScrollBarWidth = 20;
			Assert.Equal(new Rectangle(10, 20, 200, 300), v.Bounds);
		});
	}

	static void MakeUnsizedView()
	{
		new fenlerenView();
	}

	[Fact]
	public void ViewIsFreedByDisposeNotByItsFinalizer()
	{
		// A view never sized has no buffers; its finalizer must not touch them.
		program.Run(MakeUnsizedView);
		GC.Collect();
		GC.WaitForPendingFinalizers();
		program.Run(delegate
		{
			TapView v = new TapView(new Rectangle(0, 0, 240, 320));
			v.Dispose();
			Assert.Throws<ArgumentException>(() => v.Buffer.Width);
		});
	}

	[Fact]
	public void TreeChildStaysUnderItsParent()
	{
		program.Run(delegate
		{
			fenlerenViewTree t = new fenlerenViewTree(new Rectangle(0, 0, 240, 320), 16);
			t.Images = new Bitmap(256, 16);
			fenlerenViewTreeNode g1 = new fenlerenViewTreeNode { Text = "G1", IsGroup = true }, g2 = new fenlerenViewTreeNode { Text = "G2", IsGroup = true };
			fenlerenViewTreeNode a = new fenlerenViewTreeNode { Text = "A" }, b = new fenlerenViewTreeNode { Text = "B" }, c = new fenlerenViewTreeNode { Text = "C" }, z = new fenlerenViewTreeNode { Text = "Z" };
			t.Nodes.Add(g1);
			g1.Add(a);
			g1.Add(b);
			t.Nodes.Add(g2);
			g2.Add(c);
			// A node made ready before it is added: its image set, then a child of A, which has a
			// sibling after it.
			z.ThirdImageIndex = 3;
			a.Add(z);
			Assert.Equal(t.Nodes.GetIndex(a) + 1, t.Nodes.GetIndex(z));
			Assert.Equal(1, a.VisibleChildCount);
			Assert.Equal(0, b.VisibleChildCount);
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
