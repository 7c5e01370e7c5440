/*
 * Shows a scrollable column of blocks (text, custom text and images) built from items through
 * templates and fonts. Each block is painted into an off-screen bitmap, and the bitmap is copied
 * to the screen in one call. AddItem appends an item's blocks. A width change in OnResize clears
 * every block and rebuilds them all through items.RecalcItems, and CheckScrollBar then sizes the
 * scroll bar in lines, where a line is a block with a nonzero HOffset. OnPaint skips the lines
 * above the scroll position and records the blocks it paints in out_blocks. Hit testing, drag
 * selection and SelectedText read only that record. An optional background thread steps the frames
 * of image blocks gathered by the last paint and draws them straight onto the control.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using OpenNETCF.Windows.Forms;
using System.Threading;



namespace dalreNor.Controls.fenlerenView{
	public class fenlerenView:Control
	{
		/// <summary>
		/// Raised from OnMouseUp when the release counts as a double tap, even if no block lies
		/// under it.
		/// </summary>
		fenlerenViewOnClick onmgsViewDoubleClick;
		public event fenlerenViewOnClick OnDoubleClick
		{
			add { this.onmgsViewDoubleClick += value; }
			remove { this.onmgsViewDoubleClick -= value; }
		}
        
		/// <summary>
		/// Raised from OnMouseDown only when the press lands on a block that GetBlockAtPos returns.
		/// </summary>
		fenlerenViewOnClick onmgsViewBlockClick;
		public event fenlerenViewOnClick BlockClick
		{
			add { this.onmgsViewBlockClick += value; }
			remove { this.onmgsViewBlockClick -= value; }
		}
        
		/// <summary>
		/// Raised from timer_Tick when a press is held in place until the timer fires.
		/// </summary>
		fenlerenViewOnClick onmgsViewPopupMenu;
		public event fenlerenViewOnClick OnPopupMenu
		{
			add { this.onmgsViewPopupMenu += value; }
			remove { this.onmgsViewPopupMenu -= value; }
		}

		private Font DefaultFont;
		private Color _DefaultBackColor = Color.White;
		/// <summary>
		/// The setter disposes the current brush before making a new one, so the brush must already
		/// exist; every constructor creates it.
		/// </summary>
		private Color DefaultBackColor
		{
			get { return this._DefaultBackColor; }
			set
			{
				this._DefaultBackColor = value;
				this.DefaultColorSolidBrush.Dispose();
				this.DefaultColorSolidBrush = new SolidBrush (this._DefaultBackColor);
			}
		}




		/// <summary>
		/// Value counts lines to skip from the top, not pixels.
		/// </summary>
		protected VScrollBar vs;
		/// <summary>
		/// Drawing area starting at (1,1); OnResize narrows it by the scroll bar width plus 4 while
		/// the bar is visible, else by 2.
		/// </summary>
		private Rectangle _clientrect;
		/// <summary>
		/// The rectangle the buffers and blocks were last built for; a Width of 0 makes the next
		/// OnResize rebuild everything.
		/// </summary>
		private Rectangle _prev_clientrect;
		protected Bitmap bmp_buffer;
		/// <summary>
		/// When set, it is drawn at (0,0) in place of the default and per-block background fills.
		/// </summary>
		public Bitmap Background;
		private Graphics gr_buffer;

		public ImgsViewBlockCollection blocks;
		public ImgsViewItemCollection items;
		public fenlerenViewTemplateCollection templates;
		public fenlerenViewFontCollection fonts;

		public BorderStyle BorderStyle;

		/// <summary>
		/// Runs once per press to detect a long tap.
		/// </summary>
		private System.Windows.Forms.Timer timer;

		private Thread anim_thread;
		/// <summary>
		/// Loop condition of AnimThreadWork; clearing it makes the thread leave at its next check.
		/// </summary>
		private bool _anim_enabled = true;

		//Coordinats Last MouseClick For Event Data
		private bool _mousedown;
		private Point _startmove;
		/// <summary>
		/// Last drag point, read by timer_Tick.
		/// </summary>
		private Point _currentmove;
		private Point _endmove;
		/// <summary>
		/// Time of the previous release, compared with the next one to find a double tap.
		/// </summary>
		private long _endmove_ticks;
		private long _long_tap_ticks;
		private string _selectedtext = string.Empty;

		protected Bitmap smileys;
		/// <summary>
		/// Holds the color key taken from the top-left pixel of the image sheet.
		/// </summary>
		protected System.Drawing.Imaging.ImageAttributes smileys_attr;

		/// <summary>
		/// Image blocks with their own image that were painted by the last OnPaint; the animation
		/// thread walks this list.
		/// </summary>
		protected ArrayList anim_blocks = new ArrayList();

		private Brush DefaultColorSolidBrush;

		protected bool _enable_select = true;
		/// <summary>
		/// Set by SetSize so its four property writes do not each run OnResize.
		/// </summary>
		private bool _lock_on_resize;
		/// <summary>
		/// When true, OnPaint stops before a block that would not fit fully.
		/// </summary>
		protected bool _onlyfullblockdraw = false;
		/// <summary>
		/// Y of the first painted block; GetBlockAtPos and CheckScrollBar use the same start.
		/// </summary>
		public int TopPaintOffset = 1;
		protected Graphics _last_paint;
		/// <summary>
		/// Number of blocks the last paint counted as shown, and the index in blocks of the first
		/// of them.
		/// </summary>
		private int paint_blocks_count = 0;
		private int paint_blocks_offset = 0;
		private fenlerenViewBlock[] out_blocks = new fenlerenViewBlock[512]; //Blocks of the last paint; OnPaint makes it as long as blocks

		/// <summary>
		/// Sum of all HOffset values and number of blocks with a nonzero HOffset, from
		/// CheckScrollBar.
		/// </summary>
		private int _items_height;
		private int _lines_count;

		/// <summary>
		/// With createcoll false, the collections must already exist. _clientrect is still empty
		/// when the constructors get here, so the templates start with width 0 until OnResize calls
		/// SetWidth.
		/// </summary>
		protected void InitComponent(bool addtemplate,bool createcoll)
		{
			if (createcoll)
			{
				this.blocks = new fenlerenViewBlockCollection();
				this.items = new fenlerenViewItemCollection();
				this.templates = new fenlerenViewTemplateCollection();
				this.fonts = new fenlerenViewFontCollection();
			}



			this.timer = new System.Windows.Forms.Timer();
			this.timer.Interval = 600;
			this.timer.Tick += new EventHandler(timer_Tick);



			this.vs = new VScrollBar();
			this.Controls.Add(this.vs);


			this.vs.Width = SystemInformationEx.VerticalScrollBarWidth;
			this.vs.SmallChange = 1;
			this.vs.LargeChange = 1;
			this.vs.Minimum=0;
			this.vs.Maximum=0;
			this.vs.Value = 0;
			this.vs.ValueChanged += new EventHandler(vs_ValueChanged);
			this.vs.Visible = false;
			this.vs.TabStop = false;


			if (addtemplate)
			{
				fenlerenViewTemplateString tmp = new fenlerenViewTemplateString();
				tmp.Width = this._clientrect.Width;
				tmp.DefaultFont = this.DefaultFont;
				this.templates.Add(tmp);

				fenlerenViewTemplateStringSmileys tmpSm = new fenlerenViewTemplateStringSmileys();
				tmpSm.Width = this._clientrect.Width;
				tmpSm.DefaultFont = this.DefaultFont;
				this.templates.Add(tmpSm);

				fenlerenViewTemplateSkypeStyle tmpSk = new fenlerenViewTemplateSkypeStyle();
				tmpSk.Width = this._clientrect.Width;
				tmpSk.DefaultFont = this.DefaultFont;
				this.templates.Add(tmpSk);



			}
		}


		/// <summary>
		/// Creates only the brush; InitComponent must run before any resize, paint or dispose,
		/// since those use vs, timer and the collections.
		/// </summary>
		public fenlerenView ()
		{

			if (this.DefaultColorSolidBrush==null)
			{
				this.DefaultColorSolidBrush = new SolidBrush (this._DefaultBackColor);
			}
		}



		public fenlerenView(Rectangle size,bool addtemplate)
		{
			if (this.DefaultColorSolidBrush==null)
			{
				this.DefaultColorSolidBrush = new SolidBrush (this._DefaultBackColor);
			}

			this.DefaultFont = base.Font;

			// InitComponent comes before SetSize because the OnResize that SetSize triggers uses
			// vs and templates.
			InitComponent(addtemplate,true);
			this.SetSize(size);
		}

		

		public fenlerenView(Rectangle size,bool addtemplate,Font def_font)
		{
			if (this.DefaultColorSolidBrush==null)
			{
				this.DefaultColorSolidBrush = new SolidBrush (this._DefaultBackColor);
			}

			this.DefaultFont = def_font;

			InitComponent(addtemplate,true);
			this.SetSize(size);
		}

		/// <summary>
		/// Only templates get the font; existing blocks keep their layout until a width change or
		/// ForceRefreshItems rebuilds them.
		/// </summary>
		public Font Font 
		{
			set 
			{
				for (int i = 0;i < this.templates.Count;i++) 
				{
					this.templates[i].DefaultFont = value;
				}
			}

		}

		protected override void Dispose(bool disposing)
		{
			// The finalizer (disposing false) runs on its own thread, where the buffers may never
			// have been made; it frees nothing here. Dispose, on the UI thread, frees all.
			if (!disposing)
			{
				base.Dispose(disposing);
				return;
			}
			// Any exception from stopping the thread is ignored.
			if (this.anim_thread != null)
			{
				try
				{
					this.anim_thread.Abort();
				}
				catch
				{}
			}

			this.gr_buffer.Dispose();
			this.bmp_buffer.Dispose();
			this.DefaultColorSolidBrush.Dispose();
			
			try
			{
				if (this.vs != null)
				{
					this.vs.ValueChanged -= new EventHandler(vs_ValueChanged);
					this.vs.Dispose();
				}
			}
			catch
			{}
			this.blocks.Clear();
			this.items.Clear();
			this.fonts.Clear();
			this.timer.Enabled = false;
			this.timer.Tick -= new EventHandler(timer_Tick);
			this.timer.Enabled = false;
			this.timer.Dispose();
			try
			{
				base.Dispose(disposing);
			}
			catch
			{}
		}

		

		private void vs_ValueChanged(object sender, EventArgs e)
		{
			this.Focus();
			// The repaint makes OnPaint walk the blocks again from the new line.
			this.Invalidate();
		}

		private void timer_Tick(object sender, EventArgs e)
		{
			// Disabling first makes the timer one-shot, so a single press gives at most one popup.
			this.timer.Enabled = false;
			if (!this._mousedown)
			{
				return;
			}
			// Example: press at (10,10) and drag to (17,18): still within 8 pixels, so the popup
			// fires; drag to (19,10) and it does not.
			bool stillInPlace = this.PointInDCSize(this._currentmove.X, this._currentmove.Y, this._startmove);
			if (!stillInPlace)
			{
				return;
			}
			fenlerenViewClickData clickData = new fenlerenViewClickData();
			clickData.X = this._currentmove.X;
			clickData.Y = this._currentmove.Y;
			// Hit testing uses the blocks recorded by the last paint.
			clickData.block = this.GetBlockAtPos(this._currentmove.X,this._currentmove.Y,ref clickData.BlockID);
			if (this.onmgsViewPopupMenu != null)
				onmgsViewPopupMenu(this,clickData);
		}
        
		public bool AnimationEnabled 
		{
			get 
			{
				// True while a thread reference is held; turning animation off drops the reference
				// at once, even though the thread stops only after its current pass and sleep.
				return this.anim_thread != null;
			}
			set 
			{
				// The window is made here, on the UI thread: made by CreateGraphics in the
				// animation thread, it would get its paint messages on that thread.
				IntPtr handle = this.Handle;
				if (value)
				{
					if (this.anim_thread!=null)
					{
						return;
					}
					anim_thread = new System.Threading.Thread(new System.Threading.ThreadStart(AnimThreadWork));
					anim_thread.IsBackground = true;
					anim_thread.Priority = System.Threading.ThreadPriority.Lowest;
					this._anim_enabled = true;
					this.anim_thread.Start ();
				}
				else
				{
					if (this.anim_thread != null)
					{
						try
						{this._anim_enabled = false;}
						catch
						{}
						this.anim_thread = null;
					}
				}

			} 
		}
		
		
		/// <summary>
		/// Frame times count passes of this loop, each followed by a 100 ms sleep. Example:
		/// FramesTiming gives 3, so the frame stays up while CurrentFrameTimeVisible counts 1, 2,
		/// 3, then advances on the fourth pass. Frames sit side by side in CustomSmile, so with
		/// FrameWidth 20 frame 2 starts at x 40.
		/// </summary>
		private void AnimThreadWork()
		{
			while(this._anim_enabled)
			{
				Graphics gr;
				try
				{
					gr = this.CreateGraphics ();
				}
				catch
				{
					// When CreateGraphics throws, the thread clears its own reference and ends.
					this.anim_thread = null;
					break;
				}

				try
				{
					foreach (fenlerenViewBlock bl in this.anim_blocks)
					{
						if (bl.CurrentFrameTime <= bl.CurrentFrameTimeVisible)
						{

							bl.CurrentFrame = bl.CurrentFrame+1;

							// Wraps back to the first frame after the last one.
							if (bl.CurrentFrame == bl.TotalFrames)
								bl.CurrentFrame = 0;

							bl.CurrentFrameTime = (int) bl.FramesTiming[bl.CurrentFrame];
							bl.CurrentFrameTimeVisible = 0; 
                          

							bl.ImageRectangle = new Rectangle (bl.FrameWidth * bl.CurrentFrame,0,bl.FrameWidth,bl.FrameHeight);

							// Draws straight onto the control at the CustomRectangle set by the
							// last OnPaint, not into the buffer.
							gr.DrawImage (bl.CustomSmile,bl.CustomRectangle,bl.ImageRectangle.Left,bl.ImageRectangle.Top,bl.ImageRectangle.Width,bl.ImageRectangle.Height,GraphicsUnit.Pixel,smileys_attr);
						}
						else
						{
							bl.CurrentFrameTimeVisible = bl.CurrentFrameTimeVisible + 1;

						}
					}
				}
				catch
				{}
				gr.Dispose();
				System.Threading.Thread.Sleep (100);
			}
		}



		protected override void OnMouseDown(MouseEventArgs e)
		{
			this._mousedown = true;
			// Clears only the cached text; the blocks' Selected flags stay until the next drag or
			// clear.
			this._selectedtext = "";

			this._startmove = new Point (e.X,e.Y);
			this._currentmove = this._startmove;

			this._long_tap_ticks = DateTime.Now.Ticks;
			// Starts the long-tap wait that timer_Tick completes.
			this.timer.Enabled = true;


			fenlerenViewClickData clickData = new fenlerenViewClickData();
			clickData.X = e.X;
			clickData.Y = e.Y;
			clickData.block = this.GetBlockAtPos(e.X,e.Y,ref clickData.BlockID);

			if (clickData.block!=null && this.onmgsViewBlockClick != null)
				onmgsViewBlockClick(this,clickData);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (!this._mousedown)
			{
				return;
			}
			this._currentmove = new Point (e.X,e.Y);



			// Orders the corners so x <= x1 and y <= y1; press at (50,80) and drag to (20,30)
			// gives 20,30 to 50,80.
			int x,x1,y,y1;

			x = this._startmove.X;
			x1 = e.X;
			y = this._startmove.Y;
			y1 = e.Y;

			if (this._startmove.X>e.X)
			{
				x = e.X;
				x1 = this._startmove.X;
			}

			if (this._startmove.Y>e.Y)
			{
				y = e.Y;
				y1 = this._startmove.Y;
			}

			this.SelectBlock(x,y,x1,y1);

			this.Invalidate();
		}


        
		protected override void OnMouseUp(MouseEventArgs e)
		{
			this.timer.Enabled = false;

			DateTime now_time = DateTime.Now;
			// Computed before _endmove_ticks is updated, so it measures the gap from the previous
			// release; on the first release that value is 0, giving a gap too large for a double
			// tap.
			long ticksdif = now_time.Ticks - this._endmove_ticks;

			this._endmove_ticks = DateTime.Now.Ticks;

			// A double tap is a release within DoubleClickTime (milliseconds) of the previous
			// release that lands within 8 pixels of where this press began.
			bool doubleTap = ((ticksdif <= SystemInformationEx.DoubleClickTime * TimeSpan.TicksPerMillisecond) & this.PointInDCSize(e.X,e.Y,this._startmove));

			ticksdif = this._endmove_ticks - this._long_tap_ticks;

			this._endmove = new Point (e.X,e.Y);
			this._mousedown = false;

			fenlerenViewClickData ed = new fenlerenViewClickData();
			ed.X = e.X;
			ed.Y = e.Y;
			ed.block = this.GetBlockAtPos(e.X,e.Y,ref ed.BlockID);
			if (doubleTap && this.onmgsViewDoubleClick != null)
				onmgsViewDoubleClick(this,ed);
		}

		/// <summary>
		/// Both axes use an inclusive 8-pixel tolerance, so a distance of exactly 8 still matches.
		/// </summary>
		private bool PointInDCSize(int x,int y,Point bp)
		{
			Size DC = new Size (8,8);
			int difX = System.Math.Abs (x - bp.X);
			int difY = System.Math.Abs (y - bp.Y);

			if (difX <= DC.Width & difY <= DC.Height)
			{
				return true;
			}

			return false;
		}

		public string SelectedText 
		{
			get 
			{
				// The getter rebuilds the text from the painted blocks each time, so a non-empty
				// value set through the setter is never returned.
				this.SetSelectedText();
				return this._selectedtext; 
			}

			set 
			{
				this._selectedtext = value;
				// Only an empty string clears the selection, on every block.
				if (this._selectedtext == string.Empty)
				{
					this.UnSelectBlocks(true);
					this.Invalidate();
				}
			} 

		}

		/// <summary>
		/// Selects a painted block only if it overlaps the rectangle by at least one pixel on both
		/// axes. Example: drag y 100..120 over a block at AbsTop 110, height 20 gives an overlap of
		/// 10, so it is selected; merely touching edges gives 0 and clears it. Blocks not in the
		/// last paint keep their flags.
		/// </summary>
		private void SelectBlock(int x, int y, int x1, int y1)
		{
			if (this._enable_select == false)
			{
				return;
			}

			for (int i = 0;i < this.paint_blocks_count ;i++) 
			{
				fenlerenViewBlock bl = this.out_blocks[i];
				int topY = System.Math.Max(y,bl.AbsTop);
				int bottomY = System.Math.Min(y1,bl.AbsTop + bl.ClientRectangle.Height);

				int leftX = System.Math.Max(x,bl.ClientRectangle.Left);
				int rightX = System.Math.Min(x1,bl.ClientRectangle.Left + bl.ClientRectangle.Width);

				topY = bottomY - topY;
				leftX = rightX - leftX;

				if (leftX > 0 & topY > 0)
				{
					if (!bl.Selected)
					{
						bl.Selected = true;
					}
				}
				else
				{
					if (bl.Selected)
					{
						bl.Selected = false;
					}
				}
                
			}
		}

		protected void SetSelectedText()
		{
			this._selectedtext = string.Empty;
			for (int i = 0;i < this.paint_blocks_count ;i++) 
			{
				if (this.out_blocks[i].Selected)
				{
					// Each selected block's text is followed by a space, so "a" and "b" give "a b
					// ".
					this._selectedtext = this._selectedtext + this.out_blocks[i].Text + " ";
				}
			}
		}

		protected void UnSelectBlocks(bool full)
		{
			if (full)
			{
				// With full true, every block is cleared, including those scrolled out of view;
				// otherwise only the painted ones are.
				int icount = this.blocks.Count;
				for (int i = 0;i < icount ;i++) 
				{
					this.blocks[i].Selected = false;
				}
			}
			else
			{
				for (int i = 0;i < this.paint_blocks_count ;i++) 
				{
					this.out_blocks[i].Selected = false;
				}
			}
		}

		private void RecreateBuffers()
		{

			if (this.bmp_buffer != null)
			{
				this.gr_buffer.Dispose();
				this.bmp_buffer.Dispose();
			}
			int wwidth,wheight;
			// Bitmap needs a positive size, so a zero-sized control still gets a 1x1 buffer.
			wwidth = (this.ClientRectangle.Width>0)?ClientRectangle.Width:1;
			wheight = (this.ClientRectangle.Height>0)?ClientRectangle.Height:1;
            
			this.bmp_buffer = new Bitmap (wwidth,wheight);
			this.gr_buffer = Graphics.FromImage (this.bmp_buffer);
			this.gr_buffer.FillRectangle (DefaultColorSolidBrush,this.ClientRectangle);
		}


		

		public void RefreshItems ()
		{
			// Nothing is rebuilt while the control is hidden.
			if (!this.Visible)
			{
                
                
				return;
			}

            ForceRefreshItems();
		}
        public void ForceRefreshItems()
        {
            // Zeroing the stored width makes OnResize see a width change, so it rebuilds all
            // blocks from items.
            this._prev_clientrect.Width = 0;
            this.OnResize(new EventArgs());
        }
		
		public void SetSize (Rectangle size)
		{
			this._lock_on_resize = true;

			this.Left = size.Left;
			this.Top = size.Top;
			this.Width = size.Width;
			this.Height = size.Height;

			this._lock_on_resize = false;

			// One resize pass runs after all four bounds are set.
			this.OnResize (new EventArgs());
		}

		public Bitmap Images 
		{
			set 
			{
				this.smileys = value;
				// The top-left pixel's color becomes transparent when drawing from the sheet.
				Color transp = this.smileys.GetPixel (0,0);
				this.smileys_attr = new System.Drawing.Imaging.ImageAttributes();
				this.smileys_attr.SetColorKey (transp,transp);
			}
			get 
			{
				return this.smileys;
			}
		}

		public bool IsPaintedBlock(fenlerenViewBlock block)
		{
			for (int i = 0;i < this.paint_blocks_count ;i++) 
			{
				// Compares references, and only among blocks counted by the last paint.
				if (this.out_blocks[i] == block)
				{
					return true;
				}
			}

			return false;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			this.paint_blocks_count = 0;
			this.paint_blocks_offset = 0;
			// Rebuilt below from the image blocks this paint draws.
			this.anim_blocks.Clear(); 
			this._last_paint = e.Graphics;

			if (this.Background == null)
			{
				this.gr_buffer.FillRectangle (DefaultColorSolidBrush,_clientrect);
			}
			else
			{
				gr_buffer.DrawImage (this.Background,0,0);
			}

			int currentheight = this.TopPaintOffset;

			int icount = this.blocks.Count;
			if (this.out_blocks.Length < icount)
				this.out_blocks = new fenlerenViewBlock[icount];
			int vscroll_value = 0;
			
			// While true, blocks are skipped until vs.Value lines have passed.
			bool flag_find_vs = this.vs.Value > 0;
			
			for (int i=0; i<icount; i++)
			{
				fenlerenViewBlock bl = this.blocks[i];

				this.out_blocks[this.paint_blocks_count] = bl;
                
                
				if (flag_find_vs)
				{
					if (bl.HOffset == 0)
					{
                        
						if (vscroll_value >= this.vs.Value)
						{
							flag_find_vs = false;
							this.paint_blocks_offset = i;
						}
						else 
						{
							continue;
						}
					}
					else
					{
						vscroll_value++;
						// When this increment reaches vs.Value, the next block is the first one
						// painted, and its index is kept as the offset.
						flag_find_vs = vscroll_value < this.vs.Value;
						if (!flag_find_vs)
							this.paint_blocks_offset = i + 1;
						continue;
					}
				}

				Rectangle rect = new Rectangle (bl.ClientRectangle.Left+this._clientrect.Left,currentheight,bl.ClientRectangle.Width,bl.ClientRectangle.Height);

				if (_onlyfullblockdraw)
				{
					if (currentheight + rect.Height > this._clientrect.Height)
					{
						// The block that would not fit is neither drawn nor counted.
						this.vs.Visible = true;
						break;
					}
				}
                

				// SelectBlock reads this to know where the block was painted.
				bl.AbsTop = currentheight;

				// The next block starts HOffset lower, not the block's own height lower.
				currentheight = currentheight + bl.HOffset;

				if (Background == null)
				{
					SolidBrush BGbrush = new SolidBrush (bl.BackColor);
					gr_buffer.FillRectangle (BGbrush,rect);
					BGbrush.Dispose();
				}
			
				switch(bl.Type){
					case fenlerenViewBlockType.Text: 
						if (bl.Text!=string.Empty)
						{
							SolidBrush dr_font = new SolidBrush (bl.ForeColor);
							// The font is looked up in fonts by the block's Font index; Custom
							// blocks are drawn the same way.
							gr_buffer.DrawString  (bl.Text, this.fonts[bl.Font],dr_font,
								new RectangleF (rect.Left + bl.OffsetLeft,rect.Top + bl.OffsetTop,rect.Width - bl.OffsetLeft,rect.Height - bl.OffsetTop));
							dr_font.Dispose();
						}
						break;
					case fenlerenViewBlockType.Custom :
						if (bl.Text!=string.Empty)
						{
							SolidBrush dr_font = new SolidBrush (bl.ForeColor);
							gr_buffer.DrawString  (bl.Text, this.fonts[bl.Font],dr_font,
								new RectangleF (rect.Left + bl.OffsetLeft,rect.Top + bl.OffsetTop,rect.Width - bl.OffsetLeft,rect.Height - bl.OffsetTop));
							dr_font.Dispose();
						}
						break;
					case fenlerenViewBlockType.Image:
						if (bl.CustomSmile!=null)
						{
							// The image's screen rectangle and the block are stored for the
							// animation thread.
							bl.CustomRectangle = new Rectangle (rect.Left,rect.Top,bl.ImageRectangle.Width,bl.ImageRectangle.Height);
							gr_buffer.DrawImage (bl.CustomSmile,bl.CustomRectangle,bl.ImageRectangle.Left,bl.ImageRectangle.Top,bl.ImageRectangle.Width,bl.ImageRectangle.Height,GraphicsUnit.Pixel,smileys_attr);
							anim_blocks.Add(bl);
						}
						else
						{
							// Without its own image, the block draws its ImageRectangle slice of
							// the shared sheet.
							gr_buffer.DrawImage (this.smileys,new Rectangle (rect.Left,rect.Top,bl.ImageRectangle.Width,bl.ImageRectangle.Height),
								bl.ImageRectangle.Left,bl.ImageRectangle.Top,bl.ImageRectangle.Width,bl.ImageRectangle.Height,
								GraphicsUnit.Pixel,this.smileys_attr);
						}
						break;
				}


				switch (bl.style)
				{
					case fenlerenViewBlockStyle.Bordered :
						Pen _pen = new Pen (bl.ForeColor);
						// Width and height minus 1 keep the right and bottom edges inside the
						// block.
						gr_buffer.DrawRectangle (_pen,new Rectangle (rect.Left,rect.Top,rect.Width - 1,rect.Height - 1));

						_pen.Dispose();

						break;
				}





				// This block has already been drawn, but the break skips the count, so hit testing
				// and selection never see it.
				if (currentheight > this._clientrect.Height)
				{
					this.vs.Visible = true;
					break;
				}
				
				this.paint_blocks_count++;

			} // for (int i=0; i<icount; i++)
			
			if (this.BorderStyle == BorderStyle.FixedSingle)
			{
				Pen penBorder = new Pen (Color.Black);
				this.gr_buffer.DrawRectangle (penBorder,new Rectangle (0,0,ClientRectangle.Width-1,ClientRectangle.Height-1));
				penBorder.Dispose();
			}
            
            
			// Copying the finished buffer in one call avoids showing half-drawn frames.
			e.Graphics.DrawImage (this.bmp_buffer,0,0);
		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			//Background is drawn into the buffer in OnPaint
		}

		protected override void OnResize(EventArgs e)
		{
			if (this._lock_on_resize)
			{
				return;
			}
			base.OnResize (e);

			// Example: client width 240 and bar width 13 give 223 with the bar visible and 238
			// without it.
			this._clientrect = this.vs.Visible ?  new Rectangle (1,1,ClientRectangle.Width - this.vs.Width - 4,ClientRectangle.Height) : new Rectangle (1,1,ClientRectangle.Width - 2,ClientRectangle.Height);
				
			// An unchanged rectangle returns here, so neither the buffers nor the blocks are
			// rebuilt.
			if (_clientrect == _prev_clientrect)
			{
				return;
			}

			this.vs.Top = 1;
			this.vs.Left = ClientRectangle.Width - this.vs.Width - 1;
			this.vs.Height = ClientRectangle.Height - 2;

			for (int i = 0;i < this.templates.Count ;i++) 
			{
				this.templates[i].SetWidth(this._clientrect.Width);
			}



			this.RecreateBuffers();	
			// A height-only change keeps the blocks and only recreates the buffers.
			if (this._prev_clientrect.Width!=this._clientrect.Width)
			{
				this.blocks.Clear();
				this.items.RecalcItems (ref this.blocks,ref this.templates,ref this.fonts);
			}
			this._prev_clientrect = _clientrect;
			// This may show or hide the bar and run OnResize again at the new width;
			// _prev_clientrect is already updated for that nested call.
			this.CheckScrollBar ();			
			this.Invalidate();
		}

		public int ScrollBarWidth 
		{
			get 
			{
				return this.vs.Width;
			}

			set 
			{
				this.vs.Width = value;
				// Re-runs layout at the current bounds so the drawing area follows the new width.
				this.SetSize (this.Bounds);
			}

		}

		public int AddTemplate(ImgsViewTemplate tpl)
		{
			int id = this.templates.Add(tpl);
			// Gives the new template the current drawing width.
			tpl.SetWidth(this._clientrect.Width);
			return id;
		}
		

		public fenlerenViewItem AddItem (string text,int template,Color ForeColor,Color BackColor)
		{
			fenlerenViewItem item = new fenlerenViewItem (text,template);
			item.BackColor = BackColor;
			item.ForeColor = ForeColor;
			this.AddItem (item);
			return item;
		}

		public void ForceScrollToEnd(bool focus)
		{
			// Changing Value raises ValueChanged, which repaints.
			this.vs.Value = this.vs.Maximum;
		}

		public void AddItem(fenlerenViewItem item)
		{

			// Blocks from this count onward are the ones CalcItem appends for the new item, and
			// each gets the item's index.
			int count = this.blocks.Count;
            
			this.items.Add(item);
			item.ItemNo = this.items.Count - 1;

			item.CalcItem (ref this.blocks,ref this.templates,ref this.fonts);
 
			for (int i = count;i < blocks.Count ;i++) 
			{
				blocks[i].ItemNo = item.ItemNo;
			}

			this.CheckScrollBar();
			this.Invalidate();
		}


		/// <summary>
		/// Walks rows the same way OnPaint does, starting at TopPaintOffset and stepping by
		/// HOffset. Bounds are inclusive, so on a shared edge the later block wins. id is the
		/// block's index in blocks and stays set even when an empty text block makes the method
		/// return null.
		/// </summary>
		protected fenlerenViewBlock GetBlockAtPos(int x,int y,ref int id)
		{
			id = -1;
			int find_block = -1;
			int curheight = this.TopPaintOffset;
			int prevheight = 0;
			for (int i = 0;i < this.paint_blocks_count ;i++) 
			{
				prevheight = curheight + this.out_blocks[i].ClientRectangle.Height;
				if (y>=curheight & y<= prevheight & x >= this.out_blocks[i].ClientRectangle.Left & x<=this.out_blocks[i].ClientRectangle.Left + this.out_blocks[i].ClientRectangle.Width)
				{
					find_block = i;
					id = i + this.paint_blocks_offset;
				}
                
				curheight = curheight + this.out_blocks[i].HOffset;
			}
            

			if (find_block != -1)
			{
				fenlerenViewBlock bl = this.out_blocks[find_block];

				if ( (bl.Type == fenlerenViewBlockType.Text & bl.Text == string.Empty))
				{
					return null;
				}
                

				return bl;
			}
			
			return null;
		}

		protected void CheckScrollBar ()
		{
			int c;

			this._items_height = 0;
			this._lines_count = 0;

			int bcount = this.blocks.Count;
			for (int i = 0;i < bcount ;i++) 
			{
				c = this.blocks[i].HOffset;
				this._items_height = this._items_height + c;
				if (c != 0)
				{
					this._lines_count++;
				}
			}

			if (this._items_height > this._clientrect.Height)
			{
				int height = 0;
				int lnCount = 0;
				// Walks back from the last block until the collected heights fill the drawing
				// area. Example: 10 lines of 20 px, height 100 and TopPaintOffset 1 stop after 5
				// lines, so Maximum becomes 10 - 5 + 1 = 6.
				for (int i = bcount - 1;height < this._clientrect.Height - this.TopPaintOffset && i >= 0 ; i--) 
				{
					c = this.blocks[i].HOffset;
					height = height + c;
					if (c != 0)
					{
						lnCount++;
					}
				}
				
				this.vs.Maximum=this._lines_count - lnCount + 1;

				if (!this.vs.Visible)
				{
					this.vs.Visible = true;
					// Showing or hiding the bar changes the drawing width, so OnResize rebuilds
					// the blocks at that width.
					this.OnResize(new EventArgs());
				}

			}
			else
			{
				this.vs.Maximum = 0;
				this.vs.Value = 0;
				if (this.vs.Visible)
				{
					this.vs.Visible = false;
					this.OnResize(new EventArgs());
				}
			}
		}

	}

}
