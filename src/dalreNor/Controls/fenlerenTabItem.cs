/*
 * Draws nothing itself; it holds a tab header's padded text, an optional icon index into a shared
 * fenlerenBitmap and a panel for the tab's page. Changing the text, font or icon remeasures the item
 * and raises ItemResized with the change in width. BackColor, the icon set and flash ticks raise
 * RefreshItem so that an owner can redraw. FlashEnable runs a 500 ms timer that toggles Flashed on
 * each tick.
 */
using System;
using dalreNor.Core;

namespace dalreNor.Controls
{
	/// <summary>
	/// Summary description for fenlerenTabItem.
	/// </summary>
	public class ChangedEventArgs : EventArgs
	{
		/// <summary>
		/// New width minus old width, so a change from 60 to 74 pixels gives 14.
		/// </summary>
		public int delta;

		public ChangedEventArgs(int delta)
		{
			this.delta = delta;
		}
	}

	public class fenlerenTabItem: System.Windows.Forms.Control
	{
		public string gText;
		private System.Drawing.Font font;
		private int height;
		private int width;
		private Object parent;
        private System.Drawing.Color foreColor;
        private System.Drawing.Color backColor;
        private string[] textArr;
		private string text="";
		public bool isBordered=true;
		public object Tag;
		public int imageindex=-1;
		public bool selected;
		public int maxTextLength=25;
		public System.Drawing.Point LCoord;
		public System.Windows.Forms.Panel tabsheet;
		public fenlerenBitmap _TabIcons;
		private System.Windows.Forms.Timer myTimer;

		public fenlerenTabItem()
		{
            font = new System.Drawing.Font("Tahoma", 8, System.Drawing.FontStyle.Regular);
			foreColor=System.Drawing.Color.Black;
			parent=null;
			height=25;
			tabsheet=new System.Windows.Forms.Panel();
			tabsheet.BackColor=System.Drawing.Color.White;
			BackColor=System.Drawing.Color.White;
			gText="";
            LCoord = new System.Drawing.Point(0, 0);
		}

		/// <summary>
		/// Text longer than maxlen is cut and ends with "...", and a space is padded on each side:
		/// maxlen 5 and "Hello world" store " Hello... ". Width is not computed here.
		/// </summary>
		public fenlerenTabItem(string text, int maxlen):this()
		{
			maxTextLength=maxlen;
			if(text.Length>maxTextLength)
				this.text=" "+text.Substring(0,maxTextLength)+"... ";
			else
				this.text=" "+text+" ";
		}

        ~fenlerenTabItem()
        {
            if (myTimer!=null)
            {
                myTimer.Dispose();
            }
        }

		//Flashing Functions
		private void starttimer()
		{
			// Each start makes a new 500 ms timer whose ticks toggle flash.
			myTimer=new System.Windows.Forms.Timer();
			myTimer.Tick+=new EventHandler(myTimer_Tick);
			myTimer.Interval=500;
			myTimer.Enabled=true;
		}

        private void endtimer()
        {
            myTimer.Enabled=false;
            myTimer.Dispose();
        }
        
		private bool flash=false;

		/// <summary>
		/// A negative value leaves imageindex unchanged but still remeasures and raises
		/// ItemResized; an index outside the icon set, or a missing icon set, is ignored with no
		/// event.
		/// </summary>
		public int ImageIndex
		{
			get
			{
				return imageindex;
			}
			set
			{
				int oldWidth=this.width;
				if (value<0)
				{
					PrepareText();
					CalculateWidth();
					int delta=width-oldWidth;

					ChangedEventArgs e=new ChangedEventArgs(delta);
					OnItemResized(e);
					return;
				}

				if(_TabIcons==null || value>=_TabIcons.Count) return;
				
				imageindex=value;
				PrepareText();
				CalculateWidth();
				int delta2=width-oldWidth;

				ChangedEventArgs e2=new ChangedEventArgs(delta2);
				OnItemResized(e2);
			}
		}

        public fenlerenBitmap TabIcons
		{
			get
			{
				return _TabIcons;
			}
			set
			{
				_TabIcons=value;
				OnRefreshItem(System.EventArgs.Empty);
			}
		}

		/// <summary>
		/// True starts flashing when no timer is running; false stops the timer and clears flash so
		/// the item is left unflashed.
		/// </summary>
		public bool FlashEnable
		{
			set
			{
				if (value==true)
				{
					if (myTimer==null ||(myTimer!=null && myTimer.Enabled==false))
					{
						starttimer();
					}
				}
				else
				{
					if (myTimer!=null && myTimer.Enabled==true)
					{
						endtimer();
						flash=false;
					}
				}
			}
		}

		public bool Flashed
		{
			get
			{
				return flash;
			}
		}

		//End Flashing Functions

		public override string Text
		{
			get
			{
				// Trims the padding the setter adds.
				return text.Trim();
			}
			set
			{
				int oldWidth=this.width;
				if(value.Length>maxTextLength)
					text=" "+value.Substring(0,maxTextLength)+"... ";
				else
					text=" "+value+" ";
				PrepareText();
				CalculateWidth();
				int delta=width-oldWidth;

				ChangedEventArgs e=new ChangedEventArgs(delta);
				OnItemResized(e);
			}
		}
		

		public int Height { get { return height;} set { height=value;}}
		public int Width { get { return width;} set { width=value;}}

		public System.Drawing.Font Font
		{
			get 
			{ 
				return font;
			}

			set 
			{ 
				int oldWidth=this.width;
				// Remeasures only when the new font is non-null and Parent is set.
				font=value;
                if (font!=null && Parent!=null)
				{
					PrepareText();
					CalculateWidth();
					int delta=width-oldWidth;

					ChangedEventArgs e=new ChangedEventArgs(delta);
					OnItemResized(e);
				}
			}
		}

		public Object Parent { get { return parent;} set { parent=value;}}

        public System.Drawing.Color ForeColor
		{ 
			get 
			{ 
				return foreColor;
			}

			set 
			{ 
				foreColor = value;
			}
		}

		/// <summary>
		/// Setting BackColor raises RefreshItem; ForeColor does not.
		/// </summary>
		public System.Drawing.Color BackColor
		{ 
			get 
			{ 
				return backColor;
			}

			set 
			{ 
				backColor = value;
				OnRefreshItem(System.EventArgs.Empty);
			}
		}

        /// <summary>
        /// Size, Width and Height only set the fields and raise no ItemResized event.
        /// </summary>
        public System.Drawing.Size Size 
		{ 
			get 
			{ 
				return new System.Drawing.Size(width, height);
			}

			set 
			{ 
				width=value.Width;
				height=value.Height;
			}
        }
	

        /// <summary>
        /// Splits the padded text into words, with newlines counted as spaces; CalculateWidth
        /// relies on the resulting textArr, so this must run before it.
        /// </summary>
        public void PrepareText()
        {
			string tstr=text.Replace("\n"," ");
            textArr=tstr.Split(' ');
            if (textArr.Length==0)
			{
				textArr.SetValue(tstr,0);
			}
        }
        /// <summary>
        /// Measures the padded text on a scratch bitmap and sets height to text height plus 11 and
        /// width to text width plus 6, both margins doubled in VGA mode, adding the icon size when
        /// an icon is set; a 40 by 13 text gives 46 by 24, or 62 wide with 16-pixel icons. Returns
        /// the text width alone.
        /// </summary>
        public int CalculateWidth()
        {
			int vgo=1;
			if (ConfigParser.Instance.settings_vgamode) vgo=2;
            System.Drawing.Bitmap bmp=new System.Drawing.Bitmap(1,1);
            System.Drawing.Graphics gr=System.Drawing.Graphics.FromImage(bmp);
            System.Drawing.SizeF str_size=gr.MeasureString(text,Font);
			height=(int)str_size.Height+11*vgo;
			width=(int)str_size.Width+6*vgo;
			if (imageindex>=0)
				width+=_TabIcons.ImageSize;
            int res=(int)str_size.Width;
            PrepareDrawStrText();
            return res;
        }

        /// <summary>
        /// Rebuilds gText by adding a space after each word: " Hello world " splits into "",
        /// "Hello", "world", "" and becomes " Hello world  ".
        /// </summary>
        private void PrepareDrawStrText()
        {
            gText="";
            for(int i=0;i<textArr.Length;i++)
            {
                int len=textArr.GetValue(i).ToString().Length-1;
                if(len>=0&&textArr.GetValue(i).ToString()[len]=='\n')
                {
                    gText+=textArr.GetValue(i).ToString();
                }
                else
                {
                    gText+=textArr.GetValue(i).ToString()+" ";
                }
            }
        }

		//Events:
		public delegate void MemoHandler(object sender, System.EventArgs e);
		public delegate void RefreshItemHandler(object sender, System.EventArgs e );		public delegate void ItemResizedHandler(object sender, ChangedEventArgs e );

		public event MemoHandler EventAsMemo;

		public void OnEventAsMemo(System.EventArgs e)
		{
			if (EventAsMemo!=null)
				EventAsMemo(this,e);
		}

		public void AsMemo()
		{
			OnEventAsMemo(System.EventArgs.Empty);
		}

		public event RefreshItemHandler RefreshItem;

		public void OnRefreshItem(System.EventArgs e)
		{
			if (RefreshItem!=null)
				RefreshItem(this, e);
		}

		public event ItemResizedHandler ItemResized;

		public void OnItemResized(ChangedEventArgs e)
		{
			if (ItemResized!=null)
				ItemResized(this, e);
		}

        override public string ToString()
        {
            return text.Trim();
        }
		#region Timer Stuff

        /// <summary>
        /// Each tick toggles flash and raises RefreshItem so that the owner can redraw the item.
        /// </summary>
        private void myTimer_Tick(object sender, System.EventArgs e)
        {
           if (flash)
                flash=false;
            else
                flash=true;

          OnRefreshItem(EventArgs.Empty);
        }
		#endregion
    }
}
