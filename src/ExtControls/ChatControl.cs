/*
 * A scrollable chat view for Windows Forms that stacks messages vertically, paints them through an
 * off-screen bitmap, and supports whole-message or text-range selection, keyboard stepping, drag
 * auto-scroll, hints and a shared context menu for text and links. Every change to content or
 * layout follows the same order: re-measure messages if needed, rebuild coords1/coords2 in content
 * coordinates, reset the scroll bar range, then repaint. Painting subtracts scroll_bar.Value to
 * map content coordinates into the view, and uses the binary search in GetItemIndexes to find
 * visible messages. The control implements ChatGrData and passes itself to each Message, which
 * calls back for fonts, brushes, smileys, clickable regions and link hits while it measures and
 * paints. The menu, selection timer and paint buffer are static and shared by every instance, and
 * cont_menu_control records which control the menu handlers act on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;

using OpenNETCF.Windows.Forms;

namespace ExtControls
{
    /// <summary>
    /// Messages live in items, in display order; everything positional is derived from them by
    /// CalculateCoordinates.
    /// </summary>
    public class ChatControl : Control,ChatGrData
    {
        /// <summary>
        /// Shared by all instances: once assigning the context menu throws in OnPaint, no control
        /// tries again.
        /// </summary>
        private static bool support_context_menu = true;
        private int font_size = 8;
        /// <summary>
        /// Set by OnColorsChanged; PaintOnGraphics rebuilds fonts, brushes and pens before drawing
        /// while it is set, then clears it.
        /// </summary>
        private bool colors_changed = true;
        /// <summary>
        /// Raw drag selection: begin is the press anchor and end follows the pointer, so begin may
        /// lie after end; GetRealSelection puts them in order.
        /// </summary>
        private Selection selection;
        /// <summary>
        /// Last position reported while dragging; a move repaints only when the new position
        /// differs from it.
        /// </summary>
        private SelectionData last_sel_pos;
        /// <summary>
        /// Press anchor for a drag; message is -1 when no button is held, and OnMouseUp resets it
        /// to that.
        /// </summary>
        private SelectionData click_sel_pos;
        private ChatSelectType sel_type;
        private ChatColors colors;
        private List<Message> items = new List<Message>();
        /// <summary>
        /// Clickable regions registered by messages through AddVisibleObject during a paint;
        /// cleared at the start of each paint and hit-tested in view coordinates by DoMouseClick.
        /// </summary>
        private List<ChatControlObj> visible_objects = new List<ChatControlObj>();
        private const int sel_light = -32;
        /// <summary>
        /// Width at the last paint, -1 before the first one; OnResize reflows text only when the
        /// width differs from it.
        /// </summary>
        private int last_ctrl_width=-1;
        /// <summary>
        /// While set, BufferedInvalidate, SetScrollbarValues and SetScrollbarPos return at once;
        /// UnlockPaint catches up on all three.
        /// </summary>
        private bool paint_locked=false;
        /// <summary>
        /// Between StartChangeProperties and StopChangeProperties, ReformatTextInternal only sets
        /// this instead of working, and StopChangeProperties reflows once if it was set.
        /// </summary>
        private bool have_to_reformatted=false;
        private bool mass_changes=false;
        private Font text_font;
        private Font header_font;
        private Font link_font;
        private Brush other_text_brush;
        private Brush inc_text_brush;
        private Brush out_text_brush;
        private Brush inc_header_brush;
        private Brush out_header_brush;
        private Brush ctrl_back_brush;
        private Brush inc_brush;
        private Brush out_brush;
        private Brush sys_info_brush;
        private Brush auth_brush;
        private Brush hist_inc_bush;
        private Brush hist_out_brush;
        private Brush sel_brush;
        private Pen sel_pen;
        private Pen delim_pen;
        private VScrollBar scroll_bar;
        /// <summary>
        /// coords1[i] is the top and coords2[i] the bottom of message i in content pixels; both
        /// rise with i, which GetItemIndexes relies on for binary search.
        /// </summary>
        private int[] coords1;
        private int[] coords2;
        /// <summary>
        /// One bitmap shared by all instances for double buffering; it only ever grows.
        /// </summary>
        private static Bitmap buffer_bitmap;
        private bool use_delim;
        private bool last_smiles_enabled=false;
        private bool text_changed=false;
        /// <summary>
        /// Vertical padding added above and below each message; equal to horiz_ident after
        /// construction.
        /// </summary>
        private int indent_size;
        /// <summary>
        /// Horizontal padding on each side of the text; wrap width is the drawing width minus twice
        /// this.
        /// </summary>
        private int horiz_ident;
        /// <summary>
        /// Last pointer position, kept so the selection timer can extend the selection without a
        /// new mouse event; OnLinkHit sets both to -1.
        /// </summary>
        private int last_mouse_x=0;
        private int last_mouse_y=0;
        private int border_width;
        /// <summary>
        /// Index of the highlighted message, or -1 for none; kept within -1..Count-1.
        /// </summary>
        private int curr_item_index = -1;
        private ChatSmilesData smiles=null;
        /// <summary>
        /// Hint text drawn by OnShowText; null means no hint, and adding, scrolling, resizing or
        /// clearing resets it.
        /// </summary>
        private string hint_text = null;
        private Point hint_point;
        private static MenuItem mni_clear_all=new MenuItem();
        private static MenuItem mni_copy=new MenuItem();
        private static MenuItem mni_copy_link = new MenuItem();
        private static MenuItem mni_open_link = new MenuItem();
        private static ContextMenu mn_main = new ContextMenu();
        private static Timer tmr_selection=new Timer();
        /// <summary>
        /// The instance the shared menu handlers act on; set on each paint and on each link hit.
        /// </summary>
        private static ChatControl cont_menu_control = null;
        /// <summary>
        /// Address of the last link hit; the Copy Link and Open Link handlers read it.
        /// </summary>
        private static string last_link_address=null;
        /// <summary>
        /// Decides which menu items are enabled; EvtPopup resets it to Text, and a link hit during
        /// the simulated click sets it to Link.
        /// </summary>
        private static ContestMenuMode curr_cm_mode = ContestMenuMode.Text;

        enum ContestMenuMode {Text,Link}
        /// <summary>
        /// Builds the shared context menu once for the whole type, with Copy and Clear for text, a
        /// separator, then Copy Link and Open Link; EvtPopup configures it on each opening.
        /// </summary>
        static ChatControl()
        {
            mni_copy.Text = "Copy";
            mni_copy.Click += new EventHandler(EvtCopyText);
            mn_main.MenuItems.Add(mni_copy);
            mni_clear_all.Text = "Clear all";
            mni_clear_all.Click += new EventHandler(EvtClear);
            mn_main.MenuItems.Add(mni_clear_all);
            MenuItem mni_separator = new MenuItem();
            mni_separator.Text = "-";
            mn_main.MenuItems.Add(mni_separator);
            mni_copy_link.Text = "Copy Link";
            mni_copy_link.Click += new EventHandler(EvtCopyLink);
            mn_main.MenuItems.Add(mni_copy_link);
            mni_open_link.Text = "Open Link";
            mni_open_link.Click += new EventHandler(EvtOpenLink);
            mn_main.MenuItems.Add(mni_open_link);
            mn_main.Popup += new EventHandler(EvtPopup);
        }

        /// <summary>
        /// Sets defaults, adds the scroll bar as a child, derives padding from the screen size and
        /// fills the color table; CreateGraphicsData runs last so the brushes come from these
        /// colors.
        /// </summary>
        public ChatControl()
        {
            sel_type = ChatSelectType.Message;
            // No press anchor yet, so a move before the first press selects nothing.
            click_sel_pos.message = -1;
            colors=new ChatColors(new ChatColorChangedD(OnColorsChanged));
            scroll_bar = new VScrollBar();
            scroll_bar.Width = SystemInformationEx.VerticalScrollBarWidth;
            Controls.Add(scroll_bar);
            scroll_bar.ValueChanged+=new EventHandler(ScrollBarValueChanged);
            int scr_width,scr_height;
            scr_width = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
            scr_height = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;
            // Padding scales with the smaller screen side: a 240 by 320 screen gives 240 / 120 = 2
            // pixels.
            horiz_ident = (scr_width<scr_height?scr_width:scr_height) / 120;
            border_width = 0;
            use_delim = true;
            indent_size = horiz_ident;
            ColorValues[ChatColorType.DefaultText] = Color.Black;
            ColorValues[ChatColorType.IncomingText] = Color.Black;
            ColorValues[ChatColorType.OutgoingText] = Color.Black;
            ColorValues[ChatColorType.Delim]=Color.Gray;
            ColorValues[ChatColorType.IncomingHeader] = Color.Gray;
            ColorValues[ChatColorType.OutgoingHeader] =Color.Gray;
            ColorValues[ChatColorType.IncomingBack] = Color.FromArgb(0xE6FEDE);
            ColorValues[ChatColorType.OutgoingBack] = Color.FromArgb(0xF2F2F2);
            ColorValues[ChatColorType.HistInc] = Color.FromArgb(0xE0E0FF);
            ColorValues[ChatColorType.HistOutg] = Color.FromArgb(0xD0D0EF);
            ColorValues[ChatColorType.SysInfoBack] = Color.FromArgb(0xD0D0FF);
            ColorValues[ChatColorType.AuthReq] = Color.FromArgb(0xFFC0C0);
            ColorValues[ChatColorType.Selection] = Color.Aqua;
            CreateGraphicsData();
        }

        public ChatColors ColorValues
        {
            get 
            {
                return colors;
            }
        }

        /// <summary>
        /// Setting a new size reflows all messages through ReformatTextInternal, which is deferred
        /// while a batch of changes is open.
        /// </summary>
        public int FontSize 
        {
            get 
            {
                return font_size;
            }

            set 
            {
                if (font_size == value) return;
                font_size = value;
                ReformatTextInternal(false);
            }
        }

        public ChatSelectType SelectionType
        {
            get 
            {
                return sel_type;
            }

            // Switching mode drops any text selection, since the two modes interpret clicks
            // differently.
            set 
            {
                if (sel_type == value) return;
                sel_type = value;
                selection.used = false;
                Invalidate();
            }
        }

        public int BorderSize 
        {
            get 
            {
                return border_width;
            }

            // Only stores the width; layout and scroll bar pick it up on the next
            // CalculateCoordinates, SetScrollbarPos or paint.
            set 
            {
                border_width = value;
            }
        }

        public int Count 
        {
            get 
            {
                return items.Count;
            }
        }

        public int CurrentIndex 
        {
            get 
            {
                return curr_item_index;
            }
            set 
            {
                // An unchanged index still repaints once after AddMessage has set text_changed, so
                // the new message is drawn.
                if (curr_item_index==value && !text_changed) return;
                // -1 is allowed and means no current message; anything below -1 or past the last
                // message throws.
                if (value < -1 || value >= items.Count) 
                    throw new IndexOutOfRangeException("ChatControl.CurrentIndex (value=" + value + ")");
                curr_item_index = value;
                BufferedInvalidate();
                text_changed = false;
            }
        }

        public ChatSmilesData Smiles 
        {
            set 
            {
                smiles = value;
            }
        }

        public bool UseDelim 
        {
            get 
            {
                return use_delim;
            }

            // The delimiter adds one pixel after each message, so coordinates and scroll range
            // must be rebuilt.
            set 
            {
                if (use_delim == value) return;
                use_delim = value;
                CalculateCoordinates();
                SetScrollbarValues();
                Invalidate();
            }
        }

        public void StartChangeProperties() 
        {
            have_to_reformatted = false;
            mass_changes = true;
        }

        /// <summary>
        /// Graphics data is rebuilt even when nothing was marked for reflow, so color and font
        /// changes made in the batch take effect.
        /// </summary>
        public void StopChangeProperties() 
        {
            mass_changes = false;
            if (have_to_reformatted)
                ReformatTextInternal(true);
            CreateGraphicsData();
        }


        public void LockPaint() 
        {
            paint_locked = true;
        }

        /// <summary>
        /// Repaints, either at once through the buffer or queued, then updates the scroll bar range
        /// and position that were skipped while locked.
        /// </summary>
        public void UnlockPaint(Boolean buffered_inv) 
        {
            paint_locked = false;
            if (buffered_inv) 
                BufferedInvalidate();
            else 
                Invalidate();
            SetScrollbarValues();
            SetScrollbarPos();
        }

        /// <summary>
        /// index must be valid, as RemoveAt throws otherwise; the current index is clamped to the
        /// new last message, and becomes -1 when the list empties.
        /// </summary>
        public void DeleteMessage(int index) 
        {
            items.RemoveAt(index);
            if (curr_item_index >= items.Count) curr_item_index = items.Count - 1;
            selection.used = false;
            CalculateCoordinates();
            SetScrollbarValues();
            BufferedInvalidate();
        }

        /// <summary>
        /// Appends a message, or extends the last one when concat_last_mess is set and that message
        /// has the same type. Text wraps at the drawing width minus the side padding. The view is
        /// not scrolled; text_changed makes the next CurrentIndex assignment repaint even with the
        /// same value.
        /// </summary>
        public void AddMessage(ChatMessageType type, string time, string from, string text, bool smiles_enabled, bool concat_last_mess) 
        {
            Graphics gr = CreateGraphics();
            int width = GetGrWidth() - 2*horiz_ident;
            bool add = true;
            hint_text = null;

            if (concat_last_mess) 
            {
                if (items.Count!=0) 
                {
                    Message prev = items[items.Count-1];                
                    if (prev.Type==type) 
                    {
                        // concat message line
                        add = false;                    
                    }
                }
            }

            Message m;
            if (add)
                m = new Message(type);
            else
                m = items[items.Count-1];

            // Remembered so later reflows by ReformatText, FontSize or resizing use the same
            // smiley setting.
            last_smiles_enabled = smiles_enabled;

            // A null or empty time adds no header; incoming types get "> [time] ", outgoing types
            // "< [time] ", and other types just "[time] ".
            if (time != null && time.Length!=0) 
            {
                String hdr= "[" + time + "] ";
                string arrow = null;
                switch (type)
                {
                    case ChatMessageType.Incoming:
                    case ChatMessageType.HistIncoming:
                        arrow = ">";
                        break;
                    case ChatMessageType.Outgoing:
                    case ChatMessageType.HistOutgoing:
                        arrow = "<";
                        break;
                }
                if (arrow!=null)
                    m.ParseAndAddText(arrow + " " + hdr, gr, width, this, Element.ElType.Header, header_font, false);
                else
                    m.ParseAndAddText(hdr, gr, width, this, Element.ElType.Header, header_font, false);
            }

            if (from != null) 
                m.ParseAndAddText(from+": ", gr, width, this, Element.ElType.Header, header_font, false);
            
            m.ParseAndAddText(text, gr, width, this, Element.ElType.Other, text_font, smiles_enabled);
            // Ends the text with a line break; on a concatenated message each call adds its own
            // lines after the earlier ones.
            m.AddLF(true);
            gr.Dispose();

            if (add) 
                items.Add(m);

            // Order matters: coordinates first, so the scroll bar range fits the new data height
            // before repainting.
            CalculateCoordinates();
            SetScrollbarValues();
            BufferedInvalidate();
            text_changed = true;
        }

        /// <summary>
        /// Steps through the conversation in text-selection mode. The offset is clamped to -1 or
        /// +1. If the current message runs off the screen in the direction of travel, the view
        /// scrolls by SmallChange and the current message stays. Otherwise the next message becomes
        /// current. A message shorter than the view is brought into view; a taller one scrolls by a
        /// tenth of the view height. Scrolling up stops at the top.
        /// </summary>
        public void Scroll(int offset) 
        {
            if (curr_item_index == -1 || offset==0) return;
            if (curr_item_index >= Count) return;
            bool fast_virt=false;
            int c1, c2, c3, c4;

            if (offset > 1)
                offset = 1;
            if (offset < -1)
                offset = -1;

            int height=GetGrHeight();

            // Edge detection uses the scroll bar, so while it is disabled the whole content fits
            // and the index always moves.
            if (scroll_bar.Enabled) 
            {
                c1 = coords1[curr_item_index];
                c2 = coords2[curr_item_index];
                c3 = scroll_bar.Value;
                c4 = c3 + height;

                // Moving up with the top of the current message above the view, or down with its
                // bottom below the view, scrolls instead of changing message.
                if ((offset < 0) && (c1 < c3))
                    fast_virt = true;

                if ((offset > 0) && (c2 > c4))
                    fast_virt = true;
            }
            if (fast_virt) 
            {
                if (!scroll_bar.Enabled) return;
                scroll_bar.Value = Math.Max(0, scroll_bar.Value + scroll_bar.SmallChange * offset);
            }
            else 
            {
                int newidx = CurrentIndex + offset;
                if (newidx < 0)
                    newidx = 0;
                if (newidx >= Count)
                    newidx = Count - 1;
                CurrentIndex = newidx;
                // c4 is reused as the height of the new current message; for a 300 pixel view, a
                // 400 pixel message with offset 1 scrolls by 300 / 10 = 30 pixels.
                c4 = coords2[CurrentIndex] - coords1[CurrentIndex];
                if (c4 < height) 
                    AdjustViewPoint();
                else 
                    scroll_bar.Value = Math.Max(0, scroll_bar.Value + offset * height / 10);
            }       
        }

        /// <summary>
        /// Coordinates are rebuilt before the scroll bar is reset, so a data height of 0 disables
        /// the scroll bar.
        /// </summary>
        public void Clear() 
        {
            hint_text = null;
            items.Clear();
            CalculateCoordinates();
            scroll_bar.Value = 0;
            SetScrollbarValues();
            curr_item_index = -1;
            selection.used = false;
            Invalidate();
        }

        /// <summary>
        /// Does nothing when there is no text to copy, leaving the clipboard unchanged.
        /// </summary>
        public void CopyText() 
        {
            string txt = GetSelectedText();
            if (txt==null) return;
            dalreNor.Core.fenlerenClipboard.Text = txt;
        }

        /// <summary>
        /// Text mode without a drag returns the whole current message; with a drag it gathers each
        /// spanned message's part in order, joined by a line of four dashes. Message mode ignores
        /// any drag. Null means nothing to return.
        /// </summary>
        public string GetSelectedText() 
        {
            switch (sel_type) 
            {
                case ChatSelectType.Text:
                    if (!selection.used) 
                    {                                            
                        if (curr_item_index==-1 || curr_item_index>=Count) return null;                    
                        return items[curr_item_index].GetText();                    
                    }
                    else 
                    {
                        Selection select;                    
                        GetRealSelection(out select);
                        StringBuilder sb = new StringBuilder();                    
                        for (int i=select.begin.message; i<=select.end.message; i++) 
                        {
                            Message m = items[i];                        
                            m.GetText(select, sb, i);
                            if (i!=select.end.message) 
                                sb.Append("\r\n----\r\n");                        
                        }
                        return sb.ToString();                    
                    }                
                case ChatSelectType.Message:
                     if (curr_item_index==-1) return null;                    
                     return items[curr_item_index].GetText();                                   
                default:
                    return null;                    
            }            
        }

        /// <summary>
        /// Static, so new captions apply to the shared menu of every instance.
        /// </summary>
        public static void SetLangStrings(string copyStr,string clearStr,string copyLinkStr,string openLinkStr) {
            mni_copy.Text = copyStr;
            mni_clear_all.Text = clearStr;
            mni_copy_link.Text = copyLinkStr;
            mni_open_link.Text = openLinkStr;
        }

        public void ReformatText(bool use_smiley)
        {
            last_smiles_enabled = use_smiley;
            ReformatTextInternal(false);
        }

        /// <summary>
        /// A locked paint would leave the range stale, so the lock is lifted just for the range
        /// update and then restored.
        /// </summary>
        public void ScrollToBottom()
        {
            if (paint_locked)
            {
                paint_locked = false;
                SetScrollbarValues();
                paint_locked = true;
            }
            if (!scroll_bar.Enabled) return;
            // Maximum - LargeChange + 1 is the highest reachable value: a data height of 1000 in a
            // 300 pixel view gives 1000 - 300 + 1 = 701.
            scroll_bar.Value = scroll_bar.Maximum - scroll_bar.LargeChange + 1;
        }

        private static void EvtCopyText(object sender, EventArgs e) 
        {
            cont_menu_control.CopyText();
        }

        /// <summary>
        /// Runs as the menu opens: the mode goes back to Text, a click is simulated at the pointer
        /// with popup_menu set so the message under it becomes current without touching the
        /// selection, and a link hit during that click switches the mode to Link before the items
        /// are enabled.
        /// </summary>
        private static void EvtPopup(object sender, EventArgs e) 
        {
            curr_cm_mode = ContestMenuMode.Text;
            Point p = cont_menu_control.PointToClient(MousePosition);
            cont_menu_control.DoMouseClick(p.X, p.Y, true);
            cont_menu_control.ConfigureContextMenu(curr_cm_mode);
        }

        private static void EvtClear(object sender, EventArgs e)
        {
            cont_menu_control.Clear();
        }

        private static void EvtCopyLink(object sender, EventArgs e)
        {
            dalreNor.Core.fenlerenClipboard.Text = last_link_address;
        }

        private static void EvtOpenLink(object sender, EventArgs e)
        {
            string address = last_link_address;
            string lc_address = last_link_address.ToLower();
            if (!lc_address.StartsWith("http://") &&
                !lc_address.StartsWith("https://") &&
                !lc_address.StartsWith("mailto:")) {
                if (lc_address.IndexOf('@')!=-1)
                    address = "mailto:" + last_link_address;
                else
                    address = "http://" + last_link_address;
            }
            Process.Start(address, "");
        }

        /// <summary>
        /// Turns a view y into a content y, narrows the candidates with GetItemIndexes, then checks
        /// each in half-open [top, bottom) form, so a y on a delimiter pixel or below the last
        /// message gives -1.
        /// </summary>
        private int GetItemByYCrd(int y)
        {
            int index1, index2;
            int crd = y + scroll_bar.Value;
            bool ret;
            ret = GetItemIndexes(crd, crd, out index1, out index2);
            if (!ret) return -1;
            for (int i = index1; i <= index2; i++)
                if (coords1[i]<=crd && crd<coords2[i])
                    return i;
            return -1;
        }

        /// <summary>
        /// Makes the message under the point current, which clears it when the point hits no
        /// message. In text mode, a normal click sets the drag anchor and keeps an existing
        /// selection only when the click falls inside it. Last, the clickable regions from the last
        /// paint are hit-tested in view coordinates, stopping at the first hit.
        /// </summary>
        public void DoMouseClick(int x, int y, bool popup_menu) 
        {
            int index = GetItemByYCrd(y);
            CurrentIndex = index;
            int crd = y + scroll_bar.Value;
            if (index!=-1) 
            {
                switch (sel_type) 
                {
                    case ChatSelectType.Text: 
                        if (!popup_menu) 
                        {
                            Boolean got_pos;
                            using (Graphics g = CreateGraphics())
                                got_pos = items[index].CalcSelData(g, x, crd - coords1[index], this, ref click_sel_pos);
                            if (got_pos) 
                            {
                                click_sel_pos.message = index;
                                last_sel_pos = click_sel_pos;
                                if (selection.used) 
                                {
                                    Selection select;
                                    GetRealSelection(out select);
                                    if (click_sel_pos<select.begin || click_sel_pos>select.end)
                                        selection.used = false;
                                }
                            }
                            else 
                            {
                                selection.used = false;
                            }
                            BufferedInvalidate();
                        }
                        break;
                }
            }
            Boolean got_link=false;
            foreach (ChatControlObj obj in visible_objects) 
            {
                got_link = obj.DoHit(x, y);
                if (got_link)
                    break;
            }

        }

        /// <summary>
        /// Message mode moves the current message by one and scrolls it into view, ignoring moves
        /// past either end; from no current message, Down selects the first. Text mode passes -1 or
        /// +1 to Scroll, and other keys give 0, which Scroll ignores.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            int ci;
            int offset;
            if (SelectionType == ChatSelectType.Message)
            {
                ci = CurrentIndex;
                switch (e.KeyCode)
                {
                    case Keys.Up:
                        ci--;
                        break;
                    case Keys.Down:
                        ci++;
                        break;
                }
                if (ci < 0 || ci >= Count) return;
                CurrentIndex = ci;
                AdjustViewPoint();
            }
            else if (SelectionType == ChatSelectType.Text)
            {
                offset = 0;
                switch (e.KeyCode)
                {
                    case Keys.Up:
                        offset = -1;
                        break;
                    case Keys.Down:
                        offset = 1;
                        break;
                }
                Scroll(offset);
            }
        }

        protected override void OnClick(EventArgs e) 
        {
            base.OnClick (e);
        }

        /// <summary>
        /// Focus is taken after the click so later arrow keys reach OnKeyDown.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) 
        {
            last_mouse_x = e.X;
            last_mouse_y = e.Y;
            DoMouseClick(e.X, e.Y, false);
            Focus();
        }

        protected override void OnMouseMove(MouseEventArgs e) 
        {
            last_mouse_x = e.X;
            last_mouse_y = e.Y;
            switch (sel_type) 
            {
                case ChatSelectType.Text:
                    ProcessMouseMove(e.X, e.Y);
                    break;
            }
        }

        /// <summary>
        /// Ends any drag; the timer is shared, so its handler is detached as well as stopped,
        /// leaving it free for the next drag.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) 
        {
            base.OnMouseUp (e);
            click_sel_pos.message = -1;
            if (tmr_selection.Enabled) 
            {
                tmr_selection.Tick -= new EventHandler(SelTimerTick);
                tmr_selection.Enabled = false;
            }

        }

        /// <summary>
        /// The shared menu is attached lazily and this control becomes its target, so menu actions
        /// apply to the control painted most recently. The width is recorded for OnResize.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pevent)
        {
            if (support_context_menu)
            {
                try
                {
                    if (ContextMenu == null)
                        ContextMenu = mn_main;
                    cont_menu_control = this;
                }
                catch (Exception)
                {
                    support_context_menu = false;
                }
            }
            PaintOnGraphics(pevent.Graphics);
            last_ctrl_width = Width;
        }

        /// <summary>
        /// Extends the selection only while a press anchor exists and the pointer has reached a new
        /// position. The first extension starts the 200 ms timer that scrolls the view when the
        /// pointer leaves the control.
        /// </summary>
        private void ProcessMouseMove(int x, int y)
        {
            int index = GetItemByYCrd(y);
            int crd = y + scroll_bar.Value;
            if (index != -1)
            {
                SelectionData pos;
                pos = new SelectionData();
                Boolean got_pos;
                using (Graphics g = CreateGraphics())
                    got_pos = items[index].CalcSelData(g, x, crd - coords1[index], this, ref pos);
                if (got_pos)
                {
                    pos.message = index;
                    if (last_sel_pos != pos && click_sel_pos.message != -1)
                    {
                        selection.end = pos;
                        selection.begin = click_sel_pos;
                        selection.end.message = index;
                        selection.used = true;

                        if (!tmr_selection.Enabled)
                        {
                            tmr_selection.Interval = 200;
                            tmr_selection.Tick += new EventHandler(SelTimerTick);
                            tmr_selection.Enabled = true;
                        }

                        BufferedInvalidate();
                    }
                    last_sel_pos = selection.end;
                }
            }
        }

        /// <summary>
        /// Brushes are rebuilt at the next paint, not here, so several color changes cost one
        /// rebuild.
        /// </summary>
        private void OnColorsChanged()
        {
            colors_changed = true;
            Invalidate();
        }

        private void ConfigureContextMenu(ContestMenuMode type)
        {
            mni_copy.Enabled = (type == ContestMenuMode.Text);
            mni_clear_all.Enabled = (type == ContestMenuMode.Text);
            mni_copy_link.Enabled = (type == ContestMenuMode.Link);
            mni_open_link.Enabled = (type == ContestMenuMode.Link);
        }

        /// <summary>
        /// Left empty because PaintOnGraphics fills every pixel itself, so erasing first would only
        /// draw the area twice.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
        }

        public Brush GetSelectionBrush() 
        {
            return sel_brush;
        }

        /// <summary>
        /// Links use the shared link brush and headers the header brush for their direction; other
        /// text uses the direction brush, and types with neither direction get the default text
        /// brush.
        /// </summary>
        public Brush GetTextBrush(ChatMessageType mess_type, Element.ElType ext_type) 
        {
            switch (ext_type) 
            {
                case Element.ElType.Link:
                    return ExtGraphics.link_brush;
                case Element.ElType.Header:
                    return GetHeaderBrush(mess_type);
                case Element.ElType.Other:
                default:
                    switch (mess_type) 
                    {
                        case ChatMessageType.Incoming:
                        case ChatMessageType.HistIncoming:
                            return inc_text_brush;
                        case ChatMessageType.Outgoing:
                        case ChatMessageType.HistOutgoing:
                            return out_text_brush;
                        default:
                            return other_text_brush;                                
                    }
            }
        }

        /// <summary>
        /// Each message type has its own background; history types differ from live ones, and
        /// unlisted types return null.
        /// </summary>
        public Brush GetBackBrush(ChatMessageType type) 
        {
            switch (type) 
            {
                case ChatMessageType.Incoming:
                    return inc_brush;
                case ChatMessageType.Outgoing:
                    return out_brush;
                case ChatMessageType.SysInfo:
                    return sys_info_brush;
                case ChatMessageType.AuthReq:
                    return auth_brush;
                case ChatMessageType.HistIncoming:
                    return hist_inc_bush;
                case ChatMessageType.HistOutgoing:
                    return hist_out_brush;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Re-measures and lays out all messages with current fonts and width. Between
        /// StartChangeProperties and StopChangeProperties the work is deferred and recorded in
        /// have_to_reformatted, unless force is set. The selection is dropped, as in OnResize.
        /// </summary>
        private void ReformatTextInternal(bool force) 
        {
            // Works at once outside a batch or when forced; inside a batch it only marks that a
            // reflow is owed.
            if (!mass_changes || force) 
            {
                selection.used = false;
                CreateGraphicsData();
                ReFillText();
                CalculateCoordinates();
                SetScrollbarValues();
                Invalidate();            
            }
            else if (mass_changes) 
            {
                have_to_reformatted = true;
            }
        }

        /// <summary>
        /// Re-wraps every message with the current fonts, drawing width and saved smiley setting;
        /// coordinates must be rebuilt afterwards.
        /// </summary>
        private void ReFillText() 
        {
            Graphics gr = CreateGraphics();
            int width = GetGrWidth() - 2 * horiz_ident;
            foreach (Message m in items) 
            {
                m.RefillText(gr, text_font, header_font, width, this, last_smiles_enabled);
            }
        }

        /// <summary>
        /// Stacks messages from the top border, each with indent_size padding above and below, plus
        /// one delimiter pixel when enabled. With border 0, indent 2 and heights 20 and 30: message
        /// 0 spans 0..24 and message 1 spans 25..59, giving a data height of 59.
        /// </summary>
        private void CalculateCoordinates() 
        {
            Graphics gr = CreateGraphics();
            int count = items.Count;
            coords1 = new int[count];
            coords2 = new int[count];
            int curr=border_width;
            for (int i = 0; i < count; i++) 
            {
                coords1[i] = curr;
                curr += items[i].GetHeight(gr, this);
                curr += 2 * indent_size;
                coords2[i] = curr;
                if (use_delim)
                    curr++;
            }        
            gr.Dispose();
        }

        /// <summary>
        /// Called by messages while painting; the rectangle is in view coordinates, since
        /// DoMouseClick hit-tests raw mouse positions.
        /// </summary>
        public void AddVisibleObject(int left, int top, int right, int bottom, string text, ChatControlObj.OnClickD on_click) 
        {
            ChatControlObj o = new ChatControlObj(left, top, right, bottom, text, on_click);
            visible_objects.Add(o);
        }

        /// <summary>
        /// The hint is drawn straight onto the screen, not into the buffer, so the next full
        /// repaint covers it.
        /// </summary>
        public void OnShowText(int left, int top, int x, int y, string text) 
        {
            hint_point = new Point(left + x, top + y);
            hint_text = text;
            using (Graphics g = CreateGraphics())
                ShowHint(g);
        }

        /// <summary>
        /// Sizes a box to the text plus a 2 pixel margin per side, moves it left or up to stay
        /// inside the view, and centers the text in it. With a 200 pixel view, a 50 pixel box at x
        /// 180 moves to 200 - 50 - 1 = 149.
        /// </summary>
        private void ShowHint(Graphics g) 
        {
            const int lbord = 2, rbord = 2, tbord = 2, bbord = 2;
            if (hint_text==null) return;
            SizeF size_txt = g.MeasureString(hint_text, text_font);
            int width_txt = (int)(size_txt.Width + 1);
            int height_txt = (int)(size_txt.Height + 1);
            int width = width_txt + lbord + rbord;
            int height = height_txt + tbord + bbord;
            int gr_width=GetGrWidth();
            int gr_height = GetGrHeight();
            if (hint_point.X+width>=gr_width) hint_point.X = gr_width-width-1;
            if (hint_point.Y+height>=gr_height) hint_point.Y= gr_height-height-1;
            g.FillRectangle(ExtGraphics.hint_bush, hint_point.X, hint_point.Y, width, height);
            g.DrawRectangle(ExtGraphics.blackPen, hint_point.X, hint_point.Y, width, height);
            g.DrawString(hint_text, text_font, ExtGraphics.blackBrush, hint_point.X+(width-width_txt)/2, hint_point.Y+(height-height_txt)/2);
        }        

        /// <summary>
        /// Records the link and switches the menu to link mode for this control; the pointer
        /// position is set to -1 on both axes.
        /// </summary>
        public void OnLinkHit(int left, int top, int x, int y, string text) 
        {
            if (text == null) return;
            last_link_address = text;
            cont_menu_control = this;
            curr_cm_mode = ContestMenuMode.Link;
            last_mouse_x = last_mouse_y = -1;
        }

        public Font GetElemFont(ChatMessageType mess_type, Element.ElType ext_type) 
        {
            switch (ext_type) 
            {
                case Element.ElType.Header:
                    return header_font;
                case Element.ElType.Other:
                    return text_font;
                case Element.ElType.Link:
                    return link_font;
            }
            return null;
        }

        public ChatSmilesData GetSmiles() 
        {
            return smiles;
        }        

        /// <summary>
        /// Rebuilds all fonts, brushes and pens from font_size, BackColor and the color table;
        /// headers are one point smaller, so a size of 8 gives 7 point headers.
        /// </summary>
        private void CreateGraphicsData() 
        {
            text_font = ExtGraphics.createFont(text_font, font_size, FontStyle.Regular);
            header_font = ExtGraphics.createFont(header_font, font_size-1, FontStyle.Regular);
            link_font = ExtGraphics.createFont(link_font, font_size, FontStyle.Underline); 
            other_text_brush = ExtGraphics.createBrush(other_text_brush, ColorValues[ChatColorType.DefaultText]);
            ctrl_back_brush = ExtGraphics.createBrush(ctrl_back_brush, BackColor);
            inc_text_brush = ExtGraphics.createBrush(inc_text_brush, ColorValues[ChatColorType.IncomingText]);
            out_text_brush = ExtGraphics.createBrush(out_text_brush, ColorValues[ChatColorType.OutgoingText]);
            inc_header_brush = ExtGraphics.createBrush(inc_header_brush, ColorValues[ChatColorType.IncomingHeader]);
            out_header_brush=ExtGraphics.createBrush(out_header_brush, ColorValues[ChatColorType.OutgoingHeader]);
            inc_brush = ExtGraphics.createBrush(inc_brush, ColorValues[ChatColorType.IncomingBack]);
            out_brush = ExtGraphics.createBrush(out_brush, ColorValues[ChatColorType.OutgoingBack]);
            sys_info_brush = ExtGraphics.createBrush(sys_info_brush, ColorValues[ChatColorType.SysInfoBack]);
            auth_brush = ExtGraphics.createBrush(auth_brush, ColorValues[ChatColorType.AuthReq]);            
            sel_brush = ExtGraphics.createBrush(sel_brush, ColorValues[ChatColorType.Selection]);
            hist_inc_bush = ExtGraphics.createBrush(hist_inc_bush, ColorValues[ChatColorType.HistInc]);
            hist_out_brush = ExtGraphics.createBrush(hist_out_brush, ColorValues[ChatColorType.HistOutg]);
            delim_pen = ExtGraphics.createPen(delim_pen, ColorValues[ChatColorType.Delim]);
            sel_pen = ExtGraphics.createPen(sel_pen, ColorValues[ChatColorType.DefaultText]); 
            sel_pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
        }

        /// <summary>
        /// Shifts each channel by light and clamps to 0..255; when all three channels drop below
        /// zero the color becomes gray 64 instead of black, so (10, 20, 30) with -32 gives (64, 64,
        /// 64).
        /// </summary>
        private static Color TransformColorLight(Color color, int light) 
        {
            int col_r, col_g, col_b;            
            col_r = color.R + light;
            col_g = color.G + light;
            col_b = color.B + light;
            if (col_r < 0 && col_g < 0 && col_b < 0) 
                col_r = col_g = col_b = 64;
            if (col_r < 0) col_r = 0;
            if (col_r > 255) col_r = 255;
            if (col_g < 0) col_g = 0;
            if (col_g > 255) col_g = 255;
            if (col_b < 0) col_b = 0;
            if (col_b > 255) col_b = 255;
            return Color.FromArgb(col_r, col_g, col_b);
        }

        /// <summary>
        /// Any scroll removes the hint and redraws at once through the buffer.
        /// </summary>
        private void ScrollBarValueChanged(object sender, EventArgs e) 
        {
            hint_text = null;
            BufferedInvalidate();
        }

        /// <summary>
        /// Paints the whole view into the shared bitmap and copies it to the screen synchronously,
        /// unlike Invalidate, which only queues a paint.
        /// </summary>
        private void BufferedInvalidate() 
        {
            if (paint_locked) return;
            Bitmap bm = GetBitmap(GetGrWidth(), GetGrHeight());
            using (Graphics gr_off = Graphics.FromImage(bm))
                PaintOnGraphics(gr_off);
            using (Graphics gr_this = CreateGraphics())
                gr_this.DrawImage(bm, 0, 0);
        }

        /// <summary>
        /// Bottom of the last message, without its trailing delimiter pixel; 0 when there are no
        /// messages.
        /// </summary>
        public int GetDataHeight() 
        {
            if (coords2 == null || coords2.Length == 0) return 0;
            return coords2[coords2.Length - 1];
        }

        /// <summary>
        /// The scroll bar is enabled only when the data is taller than the view; the range is 0 to
        /// the data height, a page is one view height and a step one eighth of it, so a 300 pixel
        /// view steps by 37.
        /// </summary>
        private void SetScrollbarValues() 
        {
            if (paint_locked) return;
            int gr_height = GetGrHeight();
            int ch_height = GetDataHeight();
            if (ch_height > gr_height) 
            {
                scroll_bar.Enabled = true;
                scroll_bar.Minimum = 0;
                scroll_bar.Maximum = ch_height;
                scroll_bar.LargeChange = gr_height;
                scroll_bar.SmallChange = gr_height / 8;
            }
            else 
            {
                scroll_bar.Value = 0;
                scroll_bar.Enabled = false;
            }
        }

        /// <summary>
        /// Keeps the scroll bar along the right inner edge, inside the border.
        /// </summary>
        private void SetScrollbarPos() 
        {
            if (paint_locked) return;
            scroll_bar.Left = ClientRectangle.Right - scroll_bar.Width - border_width;
            scroll_bar.Top = ClientRectangle.Top + border_width;
            scroll_bar.Height = ClientRectangle.Height - 2 * border_width;
        }

        /// <summary>
        /// A width change re-wraps text and drops the selection; any resize updates the scroll bar
        /// and keeps the current message in view.
        /// </summary>
        protected override void OnResize(EventArgs e) 
        {
            base.OnResize (e);
            hint_text = null;
            if (last_ctrl_width!=-1 && last_ctrl_width!=Width) 
            {
                selection.used = false;
                ReFillText();
                CalculateCoordinates();
                last_ctrl_width = Width;
            }
            SetScrollbarValues();
            SetScrollbarPos();
            AdjustViewPoint();
            if (!paint_locked) 
                Invalidate();
        }

        /// <summary>
        /// Reused while large enough; otherwise the old bitmap is disposed, memory collected and a
        /// larger one made, so the buffer never shrinks.
        /// </summary>
        private static Bitmap GetBitmap(int width, int height) 
        {
            if (buffer_bitmap == null || buffer_bitmap.Width < width || buffer_bitmap.Height<height) 
            {
                if (buffer_bitmap != null) 
                {
                    buffer_bitmap.Dispose();
                    buffer_bitmap = null;
                    GC.Collect();
                }
                buffer_bitmap = new Bitmap(width, height);
            }
            return buffer_bitmap;
        }

        /// <summary>
        /// Draws backgrounds, text, the current-message frame and delimiters for each message
        /// overlapping the view, then fills the space below the last one and draws the border.
        /// Fonts and brushes are rebuilt first if colors changed. Clickable regions are cleared
        /// here and re-registered by messages as they paint.
        /// </summary>
        private void PaintOnGraphics(Graphics g) 
        {        
            if (colors_changed) 
            {
                CreateGraphicsData();
                colors_changed = false;
            }
            int count = items.Count;
            int scroll = scroll_bar.Value;
            int item1_idx;
            int item2_idx;
            int curr_crd=border_width;
            int y1, y2 = 0;
            Rectangle r;
            r = new Rectangle(0, 0, GetGrWidth(), GetGrHeight());
            int gr_width=GetGrWidth();
            int gr_height=GetGrHeight();
            visible_objects.Clear();

            // The search widens the range by one message on each side, so each candidate is
            // checked against the view again below.
            Boolean success = GetItemIndexes(scroll, scroll+gr_height, out item1_idx, out item2_idx);
            Selection select;
            GetRealSelection(out select);
            if (success) 
            {            
                for (int i = item1_idx; i <= item2_idx; i++) 
                {
                    y1 = coords1[i] - scroll;
                    y2 = coords2[i] - scroll;
                    if (y2 >= 0) 
                    {
                        if (y1 > gr_height) break;
                        Message m = items[i];                    
                        m.GetHeight(g, this);
                        g.FillRectangle(GetBackBrush(m.Type), curr_crd, y1, gr_width, y2 - y1); // background
                        m.Paint(g, curr_crd + horiz_ident, y1 + indent_size, this, ref select, r, i);                    
                        // The current message gets a dashed frame drawn one pixel inside its area.
                        if (i == curr_item_index) g.DrawRectangle(sel_pen, new Rectangle(0, y1, gr_width-1, y2-y1-1));
                        if (use_delim) 
                        {
                            g.DrawLine(delim_pen, 0, y2, gr_width, y2);
                            // Past the delimiter, so the fill below the last message starts after
                            // it.
                            y2++;
                        }
                    }
                }
            }
            else 
            {
                y1 = y2 = 0;
            }
            // y2 stays 0 when no message was drawn, so the whole view is filled with the
            // background.
            if (y2 < gr_height) g.FillRectangle(ctrl_back_brush, curr_crd, y2, gr_width, gr_height - y2);
            for (int i = 0; i < border_width; i++) 
                g.DrawRectangle(ExtGraphics.blackPen, i, i, Width-i-1, Height-i-1);
        }

        /// <summary>
        /// Copies the selection with begin before end; when begin is not at position 0 it moves
        /// back by one.
        /// </summary>
        private void GetRealSelection(out Selection data) 
        {
            data = selection;
            data.used = selection.used;
            if (!selection.used) return;
            if (selection.begin > selection.end) 
            {
                data.begin = selection.end;
                data.end = selection.begin;
            }
            if (data.begin.pos != 0) data.begin.pos--;
            return;
        }

        /// <summary>
        /// Returns a candidate index range for content range crd1..crd2, widened by one on each
        /// side and clamped to the list. A negative BinarySearch result is the complement of the
        /// insertion point, so -index gives insertion point + 1. With coords2 = [24, 59, 90] and
        /// crd1 = 30, BinarySearch gives -2, so index1 = 2 - 1 = 1; with coords1 = [0, 25, 60] and
        /// crd2 = 50 it gives -3, so index2 = 3 + 1 = 4, clamped to 2.
        /// </summary>
        private bool GetItemIndexes(int crd1, int crd2, out int index1, out int index2) 
        {
            if (coords1 == null || coords1.Length == 0) 
            {
                index1 = index2 = -1;
                return false;
            }
            index1 = Array.BinarySearch(coords2, crd1);
            index2 = Array.BinarySearch(coords1, crd2);
            if (index1 < 0) index1 = -index1;
            if (index2 < 0) index2 = -index2;
            index1 = index1 - 1;
            index2 = index2 + 1;
            int count = items.Count;
            if (index1 < 0) index1 = 0;
            if (index2 >= count) index2 = count - 1;            
            return true;
        }

        /// <summary>
        /// Every 200 ms during a drag, scrolls by SmallChange when the pointer is above or below
        /// the control, stopping at the top and not while the scroll bar is disabled. The selection
        /// is then extended to the newly exposed text.
        /// </summary>
        private void SelTimerTick(object sender, EventArgs e)
        {
            int scroll_val = scroll_bar.Value;
            if (last_mouse_y < 0) 
                scroll_val-=scroll_bar.SmallChange;
            if (last_mouse_y > Height) 
                scroll_val+=scroll_bar.SmallChange;
            if (scroll_val < 0) scroll_val = 0;
            if (scroll_bar.Enabled && scroll_bar.Value != scroll_val) 
            {
                scroll_bar.Value=scroll_val;
                // The pointer has not moved but the content under it has, so the selection end is
                // recalculated.
                ProcessMouseMove(last_mouse_x, last_mouse_y);
            }
        }

        /// <summary>
        /// Drawing width leaves out the scroll bar and both borders: width 240 with a 13 pixel bar
        /// and border 1 gives 225.
        /// </summary>
        private int GetGrWidth() 
        {
            return Width - scroll_bar.Width - border_width * 2;
        }

        private int GetGrHeight() 
        {
            return Height - border_width * 2;
        }

        /// <summary>
        /// System and authorization messages share the incoming header brush; unlisted types return
        /// null.
        /// </summary>
        private Brush GetHeaderBrush(ChatMessageType item_type)
        {
            switch (item_type)
            {
                case ChatMessageType.Incoming:
                case ChatMessageType.SysInfo:
                case ChatMessageType.AuthReq:
                case ChatMessageType.HistIncoming:
                    return inc_header_brush;
                case ChatMessageType.Outgoing:
                case ChatMessageType.HistOutgoing:
                    return out_header_brush;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Scrolls so the current message is visible. A bottom below the view aligns that bottom
        /// with the view's bottom, and this wins for messages taller than the view; otherwise a top
        /// above the view aligns with its top. With a 300 pixel view at 100 and a message spanning
        /// 350..420, the value becomes 120.
        /// </summary>
        private void AdjustViewPoint() 
        {
            if (curr_item_index == -1) return;
            if (!scroll_bar.Enabled) return;

            int height = GetGrHeight();
            int c1 = coords1[curr_item_index];
            int c2 = coords2[curr_item_index];
            int c3 = scroll_bar.Value;
            int c4 = c3 + height;

            if (c1 > c3 || c2 < c4) 
            {
                int value = scroll_bar.Value;
                if (c2 > c4)
                    value = c2 - height;
                else if (c1 < c3) 
                    value = c1;
                if (value < 0) value = 0;
                if (value > scroll_bar.Maximum) value = scroll_bar.Maximum;
                scroll_bar.Value = value;
            }
        }
    }
}
