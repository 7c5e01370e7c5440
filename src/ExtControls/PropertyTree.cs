/*
 * VirtualTree turns a node tree into grid rows: buildTree walks the hidden root depth-first and
 * lists every child of an expanded node, tagging each with its depth. DrawGrid rows index that
 * list, and expanding or collapsing a node rebuilds it. Painting and clicks go through virtual
 * hooks that PropertyTree overrides to draw caption and value columns through each PTProperty and
 * to lay a TextBox over the value cell for text editing. VirtualTreeNode holds the children,
 * expansion state and owner of each node, and PTProperty is the base the row types extend.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace ExtControls {
	public class VirtualTree : DrawGrid {
	    /// <summary>
	    /// Hidden root: its children are level 0, and it never appears as a row itself.
	    /// </summary>
	    private VirtualTreeNode rootNode;
		private int indentSize;
		
		/** currently visible items */
		private ArrayList visibleItems = new ArrayList();
		
		/** fonts for drawing labels */
		protected readonly Font textFont = new Font(FontFamily.GenericSansSerif, 9, FontStyle.Regular);
		protected readonly Font textBoldFont = new Font(FontFamily.GenericSansSerif, 9, FontStyle.Bold);
		protected readonly Brush textBrush = new SolidBrush(Color.Black);

		public VirtualTree() {
			rootNode = new VirtualTreeNode(this);
			// Row height is 12/10 of the measured height of "#" in textFont, rounded: a 13 px
			// glyph gives (12*13)/10+0.5 = 16.1, so 16, and the indent per level becomes 8. The
			// height must be set before indentSize is derived from it.
			configureRowHeight(12, 10);
			indentSize = DefaultRowHeight/2;
		}

        public void addNode(VirtualTreeNode root, VirtualTreeNode node) {
            if (root == null)
                root = rootNode;
            root.add(node);
        }

        public VirtualTreeNode createAndAddNode(VirtualTreeNode root, object data) {
            VirtualTreeNode res = new VirtualTreeNode(this, data);
            addNode(root, res);
            return res;
        }
		
		/// <summary>
		/// Adding nodes alone does not change the rows; this clears and refills the list, then sets
		/// the grid's row count to match it.
		/// </summary>
		public void buildTree() {
			visibleItems.Clear();
			buildTree(rootNode, 0);
		    RowCount = visibleItems.Count;
		    Invalidate();
		}

		protected VirtualTreeNode getVisibleItem(int row) {
            return (VirtualTreeNode)visibleItems[row];
		}

		protected int getVisibleItemsCount() {
		    return visibleItems.Count;
		}

		protected void configureRowHeight(int c1, int c2) {
            using (Graphics g = CreateGraphics())
                DefaultRowHeight = (int)((c1 * g.MeasureString("#", textFont).Height) / (c2)+0.5);
        }
		#region private


		/// <summary>
		/// Preorder walk: each node's row is followed by the rows of its expanded descendants, so
		/// the rows above a toggled node keep their indices.
		/// </summary>
		private void buildTree(VirtualTreeNode root, int level) {
			for (int i = 0, cnt = root.Count; i < cnt; i++) {
				VirtualTreeNode child = root[i];
				child.Level = level;
				visibleItems.Add(child);
				if (child.Expanded)
					buildTree(child, level+1);
			}
		}
		
		#endregion
        #region drawing methods

        /// <summary>
        /// only to be overriden.
        /// </summary>
        protected virtual bool OnDrawTreeItem(int col, object data, Graphics g, Rectangle rect) {
            return false;
        }

        protected virtual void OnGetVTCellText(int col, object data, ref string text, ref bool boldText) {
        }

        /// <summary>
        /// called when a cell is clicked. only to be overriden.
        /// </summary>
        protected virtual void OnCellClicked(int col, int row, int x, int y) {
        }
        /// <summary>
        /// Toggling Expanded rebuilds the rows before OnCellClicked runs. Only rows after the
        /// clicked node move, so row still names the same node inside OnCellClicked.
        /// </summary>
        protected override void cellClicked(int col, int row, int x, int y) {
            VirtualTreeNode item = (VirtualTreeNode)visibleItems[row];
            if (item.Count!=0)
                item.Expanded = !item.Expanded;
            OnCellClicked(col, row, x, y);
        }
	    protected override void drawCell(Graphics g, int col, int row, Rectangle rect) {
			// A paint before buildTree may reach rows of the grid's default count that the tree
			// does not have yet; they stay blank.
			if (row >= visibleItems.Count)
				return;
			VirtualTreeNode cur = (VirtualTreeNode)visibleItems[row];
			// Text starts a sixth of a row height in from the cell's left edge. In column 0 it
			// moves further right by level*indentSize and past the expander box.
			int textRectX = rect.Left + DefaultRowHeight/6;

			// first col only
			if (col == 0) {
				textRectX += cur.Level * indentSize;

				// draw [+] or [-]
				if (cur.Count != 0) {
					// The box side is 3/5 of the row height, rounded up to an even number: a 16 px
					// row gives 48/5 = 9, bumped to 10. The arms of the sign then reach 10/3 = 3
					// px from the centre.
					int bw = 3*DefaultRowHeight/5;
					if (bw%2 == 1)
						bw++;

					int left = textRectX;
					int right = left+bw;
					int top = (rect.Top + rect.Bottom - bw)/2;
					int bottom = top+bw;
					g.DrawRectangle(ExtGraphics.grayPen, left, top, right-left, bottom-top);

					int sw = bw/3;
					int midx = (left+right)/2;
					int midy = (top+bottom)/2;
					// The horizontal bar is always drawn; the vertical bar turns it into a plus
					// only while the node is collapsed.
					g.DrawLine(ExtGraphics.grayPen, midx-sw, midy, midx+sw, midy);
					if (!cur.Expanded)
						g.DrawLine(ExtGraphics.grayPen, midx, midy-sw, midx, midy+sw);

					textRectX += bw + DefaultRowHeight/4;
				}
			} else {
                // Only value columns can be custom-painted, and a true result skips the text
                // entirely.
                bool res = OnDrawTreeItem(col, cur.Data, g, rect);
                if (res)
                    return;
            }

            string text = null;
            bool boldText = false;

            OnGetVTCellText(col, cur.Data, ref text, ref boldText);

			// draw the text
			if (text != null && text!= null && text.Length != 0) {
                Font font = boldText ? textBoldFont : textFont;
			    // The text is centred vertically by its measured height and drawn into a rectangle
			    // that ends at the cell's right edge.
			    int height = (int)(g.MeasureString(text, font).Height+0.5);
                Rectangle rt = new Rectangle();
                rt.X = textRectX;
				rt.Y = (rect.Top + rect.Bottom - height)/2;
				rt.Width = rect.Right-rt.Left;
				rt.Height = rect.Bottom-rt.Y;
				g.DrawString(text, font, textBrush, rt);
			}
		}
		
		#endregion
	}

    /// <summary>
    /// Two-column option tree (caption, value) of PTP_* rows; rows added after addHeader go under
    /// that header. Integers are edited in a text box laid over the value cell.
    /// </summary>
    public class PropertyTree : VirtualTree {
        /// <summary>
        /// Maps each name to its property for the get and set helpers. Adding a repeated name
        /// rebinds the key, while the earlier row stays in the tree.
        /// </summary>
        private Hashtable props = new Hashtable();
        /// <summary>
        /// The most recent header. It is null until addHeader runs, and rows added before then go
        /// straight under the root.
        /// </summary>
        private VirtualTreeNode header;
        private TextBox editor = new TextBox();
        /// <summary>
        /// The property whose value the editor is showing, or null when no edit is open.
        /// </summary>
        private PTProperty edited;

        public PropertyTree() {
            ColCount = 2;
            editor.Visible = false;
            editor.KeyDown += new KeyEventHandler(editor_KeyDown);
            editor.LostFocus += new EventHandler(editor_LostFocus);
            Controls.Add(editor);
        }

        public void addHeader(string caption) {
            // Expanding the fresh node changes it from false and so rebuilds the rows. Rows added
            // after this need buildTree or another toggle before they show.
            header = createAndAddNode(null, new PTP_Header(caption, this));
            header.Expanded = true;
        }

        private void add(string name, PTProperty prop) {
            props[name] = prop;
            createAndAddNode(header, prop);
        }

        public void addInt(string name, string caption, int value) {
            add(name, new PTP_Integer(caption, this, value));
        }

        public void addBool(string name, string caption, bool value) {
            add(name, new PTP_Bool(caption, this, value));
        }

        public void addColor(string name, string caption, Color value) {
            add(name, new PTP_Color(caption, this, value));
        }

        /// <summary>
        /// A name that was never added gives null and a NullReferenceException; a name belonging to
        /// another row type throws InvalidCastException.
        /// </summary>
        public int getInt(string name) { return ((PTP_Integer)props[name]).Value; }
        public bool getBool(string name) { return ((PTP_Bool)props[name]).Value; }
        public Color getColor(string name) { return ((PTP_Color)props[name]).Value; }

        public void setInt(string name, int value) { ((PTP_Integer)props[name]).Value = value; }
        public void setBool(string name, bool value) { ((PTP_Bool)props[name]).Value = value; }
        public void setColor(string name, Color value) { ((PTP_Color)props[name]).Value = value; }

        /// <summary>
        /// The caption column gets c1/c2 of the width left beside the scrollbar, the value column
        /// the rest. Setting DefaultColWidth also lets the grid hide its horizontal scrollbar.
        /// </summary>
        public void confColWidths(int c1, int c2) {
            // Example: a Width of 240 and a ScrollBarWidth of 13 give w = 225. With c1/c2 = 1/2
            // the caption column is 112 and the value column 113, because integer division leaves
            // the remainder to the value column.
            int w = Width - ScrollBarWidth - 2;
            DefaultColWidth = w - w * c1 / c2;
            colWidths[0] = w * c1 / c2;
            Invalidate();
        }

        /// <summary>
        /// Repaints the value cell of the row showing prop.
        /// </summary>
        public void InvalidateValue(PTProperty prop) {
            // Linear scan over the visible rows only. A row inside a collapsed group is not
            // listed, so it is not repainted until it shows again.
            for (int i = 0; i < getVisibleItemsCount(); i++)
                if (getVisibleItem(i).Data == prop) {
                    Rectangle rect;
                    getCellRect(1, i, out rect, true);
                    Invalidate(rect);
                }
        }

        protected override void OnGetVTCellText(int col, object data, ref string text, ref bool boldText) {
            PTProperty prop = (PTProperty)data;
            if (col == 0) {
                text = prop.Caption;
                boldText = prop.haveBoldText();
            } else
                text = prop.getText();
        }

        /// <summary>
        /// Column 0 never reaches this method, because VirtualTree asks for custom painting only in
        /// the other columns.
        /// </summary>
        protected override bool OnDrawTreeItem(int col, object data, Graphics g, Rectangle rect) {
            return ((PTProperty)data).drawTreeItem(g, rect);
        }

        /// <summary>
        /// A click first ends any edit. A click on the value cell is a real click; a property
        /// that leaves it unhandled and has a text gets the editor.
        /// </summary>
        protected override void OnCellClicked(int col, int row, int x, int y) {
            endEdit(true);
            PTProperty prop = (PTProperty)getVisibleItem(row).Data;
            // ClickReaction runs for clicks in either column and gets true only for the value
            // column. Bool and Color rows return false, and a header returns true but has no text,
            // so only an integer row clicked in column 1 gets the editor.
            if (prop.ClickReaction(col == 1) && col == 1 && prop.getText() != null) {
                Rectangle rect;
                getCellRect(1, row, out rect, true);
                // edited is set before Focus, so the editor's later LostFocus stores into this
                // property.
                edited = prop;
                editor.Bounds = rect;
                editor.Text = prop.getText();
                editor.Visible = true;
                editor.Focus();
                editor.SelectAll();
            }
        }

        protected override void OnGridChange(ChangeState type) {
            // The editor's bounds are set once, when the cell is clicked, so a scroll ends the
            // edit rather than leaving the editor over another row.
            if (type == ChangeState.TopLeftChanged)
                endEdit(true);
        }

        private void endEdit(bool store) {
            if (edited == null)
                return;
            PTProperty prop = edited;
            // edited is cleared before the editor is hidden and focus moves. A LostFocus raised
            // meanwhile calls back in, finds no edit open and returns, so an Escape is not turned
            // into a store.
            edited = null;
            if (store)
                prop.setText(editor.Text);
            editor.Visible = false;
            InvalidateValue(prop);
        }

        private void editor_KeyDown(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape) {
                // Return stores the text and Escape discards it. Focusing the tree afterwards
                // takes focus away from the hidden editor.
                endEdit(e.KeyCode == Keys.Return);
                Focus();
            }
        }

        private void editor_LostFocus(object sender, EventArgs e) {
            endEdit(true);
        }
    }

    /// <summary>
    /// Node of a VirtualTree. The child list is created on the first add. Level is written by
    /// buildTree on each rebuild, so it holds for listed nodes only.
    /// </summary>
    public class VirtualTreeNode {
        ArrayList subitems;
        object data;
        bool expanded;
        VirtualTree owner;
        public int Level;

        public VirtualTreeNode(VirtualTree owner) {
            this.owner = owner;
        }

        public VirtualTreeNode(VirtualTree owner, object data) {
            this.owner = owner;
            this.data = data;
        }

        public object Data {
            get { return data; }
            set { data = value; }
        }

        public void add(VirtualTreeNode node) {
            if (subitems == null)
                subitems = new ArrayList();
            subitems.Add(node);
        }

        public void remove(VirtualTreeNode node) {
            // Removing a node does not rebuild the rows; buildTree must run afterwards.
            if (subitems == null)
                return;
            subitems.Remove(node);
        }

        public bool Expanded {
            get { return expanded; }
            set {
                if (expanded == value)
                    return;
                expanded = value;
                // Each change rebuilds every row of the owner, not just this subtree. Setting the
                // same value does nothing.
                owner.buildTree();
            }
        }

        public int Count {
            get { return subitems == null ? 0 : subitems.Count; }
        }

        public VirtualTreeNode this[int index] {
            // Valid only when Count is above zero, because with no children subitems is null.
            get { return (VirtualTreeNode) subitems[index]; }
        }
    }

    /// <summary>
    /// The defaults describe a row with no value text, normal weight and no custom drawing. A click
    /// returns true, which lets PropertyTree open the editor when getText is non-null.
    /// </summary>
    public abstract class PTProperty {
        string caption;
	    PropertyTree tree;

        public PTProperty(string caption, PropertyTree tree) {
            this.caption = caption;
            this.tree = tree;
        }

        public string Caption {
            get { return caption; }
        }

        public virtual String getText() { return null; }
        public virtual bool haveBoldText() { return false; }
        public virtual void setText(string text) { }
        public virtual bool drawTreeItem(Graphics g, Rectangle rect) { return false; }
        public virtual bool ClickReaction(bool realClicked) { return true; }

        /// <summary>
        /// Passes a value change to the owning tree, which repaints the value cell of the row
        /// showing this property.
        /// </summary>
        protected void invalidateValue() {
            tree.InvalidateValue(this);
        }
    }
}
