/*
 * Hosts a horizontal strip of tab items along the bottom of the parent control and scrolls it
 * sideways with a bar when it is wider than the panel. Add places each item at the strip's current
 * right end, widens the strip, docks the panel to the parent's bottom edge and resets the bar's
 * range. CheckScrollBars then shows or hides the bar and sizes it from the first item. Moving the
 * bar shifts the strip left by the bar's value, and painting draws a line along the strip's top
 * edge.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace dalreNor.Controls
{
	public class fenlerenTabAutoScrollPanel : System.Windows.Forms.Panel
	{	
		/// <summary>
		/// Strip holding the items side by side; its width is the sum of the added item widths, and
		/// its Left goes negative as the bar moves.
		/// </summary>
		public fenlerenTabPanelEx contents;
		/// <summary>
		/// A horizontal bar despite the name; its Value is how many pixels the strip is shifted
		/// left.
		/// </summary>
		public HScrollBar vs;
		private int inset;
		private bool enableVScrolling = true;

		public fenlerenTabAutoScrollPanel()
		{
			this.vs = new HScrollBar();
			this.vs.Parent = this;
			this.vs.Width = 10;
			this.vs.Visible = false;
			this.vs.ValueChanged += new EventHandler(scrollbar_ValueChanged);
			this.vs.Minimum=0;
			this.vs.Maximum=0;

			this.contents = new fenlerenTabPanelEx();
			this.contents.Parent = this;
			this.contents.Bounds = new Rectangle(0,0,0,200);
		}

		protected override void Dispose( bool disposing )
		{
			try
			{
				// Disposes the bar and the strip before the base; any exception raised during
				// disposal is swallowed.
				vs.Dispose();
				contents.Dispose();
				base.Dispose( disposing );
			}
			catch
			{

			}		
		}

		public bool EnableVScrolling 
		{
			get 
			{
				return enableVScrolling;
			}
			set 
			{
				enableVScrolling = value;
			}
		}

		public int Inset
		{
			get 
			{
				return inset;
			}
			set 
			{
				inset = value;
			}
		}

		public void CheckScrollBars() 
		{
            int barHeight, _tabWidth;
            if ((Parent != null) && Parent.Visible) 
			{
				if(enableVScrolling) 
				{
					if(contents.Size.Width > ClientSize.Width) 
					{
						// The bar is shown only when it was hidden, so the extra 50 added to
						// Maximum is applied once per showing.
						if(!vs.Visible) 
						{
							vs.Visible = true;
							vs.Maximum += 50;
							UpdateSize();
							UpdateItems();
						}
					}
					else 
					{
						// Equal widths leave the bar as it is; only a strictly narrower strip
						// hides it and returns the strip to x=0.
						if(contents.Size.Width < ClientSize.Width) 
						{
							vs.Visible = false;
							contents.Left = 0;
							UpdateSize();
							UpdateItems();
						}
					}
				} 
			}
			else if ((Parent != null) &&  !Parent.Visible && enableVScrolling) 
			{
				// With the parent hidden, visibility is set either way and Maximum is not
				// adjusted.
				if(contents.Size.Width > ClientSize.Width) 
				{
					vs.Visible = true;
					UpdateSize();
					UpdateItems();
				}
				else 
				{
					vs.Visible = false;
					UpdateSize();
					UpdateItems();
				}
			}
			barHeight = 0;
			if(contents.collection.Count > 0) 
			{
				// Bar height is two thirds of the first item's height, so a 30-pixel item gives
				// 20; with no items it is 10.
				barHeight = (int)(((fenlerenTabItem)contents.collection[0]).Height/1.5);
				_tabWidth = (int)(((fenlerenTabItem)contents.collection[0]).Width / 1.5);
			}
			else 
			{
				barHeight = 10;
			}
            int c = 1;
            if (dalreNor.Core.ConfigParser.Instance.settings_vgamode)
                c = 2;

            // The bar is 43 pixels wide, or 86 in VGA mode, pinned to the right edge and starting
            // half its own height below the strip's top.
            vs.Bounds = new Rectangle(ClientSize.Width - 43*c, contents.Top + barHeight/2, 43*c ,barHeight);
		}

		/// <summary>
		/// Needs Parent set, because it reads Parent.Width and Parent.Height. With items 40 and 60
		/// wide, the second is placed at x=40 and the strip becomes 100 wide.
		/// </summary>
		public void Add(fenlerenTabItem c) 
		{
			c.LCoord = new Point(contents.Size.Width,0);
			contents.Size = new Size(contents.Size.Width+c.Size.Width,contents.Size.Height);

			this.Height = c.Height;
			this.Width  = this.Parent.Width;
			contents.Height =c.Height;
			this.Location = new Point(0, this.Parent.Height-c.Height);
			contents.Location = new Point(0,0);
			// Maximum follows the strip width minus one, plus 65 extra while the bar is already
			// showing.
			vs.Maximum = contents.Size.Width-1;
			if(vs.Visible) 
			{
				vs.Maximum += 65;
			}
			contents.Add(c);
			this.Invalidate();
			CheckScrollBars();
		}

		protected void UpdateSize() 
		{
			// Setting Value to zero raises ValueChanged when it was nonzero, which moves the strip
			// back to x=0.
			vs.Value = 0;
			if(!EnableVScrolling) 
			{
				contents.Width = ClientSize.Width;
			}
		}

		public void UpdateItems() 
		{
		}

		protected override void OnResize(EventArgs e) 
		{
			base.OnResize(e);
			if (ClientSize.Width >= 0)
			{
				// A page step scrolls one panel width, and an arrow step scrolls 50 pixels.
				vs.LargeChange = ClientSize.Width;
				vs.SmallChange = 50;
			}
			CheckScrollBars();
		}

		private void scrollbar_ValueChanged(object o, EventArgs e) 
		{
			if(o == vs) 
			{
				contents.Left = -vs.Value;
				contents.topX = vs.Value;
			}
		}

		protected override void OnPaint(PaintEventArgs e) 
		{
			if(contents.collection.Count > 0) 
			{
				Bitmap img;
				// Drawn off-screen and copied in one call; the line sits at y=0 once Add has given
				// the panel and the strip the same height.
				img = new Bitmap(this.Width,this.Height);
				Graphics g1;
				g1 = Graphics.FromImage(img);
				g1.Clear(BackColor);
				Pen _p;
				_p = new Pen(Color.Black);
				int ydata;
				ydata = this.Height - contents.Height;
				g1.DrawLine(_p,0,ydata,this.Width,ydata);
				e.Graphics.DrawImage(img,0,0);
				img.Dispose();
				g1.Dispose();
				_p.Dispose();
			}
			base.OnPaint(e);
		}

		protected override void OnPaintBackground(PaintEventArgs e) 
		{
			base.OnPaintBackground(e);
		}
  }
}
