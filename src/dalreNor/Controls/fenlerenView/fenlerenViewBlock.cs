/*
 * One view block with its text, colours, layout rectangles and smiley-animation frame state. The
 * Selected property switches the colours and restores them afterwards.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace dalreNor.Controls.fenlerenView
{
	public class fenlerenViewBlock
	{
		public Color BackColor;
		public Color ForeColor;
		public Color SelectedBackColor		= Color.LightGray;
		public Color SelectedForeColor		= Color.Red;

		public string Text;
		public fenlerenViewBlockType Type;
		public fenlerenViewBlockStyle style;
		public Rectangle ClientRectangle;
		public Rectangle ImageRectangle;
		
		public int HOffset;
		public int AbsTop;

		private bool _selected = false;

		private Color bk;
		private Color fk;
		public int ItemNo;

		public int Font;
		public object Tag;
		public object owner;

		public int OffsetLeft;
		public int OffsetTop;

		public int FrameWidth = 16;
		public int FrameHeight = 16;

		public Bitmap CustomSmile;
		public Rectangle CustomRectangle	= new Rectangle(0,0,0,0);
		public System.Collections.ArrayList FramesTiming;

		public int TotalFrames;
		public int CurrentFrame;
		public int CurrentFrameTime;
		public int CurrentFrameTimeVisible;

		/// <summary>
		/// Selecting saves the current colours into bk and fk, then applies the selected colours.
		/// Deselecting restores the saved colours. Setting the same value twice does nothing, so
		/// the saved colours are never overwritten by selected ones. For example, black on white
		/// becomes red on light gray, then black on white again.
		/// </summary>
		public bool Selected 
		{
			get
			{
				return _selected;
			}
			set
			{
				// Text blocks with empty text cannot change their selection state.
				if ((Type == fenlerenViewBlockType.Text)&(Text == string.Empty))
					return;

				if ((value)&(!_selected))
				{
					bk = BackColor;
					fk = ForeColor;

					ForeColor = SelectedForeColor;
					BackColor = SelectedBackColor;
				}
				else
					if ((!value)&(_selected))
				{
					ForeColor = fk;
					BackColor = bk;
				}
				_selected = value;
			}
		}
	} 
}
