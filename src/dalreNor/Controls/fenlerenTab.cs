/*
 * Tab strip control that keeps its item headers in an inner scrolling panel, Messages, placed
 * along its bottom edge, and shows the selected item's tabsheet panel in the space above.
 * Selection can come from the Selected or SelectedIndex setters, key presses, gaining focus, or
 * the inner panel's SelectedChanged event. Each path removes the old tabsheet from Controls, sizes
 * and adds the new one, and raises BeforeSelectedIndexChanged and then SelectedIndexChanged.
 * Header positions are LCoord X values laid end to end, so adding, removing or resizing an item
 * shifts the items after it and adjusts the content width and Messages.vs.Maximum.
 * Messages.vs.Value is compared with those X values as the horizontal view offset.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.Collections.Generic;

using dalreNor.Core;

namespace dalreNor.Controls
{
	public class fenlerenTab : System.Windows.Forms.Control
	{
		//fields
		private Font font;
		private Pen bPen;
		/// <summary>
		/// Holds the headers; its contents panel owns the item collection, the selection color and
		/// a mirror of the selected item.
		/// </summary>
		private fenlerenTabAutoScrollPanel Messages;
		/// <summary>
		/// Copied into each item's maxTextLength when it is added, so changing it later leaves
		/// existing items unchanged.
		/// </summary>
		public int maxTabCaptionLength = 25;
		private bool scrollToEnd;
		private  fenlerenTabItem selected;
		/// <summary>
		/// Created by Memo when an item asks to be edited; it is null until the first such request
		/// and again once the box has closed.
		/// </summary>
		private TextBox tbMemo;
		public object Tag;
		private fenlerenBitmap _TabIcons;
		
		public fenlerenTab()
		{
			font = new Font("Tahoma", 8, FontStyle.Regular);
			bPen = new Pen(Color.Black);

			Messages = new fenlerenTabAutoScrollPanel();
			Messages.Click += new EventHandler(this.Messages_Click);

			Messages.contents.MouseDown += new MouseEventHandler(this.SelectLine_MouseDown);			
			Messages.contents.MouseUp += new MouseEventHandler(this.SelectLine_MouseUp);			
			Messages.contents.Click += new EventHandler(this.SelectLine_Click);
			Messages.contents.SelectedChanged += new fenlerenTabPanelEx.SelectedHandler(this.Selected_Changed);
			
			//control	
			this.BackColor = SystemColors.ScrollBar;
			
			Messages.BackColor = this.BackColor;
			Messages.Parent = this;
			Messages.Inset = 0;
					
			scrollToEnd = false;
			TabStop = false;	
		}
		protected override void Dispose(bool disposing)
		{
			this.font.Dispose();
			this.bPen.Dispose();
			base.Dispose(disposing);
		}
		~fenlerenTab(){}
		/// <summary>
		/// True when any part of the item lies within the view range from vs.Value to vs.Value plus
		/// Messages.Width. For example, with Value 100 and width 200, an item at X 40 and width 50
		/// ends at 90 and is hidden, while one at X 290 is visible.
		/// </summary>
		public bool VisibleTab(fenlerenTabItem item)
		{
			Point p = item.LCoord;
			int x = Messages.vs.Value;
			if (p.X + item.Width < x || p.X > x + Messages.Width)
				return false;

			return true;
		}

		//property
		public override Font Font
		{
			get{return font;}
			set{font = value;}
		}
		public fenlerenBitmap TabIcons
		{
			get{return _TabIcons;}
			set{_TabIcons = value;}
		}
		
		public override Color BackColor
		{
			get{return base.BackColor;} 
			set
			{
				base.BackColor = value;
				Messages.BackColor = value;
				Messages.contents.BackColor = value;
			}
		}
		public override string Text
		{
			get
			{
				string s;
				
				if (Selected != null)
				{
					// While no memo box is open, or if the access throws, the selected item's own
					// text is returned instead.
					try {s = tbMemo.SelectedText;}
					catch {s = Selected.Text;}
				}
				else
					return "";
				
				return s;
			}
		}
		public Color SelectionColor
		{
			get{return Messages.contents.selectioncolor;}
			set{Messages.contents.selectioncolor = value;}
		}
		public int ScrollBarWidth
		{
			get{return Messages.vs.Width;}
			set{Messages.vs.Width = value;}
		}
		public bool ScrollToEnd
		{
			get{return scrollToEnd;}
			set{scrollToEnd = value;}
		}
		public fenlerenTabItem Selected
		{
			get{return this.selected;}
			set
			{
				// Assigning the current item again does nothing, so the events fire only on a real
				// change.
				if (value == this.selected) return;
							
				if (this.selected == null)
				{
					if (value != null)
					{
						// The before event gets the new item as sender while selected still holds
						// the old value, so handlers can still read the outgoing tab.
						OnBeforeSelectedIndexChanged(value, EventArgs.Empty);
						this.selected = value;

						this.selected.selected = true;
						Messages.contents.selected = value;
						Messages.contents.selected.selected = true;
						
						// The page fills the area above the header strip, which is the control
						// height minus the strip height, starting at the origin.
						this.selected.tabsheet.Size = new Size(this.Width, this.Height - Messages.contents.Height);
						this.selected.tabsheet.Location = new Point(0, 0);
						this.Controls.Add(this.selected.tabsheet);
						this.selected.tabsheet.BackColor = Messages.contents.selectioncolor;
						this.selected.FlashEnable = false;
						
						OnSelectedIndexChanged(value, EventArgs.Empty);
						return;
					}
					else return;
				}
				else
				{	
					// The old page is removed before the new one is added, so only the selected
					// item's tabsheet is a child of this control.
					if (this.selected != null) this.Controls.Remove(this.selected.tabsheet);

					if (value != null && this.selected != value)
					{
						this.selected.selected = false;
						Messages.contents.selected.selected = false;

						OnBeforeSelectedIndexChanged(value, EventArgs.Empty);
						
						this.selected = value;

						this.selected.selected = true;
						Messages.contents.selected = value;
						Messages.contents.selected.selected = true;
						
						if (this.selected != null)
						{
							this.selected.tabsheet.Size = new Size(this.Width, this.Height - Messages.contents.Height);
							this.selected.tabsheet.Location = new Point(0, 0);
							this.Controls.Add(this.selected.tabsheet);
							this.selected.tabsheet.BackColor = Messages.contents.selectioncolor;
							this.selected.FlashEnable = false;
						}
						
						Messages.contents.Invalidate();
						OnSelectedIndexChanged(value, EventArgs.Empty);
						return;
					}
					else
					{
						if (this.selected != null && this.selected == value)
						{
							this.selected.selected = true;
							Messages.contents.selected.selected = true;
						}
						return;
					}
				}
			}
		}
		public int SelectedIndex
		{
			get
			{
				// Returns -1 when nothing is selected or the selected item is no longer in the
				// collection. The setter ignores indexes that are out of range.
				if (selected != null && Messages.contents.collection.Contains(selected))
					return Messages.contents.collection.IndexOf(selected);
				else
					return -1;
			}
			set
			{
				if (value >= 0 && value < Messages.contents.collection.Count)	
				{	
					this.Selected = (fenlerenTabItem) Messages.contents.collection[value];
					Point p = selected.LCoord;
					int x = Messages.vs.Value;
					
					// Scrolls when the header is partly out of view. For example, at X 300 with
					// width 60 and panel width 200, xx is 300-200+60+50 = 210, so the view covers
					// 210 to 410 and leaves 50 pixels to the right of the header.
					if (p.X < x || p.X + selected.Width > x + Messages.Width)
					{
						int xx = p.X - Messages.Width + selected.Width + 50;
						if (xx < 0) xx = 0;
						Messages.vs.Value = xx;
					}					
				}
			}
		}
		public int Count
		{
			get{return Messages.contents.collection.Count;}
		}
		public Panel this[int index]
		{
			get{return index >= Messages.contents.collection.Count || index < 0 ? null : ((fenlerenTabItem) Messages.contents.collection[index]).tabsheet;}
		}
		public Color SelectedTabColor
		{
			get{return Messages.contents.selectioncolor;}
			set
			{
				Messages.contents.selectioncolor = value;
			}
		}

		public event SelectedHandler SelectedIndexChanged;
		public event SelectedHandler BeforeSelectedIndexChanged;
		
		//method
		public fenlerenTabAutoScrollPanel Add(fenlerenTabItem fenlerenItem)
		{
			fenlerenItem.maxTextLength = maxTabCaptionLength;
			
			fenlerenItem.EventAsMemo += new global::dalreNor.Controls.fenlerenTabItem.MemoHandler(this.Memo);
			fenlerenItem.RefreshItem += new global::dalreNor.Controls.fenlerenTabItem.RefreshItemHandler(this.fenlerenItem_RefreshItem);
			fenlerenItem.ItemResized += new global::dalreNor.Controls.fenlerenTabItem.ItemResizedHandler(this.fenlerenItem_ItemResized);
			
			fenlerenItem.Width = 50;
			fenlerenItem.TabIcons = _TabIcons;

            fenlerenItem.PrepareText();
			fenlerenItem.CalculateWidth();
			fenlerenItem.imageindex = -1;
			Messages.Add(fenlerenItem);
			Messages.CheckScrollBars();
			fenlerenItem.tabsheet.Size = new Size(this.Width, this.Height - Messages.contents.Height);
			fenlerenItem.tabsheet.Location = new Point(0, 0);
			fenlerenItem.tabsheet.BackColor = Messages.contents.selectioncolor;

			if (scrollToEnd)
			{
				// For example, with Maximum 500 and panel width 200, the view offset becomes 300;
				// when the content is narrower than the panel, no scrolling happens.
				int mx = Messages.vs.Maximum - Messages.Width;
				if (mx > 0) Messages.vs.Value = mx;
			}
			return Messages;
		}
		/// <summary>
		/// The font and color are set after Add. The first item added is selected through
		/// SelectedIndex, which also raises both selection events.
		/// </summary>
		public fenlerenTabItem AddItem(string text, Color color)
		{
			fenlerenTabItem fenleren = new fenlerenTabItem(text, maxTabCaptionLength);
			Add(fenleren);
			fenleren.Font = this.Font;
			fenleren.BackColor = color;

			if (Messages.contents.collection.Count == 1) SelectedIndex = 0;
			return fenleren;
		}		
		/// <summary>
		/// Indexes out of range are ignored. Every later header shifts left by the removed width;
		/// for example, removing an 80-pixel item moves the next one from X 130 to X 50, and the
		/// content width and scroll maximum shrink by 80.
		/// </summary>
		public void RemoveItem(int index)
		{
			if (index < 0 || index >= Messages.contents.collection.Count) return;

			fenlerenTabItem fenleren = GetItem(index);
			int deltaWidth = fenleren.Width;
			Messages.contents.collection.Remove(fenleren);

			if (fenleren == Selected)
			{
				// The before event here gets this control as sender, not an item, and the
				// selection then moves to the previous index, or to the new first item when the
				// first was removed.
				OnBeforeSelectedIndexChanged(this, EventArgs.Empty);
				
				SelectedIndex = index > 0 ? index - 1 : 0;
			}
			
			for (int i = index; i < Messages.contents.collection.Count; i++)
			{
				fenleren = GetItem(i);
				Point p = fenleren.LCoord;
				int newX = p.X - deltaWidth;
				
				fenleren.LCoord = new Point(newX, p.Y);
				p = fenleren.LCoord;
			}

			Messages.contents.Width -= deltaWidth;
			Messages.vs.Maximum -= deltaWidth;

			Messages.CheckScrollBars();
			Messages.contents.Invalidate();
		}
		public void RemoveItem(fenlerenTabItem item)
		{
			int index = GetIndex(item);
			RemoveItem(index);
		}
		public fenlerenTabItem GetItem(int index)
		{
			if (index >= Messages.contents.collection.Count || index < 0) return null;

			return (fenlerenTabItem) Messages.contents.collection[index];
		}
		public int GetIndex(fenlerenTabItem item)
		{
			if (Messages.contents.collection.Contains(item))
				return Messages.contents.collection.IndexOf(item);

			return -1;
		}
		public int ItemsCount()
		{
			return Messages.contents.collection.Count;
		}
		/// <summary>
		/// p.X plus contents.Left is the header's left edge within the strip. When it is negative,
		/// the offset drops by that amount; for example, -30 lowers Value by 30.
		/// </summary>
		private void LineUp(fenlerenTabItem item)
		{
			Point p = item.LCoord;
			
			int left = p.X + Messages.contents.Left;

			if (left < 0) Messages.vs.Value += left;
		}
		/// <summary>
		/// Computes the header's right edge within the strip and scrolls by the overflow past the
		/// control width. For example, X 180 and width 60 with Left and Inset at 0 give 240, so
		/// with Width 200 the offset grows by 40.
		/// </summary>
		private void LineDown(fenlerenTabItem item)
		{
			Point p = item.LCoord;
			
			int right = p.X + 2 * Messages.Inset + Messages.contents.Left + item.Width;

			if (right > Width)
			{
				right -= Width;
				Messages.vs.Value += right;
			}
		}
		/// <summary>
		/// Scrolls to the end using the same rule as Add. When Focus is true, it also takes focus
		/// and selects the last item.
		/// </summary>
		public void ForceScrollToEnd(bool Focus)
		{
			int mx = Messages.vs.Maximum - Messages.Width;
			if (mx > 0) Messages.vs.Value = mx;
			if (Focus)
			{
				this.Focus();
				fenlerenTabItem fenleren = GetItem(ItemsCount() - 1);
				this.Selected = fenleren;
			}			
		}
		
		//events
		private void SelectLine_MouseDown(object sender, MouseEventArgs e)
		{
			// Panel mouse events are raised again as this control's own, with a click count of 1
			// and Y reduced by the view offset.
			MouseEventArgs mee = new MouseEventArgs(e.Button, 1, e.X, e.Y - Messages.vs.Value, 0);
			OnMouseDown(mee);
		}
		private void SelectLine_MouseUp(object sender, MouseEventArgs e)
		{
			MouseEventArgs mee = new MouseEventArgs(e.Button, 1, e.X, e.Y - Messages.vs.Value, 0);

			// After a release, the selected header is scrolled into view with the same rule and
			// 50-pixel margin as the SelectedIndex setter; with no selection nothing scrolls.
			if (selected != null)
			{
				Point p = selected.LCoord;
				int x = Messages.vs.Value;
						
				if (p.X < x || p.X + selected.Width > x + Messages.Width)
				{
					int xx = p.X - Messages.Width + selected.Width + 50;
					if (xx < 0) xx = 0;
					Messages.vs.Value = xx;
				}
			}
			
			OnMouseUp(mee);
		}
		private void SelectLine_Click(object sender, EventArgs e)
		{
			base.OnClick(e);
		}
		/// <summary>
		/// Handles a selection made inside the header panel, with the item as sender and e.selected
		/// as its new flag. Unlike the Selected setter, it does not skip the case where the item is
		/// already selected, and it repaints the whole control.
		/// </summary>
		private void Selected_Changed(object sender, fenlerenTabPanelEx.SelectedEventArgs e)
		{
			if (this.selected != null)
				this.Controls.Remove(this.selected.tabsheet);
			
			fenlerenTabItem fenleren = (fenlerenTabItem)sender;
			if (this.selected != null) this.selected.selected = false;
			
			OnBeforeSelectedIndexChanged(sender, EventArgs.Empty);
			
			this.selected = fenleren;
			this.selected.selected = e.selected;

			if (this.selected != null)
			{
				this.selected.tabsheet.Size = new Size(this.Width, this.Height - Messages.contents.Height);
				this.selected.tabsheet.Location = new Point(0, 0);
				this.Controls.Add(this.selected.tabsheet);
				this.selected.tabsheet.BackColor = Messages.contents.selectioncolor;
				this.selected.FlashEnable = false;
			}

			OnSelectedIndexChanged(sender, EventArgs.Empty);
			Invalidate();
		}
		private void Messages_Click(object sender, EventArgs e)
		{
			base.OnClick(e);
		}
		/// <summary>
		/// e.delta is the item's width change. For example, +12 widens the content and the scroll
		/// maximum by 12 and moves every header after the sender 12 pixels right.
		/// </summary>
		private void fenlerenItem_ItemResized(object sender, ChangedEventArgs e)
		{
			Messages.contents.Width += e.delta;
			Messages.vs.Maximum += e.delta;
			
			fenlerenTabItem item = (fenlerenTabItem)sender;
			int index = GetIndex(item);
			
			for (int i = index + 1; i < Messages.contents.collection.Count; i++)
			{
				item = GetItem(i);
				Point p = item.LCoord;
				int x = p.X + e.delta;
				
				item.LCoord = new Point(x, p.Y);
			}
			
			Messages.contents.Invalidate();
		}
		private void fenlerenItem_RefreshItem(object sender, EventArgs e)
		{
			Messages.contents.Invalidate();
		}
		/// <summary>
		/// Places a multiline TextBox over the item's header inside the content panel, filled with
		/// the item text. The box disposes itself when it loses focus.
		/// </summary>
		private void Memo(object sender, EventArgs e)
		{
			fenlerenTabItem item = (fenlerenTabItem)sender;
			
			tbMemo = new TextBox();
			tbMemo.Multiline = true;
			tbMemo.AcceptsReturn = true;
			tbMemo.AcceptsTab = true;
			tbMemo.Text = item.Text;
			tbMemo.Size = item.Size;
			Point p = item.LCoord;
			tbMemo.Parent = Messages.contents;
			tbMemo.Location = p;
			tbMemo.Show();
			tbMemo.Focus();
			tbMemo.LostFocus+=new EventHandler(tb_lostfocus);
		}
		private void tb_lostfocus(object sender, EventArgs e)
		{
			TextBox tb = (TextBox)sender;
			if (tb == tbMemo) tbMemo = null;
			tb.Dispose();
		}

		//virtual	
		protected virtual void OnSelectedIndexChanged(object sender, EventArgs e)
		{
			if (SelectedIndexChanged != null)
				SelectedIndexChanged(sender, EventArgs.Empty);
		}
		protected virtual void OnBeforeSelectedIndexChanged(object sender, EventArgs e)
		{
			if (BeforeSelectedIndexChanged != null)
				BeforeSelectedIndexChanged(sender, EventArgs.Empty);
		}
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
		}
		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
		}
		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
		}
        /// <summary>
        /// Up or A moves to the previous tab and Down or Z to the next, stopping at both ends
        /// without wrapping. The header is scrolled into view only after the selection has changed.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
			if (selected != null)
			{
				Keys k = e.KeyCode;
				
				if (k == Keys.Up || k == Keys.A)
				{
					int index = GetIndex(selected);
					if (index > 0)
					{
						fenlerenTabItem item = GetItem(index - 1);
						Selected = item;
						LineUp(selected);
					}
				}
				if (k == Keys.Down || k == Keys.Z)				
				{
					int index = GetIndex(selected);
					if (index < Messages.contents.collection.Count - 1)
					{
						fenlerenTabItem item = GetItem(index + 1);
						Selected = item;
						LineDown(selected);
					}
				}
			}
			Messages.contents.Invalidate();
			base.OnKeyDown(e);
        }
		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus(e);
		}
		/// <summary>
		/// On first focus with items present, the last item is selected; otherwise the selected
		/// flags of the current item are set again.
		/// </summary>
		protected override void OnGotFocus(EventArgs e)
		{
			if (ItemsCount() > 0)
			{
				if (Selected == null)
				{
					fenlerenTabItem item = GetItem(ItemsCount() - 1);
					Selected = item;
				}
				else
				{
					selected.selected = true;
					Messages.contents.selected.selected = true;
				}
			}
			Messages.contents.Invalidate();
			base.OnGotFocus(e);
		}
		protected override void OnParentChanged(EventArgs e)
		{
			base.OnParentChanged(e);
		}
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			
			// Keeps the header strip at the bottom and resizes every page, not only the selected
			// one, so a later switch shows a page of the right size.
			Messages.Top = Height - Messages.contents.Height;
			
			for (int i = 0; i < Messages.contents.collection.Count; i++)
			{
				this[i].Height = Height - Messages.Height;
				this[i].Width = Width;
			}
			
			Messages.Invalidate();
			Invalidate();
		}
		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
		{
			base.OnPaint (e);
		}
	}
}
