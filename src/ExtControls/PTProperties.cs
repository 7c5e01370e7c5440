/*
 * Defines the row types a PropertyTree shows: a boolean drawn as a checkbox, an integer edited as
 * text, a bold header with no value, and a colour swatch picked through a dialog. Each overrides
 * PTProperty hooks that the tree calls while painting and clicking. Each Value setter repaints the
 * row's value cell only when the value actually changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using OpenNETCF.Windows.Forms;

namespace ExtControls {
    /// <summary>
    /// Boolean row. The tree paints getText only when drawTreeItem returns false, and this type
    /// always returns true, so "True"/"False" never appears in the value cell.
    /// </summary>
    class PTP_Bool : PTProperty {
        bool value;

        public PTP_Bool(string caption, PropertyTree tree, bool value)
            : base(caption, tree) {
            this.value = value;
        }
        public override string getText() {
            return Convert.ToString(value);
        }

        public bool Value {
            get { return value; }
            set {
                if (this.value == value)
                    return;
                this.value = value;
                invalidateValue();
            }
        }

        public override bool drawTreeItem(Graphics g, Rectangle rect)
        {
        	// The square's side is 80% of the cell's shorter side: a 60x16 cell gives 8*16/10 =
        	// 12, centred on the cell's midpoint. The -1 keeps the outline inside that square.
        	int size = 8*(rect.Width < rect.Height ? rect.Width : rect.Height) / 10;
            int midx = (rect.Left + rect.Right)/2;
            int midy = (rect.Top + rect.Bottom)/2;
            Rectangle rt = new Rectangle(midx - size/2, midy - size/2, size - 1, size - 1);
							
			ExtGraphics.drawChecker(g, rt, value);
            return true;
        }

		/// <summary>
		/// Only a click in the value column toggles. Returning false tells PropertyTree not to open
		/// the text editor for this row.
		/// </summary>
		public override bool ClickReaction(bool realClicked) {
            if (realClicked) {
                value = !value;
			    invalidateValue();
            }
            return false;
		}
	}

    class PTP_Integer : PTProperty {
        int value;

        public override string getText() {
            return Convert.ToString(value);
        }
        public override void setText(string text) {
            try {
                // Text that does not parse, including empty or out-of-range input, throws and
                // leaves the value unchanged. Nothing repaints here; endEdit repaints the cell
                // after calling setText.
                value = Convert.ToInt32(text);
            }
            catch(Exception) {}
        }

        public PTP_Integer(string caption, PropertyTree tree, int value)
            : base(caption, tree) {
            this.value = value;
        }

        public int Value {
            get { return value; }
            set {
                if (this.value == value)
                    return;
                this.value = value;
                invalidateValue();
            }
        }
    }

    /// <summary>
    /// Group row with a bold caption and no value text, so clicking it never opens the editor.
    /// </summary>
    class PTP_Header : PTProperty {
        public PTP_Header(string caption, PropertyTree tree)
            : base(caption, tree) {
        }

        public override bool haveBoldText() {
            return true;
        }
    }

    class PTP_Color : PTProperty {
        /// <summary>
        /// One outline pen shared by every colour row; only the fill brush is created and disposed
        /// on each paint.
        /// </summary>
        private static Pen pen = new Pen(Color.Black);
        Color color;

        public PTP_Color(string caption, PropertyTree tree, Color value) : base(caption, tree) {
            color = value;
        }

        public override bool drawTreeItem(Graphics g, Rectangle rect) {
            // The swatch is inset by an eighth of the cell height on each side: a 60x16 cell gives
            // diff 2 and a 55x11 swatch at offset (2,2).
            int diff = rect.Height / 8;
            Rectangle rt = new Rectangle(rect.Left+diff, rect.Top+diff, rect.Width-2*diff-1, rect.Height-2*diff-1);

            Brush brush = new SolidBrush(color);
			g.FillRectangle(brush, rt);
            brush.Dispose();

			g.DrawRectangle(pen, rt);
            return true;
        }

        public Color Value {
            get { return color; }
            set {
                if (color == value)
                    return;
                color = value;
                invalidateValue();
            }
        }

        public override bool ClickReaction(bool realClicked) {
            if (realClicked) {
                // Any exception from creating or showing the OpenNETCF colour dialog falls through
                // to ColorSelector, which edits the field in place through ref and reports whether
                // to repaint.
                try {
                    OpenNETCF.Windows.Forms.ColorDialog cd = 
                        new OpenNETCF.Windows.Forms.ColorDialog();
                    cd.Color = color;
                    
                    DialogResult res = cd.ShowDialog();
                    if (res == DialogResult.OK) {
                        color = cd.Color;
                        invalidateValue();
                    }
                }
                catch(Exception) {
                    ColorSelector col = new ColorSelector();
                    bool result = col.Execute(ref this.color);
                    if (result) {
                        invalidateValue();
                    }
                }
            }
            // False keeps PropertyTree from opening the text editor, whichever dialog ran.
            return false;
        }
	}
}
