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
}
