/*
 * A panel that paints a horizontal strip of tabs from collection, each tab at its own LCoord and
 * width, and turns mouse clicks into a selected tab. OnPaint draws into an off-screen bitmap: a
 * binary search finds the tab at the scroll offset topX, widths are added until the parent's width
 * is covered, and each tab gets its outline and then its icon and text. Mouse down and mouse up
 * find the tab under the pointer with a second binary search over the tab spans, move the selected
 * flag to it, and raise SelectedChanged with that tab as sender.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;

namespace dalreNor.Controls {
	public class fenlerenTabPanelEx : System.Windows.Forms.Panel {
		public class SelectedEventArgs : System.EventArgs {
			public bool selected;
			public SelectedEventArgs(bool selected) {
				this.selected = selected;
			}
		}
		/// <summary>
		/// Tabs in left-to-right order. Both binary searches rely on LCoord.X increasing with the
		/// index.
		/// </summary>
		public System.Collections.ArrayList collection;
		/// <summary>
		/// Horizontal scroll position, in the same units as LCoord.X; painting starts from the tab
		/// found for it.
		/// </summary>
		public int topX;
		/// <summary>
		/// The single tab whose selected flag is set, or null before the first click.
		/// </summary>
		public fenlerenTabItem selected;

		public System.Drawing.Color selectioncolor;


		public delegate void SelectedHandler(object sender, SelectedEventArgs e);
		public event SelectedHandler SelectedChanged;

		protected virtual void OnSelectedChanged(SelectedEventArgs e) {
			// The sender passed to handlers is the selected tab, not the panel.
			if (SelectedChanged != null)
				SelectedChanged(selected, e);
		}

		public fenlerenTabPanelEx():base(){
			collection = new ArrayList();
			topX = 0;
			this.selectioncolor = System.Drawing.Color.White;
		}

		public void Add(fenlerenTabItem item) {
			collection.Add(item);
		}

		private Color BackgroundImageColor(System.Drawing.Image image) {
			System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(image);
			return bmp.GetPixel(0, 0);
		}

		private void DrawText(System.Drawing.Graphics g, int i) {
	        int device_coef = 1;
	        if (dalreNor.Core.ConfigParser.Instance.settings_vgamode)
	            device_coef = 2;

		    // Text offsets double on VGA screens: 3 and 5 px become 6 and 10 px.
		    int txtAX = 3*device_coef;
		    int txtAY = 5*device_coef;

            Brush FontBrush = new SolidBrush(this.ForeColor);
			fenlerenTabItem item = (fenlerenTabItem)collection[i];

			Point img_coord = item.LCoord;
			// An unselected tab draws its icon and text 2 px higher than a selected tab does.
			if (!item.selected) {
				if (item.ImageIndex >= 0) {
					// ссылка на квадрат с нарисованным ганглайном
					System.Drawing.Rectangle imgSrcRect =  item.TabIcons.GetRectByIndex(item.ImageIndex);
					// квадрат точек для рисования ганглайна
					System.Drawing.Rectangle imgDestRect = new System.Drawing.Rectangle(img_coord.X + 2,
						img_coord.Y + txtAY - 2, item.TabIcons.ImageSize, item.TabIcons.ImageSize);

					g.DrawImage(item.TabIcons.ImageData, imgDestRect, imgSrcRect.Left, imgSrcRect.Top, 
						imgSrcRect.Width, imgSrcRect.Height, System.Drawing.GraphicsUnit.Pixel, item.TabIcons.TransparentAttributes);


					// With an icon, the text starts after the icon's width: x = ImageSize +
					// LCoord.X + txtAX.
					g.DrawString(item.gText, item.Font, FontBrush, item.TabIcons.ImageSize + img_coord.X + txtAX, img_coord.Y + txtAY-2);
				} else {
					g.DrawString(item.gText, item.Font, FontBrush, img_coord.X + txtAX, img_coord.Y + txtAY-2);
				}
			} else {
				if (item.ImageIndex >= 0) {
					// ссылка на квадрат с нарисованным ганглайном
					System.Drawing.Rectangle imgSrcRect =  item.TabIcons.GetRectByIndex(item.ImageIndex);
					// квадрат точек для рисования ганглайна
					System.Drawing.Rectangle imgDestRect = new System.Drawing.Rectangle(img_coord.X + 2,
						img_coord.Y + txtAY - 2, item.TabIcons.ImageSize, item.TabIcons.ImageSize);
					g.DrawImage(item.TabIcons.ImageData, imgDestRect, imgSrcRect.Left, imgSrcRect.Top, 
						imgSrcRect.Width, imgSrcRect.Height, System.Drawing.GraphicsUnit.Pixel, item.TabIcons.TransparentAttributes);
					g.DrawString(item.gText, item.Font, FontBrush, item.TabIcons.ImageSize + img_coord.X + txtAX, img_coord.Y + txtAY);
				} else {
					g.DrawString(item.gText, item.Font, FontBrush, img_coord.X + txtAX, img_coord.Y + txtAY);
				}
			}
			FontBrush.Dispose();
		}

		private void DrawBounds(System.Drawing.Graphics g, int i) {
			fenlerenTabItem item = (fenlerenTabItem)collection[i];
			Point seek = item.LCoord;
			if (!item.selected) {
				Brush backBrush;
				if (item.Flashed)
					backBrush = new SolidBrush(Color.Yellow);
				else
					backBrush = new SolidBrush(item.BackColor);
				// Unselected tabs are 4 px shorter than the item height and are filled yellow
				// while Flashed.
				g.FillRectangle(backBrush, seek.X, seek.Y, item.Width, item.Height-4);
		
				Pen pen = new Pen(Color.Gray);
				Pen kpen = new Pen(Color.Black);
				g.DrawRectangle(pen, seek.X, seek.Y, item.Width, item.Height-4);
				// A black line along the top edge, drawn over the gray outline.
				g.DrawLine(kpen, seek.X, seek.Y, seek.X+item.Width, seek.Y);
				if (i == collection.Count-1) {
					// The last tab's outline is drawn again one pixel narrower, which puts its
					// right edge one pixel further in.
					g.DrawRectangle(pen, seek.X, seek.Y, item.Width-1, item.Height-4);
					g.DrawLine(kpen, seek.X, seek.Y, seek.X+item.Width, seek.Y);
				}
				kpen.Dispose();
				pen.Dispose();
				backBrush.Dispose();
			} else {
				Brush selBrush = new SolidBrush(this.selectioncolor);
				// Selected tabs are only 2 px shorter than the item height, so they reach further
				// down than unselected tabs.
				g.FillRectangle(selBrush, seek.X, seek.Y, item.Width-1, item.Height-2);

				Pen selPen = new Pen(this.selectioncolor);
				Pen kpen = new Pen(Color.Black);
				g.DrawRectangle(kpen, seek.X, seek.Y, item.Width-1, item.Height-2);
				// Repaints the top edge, except its end pixels, in the fill colour, leaving the
				// black outline on the sides and bottom.
				g.DrawLine(selPen, seek.X+1, seek.Y, seek.X+item.Width-2, seek.Y);
				selPen.Dispose();
				kpen.Dispose();
				selBrush.Dispose();
			}
		}

		/// <summary>
		/// Binary search over tab left edges sorted by X for the tab whose left edge is at or
		/// before the given scroll position; an empty collection gives 0.
		/// </summary>
		protected int getFirstVisibleItem(int xCoord) {
			// hi is the lower bound and lo the upper bound. An exact match on X ends the search at
			// once.
			int hi = 0;
			int lo = collection.Count-1;

			while(hi < lo) {
				int middle = 0;
				// An odd sum rounds the midpoint up (hi 0 and lo 3 give middle 2), so middle is
				// always above hi and setting hi to middle always moves it.
				if((lo+hi)%2 >= 0.5)
					middle = ((lo+hi)/2)+1;
				else
					middle = (lo+hi)/2;

				Point coord = ((fenlerenTabItem)collection[middle]).LCoord;
				if (coord.X < xCoord) {
					hi = middle;
				} else if (coord.X > xCoord) {
					lo = middle;
				} else if (coord.X == xCoord) {
					hi = middle;
					lo = middle;
				}
				// When the bounds are adjacent the search stops on the lower one. Example: tabs at
				// X 0, 50 and 100 with xCoord 60 test the middle tab at 50, move hi to 1, then
				// close lo onto it and return 1.
				if ( (lo - hi) == 1) {
					lo = hi;
				}
			}
			return hi;
		}

		protected int getLastVisibleItem(int FVIindex){

			Point coord = ((fenlerenTabItem)collection[FVIindex]).LCoord;
			// dx is how far topX lies past that tab's left edge, so the widths must cover the
			// parent's width plus dx. Example: topX 60, a first tab at 50, a 200 px parent and 50
			// px tabs give sx 210; the loop adds five widths (250) and returns the fifth tab's
			// index, or the last tab if fewer remain.
			int dx = topX - coord.X;
			int sx = this.Parent.Width + dx;
			int width = 0;
			int counter = FVIindex;
			while(width < sx && counter < collection.Count) {
				width += ((fenlerenTabItem)collection[counter]).Width;
				counter++;
			}
			return counter-1;
		}

		/// <summary>
		/// Needs at least one tab; both mouse handlers check for an empty collection before calling
		/// it.
		/// </summary>
		protected int getClickedItem(int xCoord) {
			int hi = 0;
			int lo = collection.Count-1;

			while(hi != lo) {
				int middle = 0;
				if((lo+hi)%2 >= 0.5)
					middle = ((lo+hi)/2)+1;
				else
					middle = (lo+hi)/2;

				Point coord = ((fenlerenTabItem)collection[middle]).LCoord;
				int la = coord.X;
				int ra = coord.X+((fenlerenTabItem)collection[middle]).Width;

				if(la < xCoord && ra < xCoord) {
					hi = middle;
					if ((lo - hi) == 1) {
						hi = lo;
					}
				} else if (la <= xCoord && ra >= xCoord) {
					hi = middle;
					lo = middle;
				} else if (la > xCoord) {
					lo = middle;
					if ((lo - hi) == 1) {
						lo = hi;
					}
				} else {
					hi = middle;
					lo = middle;
				}
			}
			return hi;
		}


		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
			// All tabs are drawn into this bitmap and copied in one DrawImage. OnPaintBackground
			// does nothing, so the bitmap supplies every pixel.
			System.Drawing.Bitmap paintArea = new Bitmap(this.Width, this.Height);
			System.Drawing.Graphics gr = Graphics.FromImage(paintArea);
			gr.Clear(this.BackColor);
			Pen pen = new Pen(Color.Black);
			pen.Dispose();

			int firstVisibleItem = getFirstVisibleItem(this.topX);
			// With no tabs lastVisibleItem is -1, so the loop draws nothing and only the cleared
			// background is copied.
			int lastVisibleItem = collection.Count > 0 ? getLastVisibleItem(firstVisibleItem) : -1;
			for (int j = firstVisibleItem; j < lastVisibleItem+1; j++) {
				DrawBounds(gr, j);
				DrawText(gr, j);
			}
			//draw blank
			e.Graphics.DrawImage(paintArea, 0, 0);
			paintArea.Dispose();
			gr.Dispose();

			base.OnPaint(e);
		}

		protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e) {
		}

		protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e) {
			// A click with no tabs selects nothing.
			if (collection.Count == 0) {
				base.OnMouseDown (e);
				return;
			}
			int idx = getClickedItem(e.X);
			fenlerenTabItem item = (fenlerenTabItem)collection[idx];
			SelectedEventArgs args = new SelectedEventArgs(true);
			// The first selection sets the tab's flag before raising the event. A later change
			// raises the event once selected holds the new tab but before that tab's flag is set.
			if(selected==null) {
				selected = item;
				selected.selected = true;
				OnSelectedChanged(args);
			} else if (item != selected) {
				selected.selected = false;
				selected = item;
				OnSelectedChanged(args);
				selected.selected = true;
			}
			this.Invalidate();
			base.OnMouseDown (e);
		}

		protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e) {
			if (collection.Count == 0) {
				base.OnMouseUp (e);
				return;
			}
			int idx = getClickedItem(e.X);
			fenlerenTabItem item = (fenlerenTabItem)collection[idx];
			SelectedEventArgs args = new SelectedEventArgs(true);
			// Mouse up only moves an existing selection, so pressing on one tab and releasing over
			// another ends with the second one selected.
			if(selected != null) {
				if (item != selected) {
					selected.selected = false;
					selected = item;
					selected.selected = true;
					OnSelectedChanged(args);
				}
			}
			this.Invalidate();
			base.OnMouseUp (e);
		}

		protected override void OnClick(System.EventArgs e) {
			base.OnClick (e);
		}
	}
}
