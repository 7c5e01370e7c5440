  /*
   * Draws a scrollable table of cells on a Windows Forms control, keeping a height for each row, a
   * width for each column, a cursor cell and the top-left visible cell. Two child scroll bars
   * mirror topRow and leftCol, and setVertScrollBarValues and setHorizScrollBarValues size them
   * from how many rows or columns fit. Clicks and arrow keys move the cursor in a fixed order:
   * beforeGridChange takes a snapshot, the cursor changes, keepCursorInView scrolls, and
   * afterGridChange compares against the snapshot to repaint and raise OnGridChange. Subclasses
   * fill cells through drawCell and react through cellClicked and OnGridChange.
   */
  using System;
using System.Windows.Forms;
using System.Drawing;

namespace ExtControls
{
/// <summary>
/// Base draw table
/// </summary>
    public class DrawGrid : System.Windows.Forms.Control
    {
        /// <summary>
        /// Passed to OnGridChange: SizeChanged when the row or column count differs, TopLeftChanged
        /// when the view scrolls, PosChanged when the cursor cell moves.
        /// </summary>
        public enum ChangeState { SizeChanged, TopLeftChanged, PosChanged }
		private int rowCount;
		private int colCount;
		private int defaultRowHeight;
		private int defaultColWidth;
		private int col;
		private int row;
		private int leftCol;
		private int topRow;
        /// <summary>
        /// These arrays can be longer than rowCount and colCount because check_int_array_len
        /// over-allocates, so only the first count entries are meaningful.
        /// </summary>
        protected int[] rowHeights;
        protected int[] colWidths;
		private bool showGridLines;
		private bool rowSelect;
		/// <summary>
		/// Snapshot written by beforeGridChange and compared by afterGridChange to decide what to
		/// repaint and report.
		/// </summary>
		private int storedCol;
		private int storedRow;
		private int storedLeftCol;
		private int storedTopRow;
		private int storedRowCount;
		private int storedColCount;
		
		/// <summary>
		/// contais right corner
		/// </summary>
        private VScrollBar scrlbrVert = new VScrollBar();
		/// <summary>
		/// contais down corner
		/// </summary>
        private HScrollBar scrlbrHoriz = new HScrollBar();

        /// <summary>
        /// OnMouseDown stores the pointer position here because OnClick receives no coordinates;
        /// the value stays -1 until the first mouse down.
        /// </summary>
        private int lastMouseX = -1;
        private int lastMouseY = -1;
        private Pen lines_pen = ExtGraphics.grayPen;
		private Brush brshSelectedCellBG = new SolidBrush( Color.FromArgb( 0xe0, 0xe0, 0xe0 ) );
        /// <summary>
        /// Creator
        /// </summary>
        public DrawGrid() {
			scrlbrVert.Width = OpenNETCF.Windows.Forms.SystemInformationEx.VerticalScrollBarWidth;
			scrlbrHoriz.Height = OpenNETCF.Windows.Forms.SystemInformationEx.HorizontalScrollBarHeight;
			Controls.Add(scrlbrVert);
			Controls.Add(scrlbrHoriz);
			rowSelect = false;
			showGridLines = true;
			// The counts are set first because they allocate the height and width arrays, with new
			// entries at 0. The Default setters then overwrite every entry, with 20 and 70.
			// colWidths[0] is set afterwards, so the first column stays 20 wide while the others
			// are 70.
			RowCount = 500;
			ColCount = 5;
			col = row = leftCol = topRow = 0;
			DefaultRowHeight = 20;
			DefaultColWidth = 70;
			colWidths[0] = 20;
			// Passing false also sets the scroll range and Value, not only the page size.
			setVertScrollBarValues(false);
			setHorizScrollBarValues(false);
			scrlbrVert.ValueChanged += vScrollBarValueChanged;
			scrlbrHoriz.ValueChanged += hScrollBarValueChanged;
        }
        /// <summary>
        /// Vertical scrollbar width
        /// </summary>
		public int ScrollBarWidth {
            get {return scrlbrVert.Width;}
        }
		/// <summary>
		/// Default row height
		/// </summary>
		public int DefaultRowHeight {
            get { return defaultRowHeight; }
            set {
				// Every existing row is reset to the new height, which discards individual
				// heights. Only the page size is recomputed because the row count is unchanged.
				if (defaultRowHeight == value) return;
				defaultRowHeight = value;
				for (int i=0; i<rowCount; i++)
					rowHeights[i] = value;
				setVertScrollBarValues(true);
			}
        }
		/// <summary>
        /// Default col width
		/// </summary>
		public int DefaultColWidth {
            get { return defaultColWidth; }
            set {
				if (defaultColWidth == value) return;
				defaultColWidth = value;
				for (int i=0; i<colCount; i++)
					colWidths[i] = value;
				setHorizScrollBarValues(true);
			}
        }
		/// <summary>
		/// Rows count
		/// </summary>
		public int RowCount {
            get { return rowCount; }
            set {
	            if (rowCount == value) return;
	            int old = rowCount;
				rowCount = value;
				// A growing count may reallocate the array, and the rows from old to the new count
				// get the default height. A shrinking count keeps the array and clamps the cursor
				// row, so a count of 0 leaves row at -1.
				rowHeights = check_int_array_len(rowHeights, rowCount);
	            if (this.row >= rowCount)
                    this.row = rowCount-1;
				if (rowCount > old)
					for (int i=old; i<rowCount; i++)
						rowHeights[i] = defaultRowHeight;
	            // The scroll range is set before rearangeScrollBars because that method reads
	            // getVisHeight and getVisWidth, which depend on the visibility decided here.
	            setVertScrollBarValues(false);
	            rearangeScrollBars();
                Invalidate();
            }
        }
        /// <summary>
        /// Cols count
        /// </summary>
		public int ColCount {
            get { return colCount; }
            set {
	            if (colCount == value) return;
	            int old = colCount;
	            colCount = value;
	            colWidths = check_int_array_len(colWidths, colCount);
                // Clamps to the last column.
                if (col >= colCount) col = colCount-1;
	            if (colCount > old)
		            for (int i=old; i<colCount; i++)
			            colWidths[i] = defaultColWidth;
	            setHorizScrollBarValues(false);
	            rearangeScrollBars();
                Invalidate();
            }
        }
		/// <summary>
		/// Column
		/// </summary>
		protected int Col {
            // Setting Col only raises PosChanged. It does not scroll or repaint, unlike Row.
            get { return col;}
	        set {
	            if (col == value) return;
	            this.col = value;
	            OnGridChange( ChangeState.PosChanged );
        	}

        }

		/// <summary>
		/// Row wraps the change in the before/after snapshot, so the view scrolls to the cursor and
		/// the old and new cells are invalidated before PosChanged is raised.
		/// </summary>
		protected int Row {
            get {return row;}
	        set {
	            if (row == value) return;
	            beforeGridChange();
	            this.row = value;
	            keepCursorInView();
	            afterGridChange();
	            OnGridChange( ChangeState.PosChanged );
        	}
        }

		public bool RowSelect {
			get { return rowSelect; }
			set {
				if (rowSelect == value) return;
	            rowSelect = value;
	            Invalidate();
			}
        }
		public bool ShowGridLines {
			get { return showGridLines; }
			set { showGridLines = value;}
        }
        public Color LinesColor
        {
            get { return lines_pen.Color; }
            set { lines_pen = new Pen(value); }
        }
        /// <summary>
        /// Returns the same array when it already has at least len entries. Otherwise it allocates
        /// len*3/2 entries and copies the old ones. For example, null with len 500 gives 750 zeroed
        /// entries, and a later len of 800 gives 1200 entries with the first 750 copied, so callers
        /// must fill the new tail themselves.
        /// </summary>
        static private int [] check_int_array_len(int [] array, int len)
        {
            if (array != null && array.Length>=len) return array;
            int [] new_array = new int[len*3/2];
            if (array!=null)
                array.CopyTo(new_array, 0);
            return new_array;
        }
		/// <summary>
		/// Calculate visible rows count
		/// </summary>
        private void getVisibleRowCount(out int vRowCount, out bool fitInScreen)
        {
			// Starting at topRow, subtracts each row height, plus one pixel per grid line, from
			// the usable height until no space remains. The row that crosses the edge is still
			// counted. Example: 100 px with 20 px rows and grid lines gives 100-5*21=-5 after 5
			// rows, so vRowCount is 5 and fitInScreen is false.
			vRowCount = 0;
			int visHeight = getVisHeight();
	        for (int i=topRow; i<rowCount; i++) {
			    if (visHeight <= 0) break;
			    visHeight -= rowHeights[i];
			    if (showGridLines)
				    visHeight--;
			    vRowCount++;
	        }
	        // The rows ran out while space was left and the view is scrolled, so the count is
	        // redone from the last row upward to get how many rows fit when the view is scrolled
	        // to the end.
	        if ((visHeight > 0) && (topRow != 0)) {
			    vRowCount = 0;
			    visHeight = getVisHeight();
			    for (int i=rowCount-1; i>=0; i--) {
				    if (visHeight <= 0) break;
				    visHeight -= rowHeights[i];
				    if (showGridLines)
					    visHeight--;
				    vRowCount++;
			    }
	        }
	        fitInScreen = (visHeight >= 0);
        }
		/// <summary>
		/// Setting vertical scrollbar position
		/// </summary>
        private void setVertScrollBarValues(bool setOnlyPageSize)
        {
			// When the rows do not fit, the range is 0..rowCount, Value is topRow and the page is
			// the visible count. A WinForms scroll bar tops out at Maximum-LargeChange+1, so with
			// 500 rows and 5 visible, topRow can reach 496. setOnlyPageSize skips the range and
			// Value. When every row fits, the bar is hidden and the view returns to the top.
			int vRowCount;
			bool fitInScreen;
	        getVisibleRowCount(out vRowCount, out fitInScreen);
	        if (!fitInScreen) {
	            if (!setOnlyPageSize) {
		            scrlbrVert.Minimum = 0;
		            scrlbrVert.Maximum = rowCount;
		            scrlbrVert.SmallChange = 1;
		            scrlbrVert.Value = topRow;
                }
                scrlbrVert.LargeChange = vRowCount;		
                scrlbrVert.Visible = true;
            } else {
                scrlbrVert.Visible = false;
                topRow=0;
            }
        }
		/// <summary>
		/// Calculate visible cols count
		/// </summary>
        private void getVisibleColCount(out int vColCount, out bool fitInScreen)
        {
	        vColCount = 0;
	        int visWidth = getVisWidth();
	        for (int i=leftCol; i<colCount; i++) {
		        if (visWidth <= 0) break;
		        visWidth -= colWidths[i];
		        if (showGridLines)
			        visWidth--;
		        vColCount ++;
	        }
	        if ((visWidth > 0) && (leftCol != 0)) {
		        vColCount = 0;
		        visWidth = getVisWidth();
		        for ( int i=colCount-1 ; i>=0; i--) {
		            if (visWidth <= 0) break;
		            visWidth -= colWidths[i];
		            if (showGridLines)
			            visWidth--;
		            vColCount++;
		        }
	        }
	        fitInScreen = (visWidth >= 0);
        }
		/// <summary>
		/// Setting horizontal scroll bar
        /// </summary>
		private void setHorizScrollBarValues(bool setOnlyPageSize)
        {
			// Column counterpart of setVertScrollBarValues. The range is 0..colCount with Value at
			// leftCol, and when every column fits, the bar is hidden and leftCol returns to 0.
			int vColCount;
			bool fitInScreen;
	        getVisibleColCount(out vColCount, out fitInScreen);
	        if (!fitInScreen) {
		        if (!setOnlyPageSize) {
		            scrlbrHoriz.Minimum = 0;
		            scrlbrHoriz.Maximum = colCount;
		            scrlbrHoriz.SmallChange = 1;
		            scrlbrHoriz.Value = leftCol;	
                }
		        scrlbrHoriz.LargeChange = vColCount;		
		        scrlbrHoriz.Visible = true;
            } else {
		        leftCol = 0;
		        scrlbrHoriz.Visible = false;
            }
        }
        /// <summary>
        /// Height that cells may use: the control height minus the horizontal bar when that bar is
        /// shown.
        /// </summary>
        protected int getVisHeight() {
	        if (!scrlbrHoriz.Visible)
		        return Height;
	        return Height - scrlbrHoriz.Height;
        }
        /// <summary>
        /// Width that cells may use: the control width minus the vertical bar when that bar is
        /// shown.
        /// </summary>
        protected int getVisWidth() {
	        if (!scrlbrVert.Visible)
		        return Width;
	        return Width - scrlbrVert.Width;
        }
		/// <summary>
		/// Recalculating scroll bars position
		/// </summary>
        private void rearangeScrollBars()
        {
	        // Places the vertical bar along the right edge and the horizontal bar along the
	        // bottom. Each bar is shortened by the other's thickness when the other is shown,
	        // which leaves a corner square that OnPaint fills white.
	        scrlbrVert.Left = Width - scrlbrVert.Width;
	        scrlbrVert.Top = 0;
	        scrlbrVert.Height = getVisHeight();
	        scrlbrHoriz.Top = Height - scrlbrHoriz.Height;
	        scrlbrHoriz.Left = 0;
	        scrlbrHoriz.Width = getVisWidth();
        }

		/// <summary>
		/// Calculating col and row number according to where mouse is clicked
		/// </summary>
		private void mouseToColAndRow(int x, int y, out int col, out int row, out int clickX, out int clickY)
		{
			// Walks the rows from topRow, each taking its height plus one grid-line pixel, until y
			// falls in [top, bottom). The walk stops after the first row that passes the visible
			// bottom, so a point beyond it keeps -1. Example: 20 px rows with grid lines, topRow
			// 10 and y 45 give the slots 0-21, 21-42 and 42-63, so row is 12 and clickY is 3.
			col = row = clickX = clickY = -1;
			int visHeight = getVisHeight();
	        int closeY = 0;
	        int rowBottom = 0;
	        for (int i=topRow; i<rowCount; i++) {
		        rowBottom = closeY + rowHeights[i];
		        if (showGridLines)
			        rowBottom++;
		        if ((closeY <= y) && (y < rowBottom)) {
		            row = i;
			        clickY = y - closeY;
			        break;
                }
		        if (rowBottom > visHeight)
			        break;
		        closeY = rowBottom;
	        }
	        int visWidth = getVisWidth();
	        int closeX = 0;
	        int colRight = 0;
	        // The column loop returns directly, so a row found above is kept even when no column
	        // matches.
	        for (int i=leftCol; i<colCount; i++) {
		        colRight = closeX + colWidths[i];
		        if (showGridLines)
			        colRight++;
		        if ((closeX <= x) && (x < colRight)) {
		            col = i;
			        clickX = x - closeX;
			        return;
                }
		        if (colRight > visWidth)
			        return;
		        closeX = colRight;
	        }
	    }
		/// <summary>
		/// Scroll so that the cursor cell stays visible
		/// </summary>
		private void keepCursorInView() {
	        if (row >= 0) {
		        int visRowCount;
		        int startTopRow = topRow;
		        bool fitInScreen;
		        getVisibleRowCount(out visRowCount, out fitInScreen);
		        // The visible count includes the partly shown bottom row, so subtracting 2 keeps
		        // the cursor clear of it. Example: 5 rows counted, topRow 10 and the cursor moving
		        // to row 20 give a limit of 3; since 20 >= 13, topRow becomes 17 and the cursor is
		        // the fourth visible row.
		        visRowCount -= 2; 
      	        if (visRowCount < 1) visRowCount = 1;
		        if (row < topRow) {
		            topRow = row;
                } else if (row >= topRow + visRowCount) {
		            topRow = row - visRowCount;
                }
		        // topRow is updated before Value is assigned, so the ValueChanged handler fired by
		        // this assignment finds them equal and returns without repeating the work.
		        if (startTopRow != topRow) {
		            scrlbrVert.Value = topRow;
		            setVertScrollBarValues(true);
                }
            }
            if (col >= 0) {
		        int visColCount;
		        int startLeftCol = leftCol;
		        bool fitInScreen;
		        getVisibleColCount(out visColCount, out fitInScreen);
		        // Columns reserve only one slot, for the partly shown right column.
		        visColCount --;
		        if (visColCount < 1) visColCount = 1;
		        if (col < leftCol) {
		            leftCol = col;
                } else if (col >= leftCol + visColCount) {
		            leftCol = col - visColCount;
                }
		        if (startLeftCol != leftCol) {
		            scrlbrHoriz.Value = leftCol;
		            setHorizScrollBarValues(false);
                }
            }       
    }
        /// <summary>
        /// Must run before any cursor or scroll change that afterGridChange is meant to report.
        /// </summary>
        private void beforeGridChange()
        {
	        storedCol = col;
	        storedRow = row;
	        storedLeftCol = leftCol;
	        storedTopRow = topRow;
	        storedRowCount = rowCount;
	        storedColCount = colCount;
        }

        private void afterGridChange()
        {
	        bool inval = false;
	        // A scroll or a size change repaints the whole control.
	        if ((storedLeftCol != leftCol) || (storedTopRow != topRow)) {
		        inval = true;
                OnGridChange( ChangeState.TopLeftChanged);
            }
        	if ((storedRowCount != rowCount) || (storedColCount != colCount)) {
		        inval = true;
                OnGridChange( ChangeState.SizeChanged );
            }
        	if (inval) Invalidate();
	        // A cursor move alone invalidates only the old and new cell rectangles. Passing false
	        // widens them to the full row when RowSelect is on.
	        if ((storedCol != col) || (storedRow != row)) {
		        Rectangle rect_old, rect_new;
		        getCellRect(storedCol, storedRow, out rect_old, false);
		        getCellRect(col, row, out rect_new, false);
            
		        Invalidate(rect_old);
		        Invalidate(rect_new);
                OnGridChange( ChangeState.PosChanged );
            }
        }
		/// <summary>
		/// Screen rectangle of cell
		/// </summary>
        protected void getCellRect(int col, int row, out Rectangle rect, bool realRect)
        {
	        // Adds up the column widths from leftCol to col, plus one pixel per grid line.
	        // Example: leftCol 0 and widths 20 and 70 give column 1 a left of 21 and a width of
	        // 71. A cell left of leftCol or above topRow skips its loop and gets zero size at 0.
	        int left = 0, right = 0;
	        if (!realRect && rowSelect)
		        col = ColCount-1;
	        for (int i=leftCol; i<=col; i++) {
		        left = right;
		        right = left + colWidths[i] + (showGridLines ? 1 : 0);
	        }
	        if (!realRect && rowSelect)
		        left = 0;
	        int top = 0, bottom = 0;
	        for (int i=topRow; i<=row; i++) {
		        top = bottom;
		        bottom = top + rowHeights[i] + (showGridLines ? 1 : 0);
	        }
	        rect = new Rectangle(left, top, right-left, bottom-top);
        }
        private void vScrollBarValueChanged(object sender, EventArgs e)
        {
	        // The equality check ignores the changes the grid makes itself, which set topRow
	        // before Value.
	        if (scrlbrVert.Value == topRow)
		        return;
	        topRow = scrlbrVert.Value;
	        setVertScrollBarValues(true);
	        OnGridChange( ChangeState.TopLeftChanged );
	        Invalidate();
        }
        private void hScrollBarValueChanged(object sender, EventArgs e)
        {
	        if (scrlbrHoriz.Value == leftCol)
		        return;
	        leftCol = scrlbrHoriz.Value;
	        setHorizScrollBarValues(true);
	        OnGridChange( ChangeState.TopLeftChanged );
	        Invalidate();
        }
        /// <summary>
        /// Empty hooks: subclasses override them to react to clicks, draw cell contents and learn
        /// about ChangeState events.
        /// </summary>
        protected virtual void cellClicked(int col, int row, int x, int y)
        {
        }
        protected virtual void drawCell( Graphics g , int col, int row, Rectangle rect)
        {
        }
        protected virtual void OnGridChange( ChangeState type )
        {
        }
        protected override void  OnPaint(PaintEventArgs e)
        {
            // OnPaintBackground does nothing, so this method paints every visible pixel itself,
            // including the blank areas to the right and below.
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Rectangle paintRect = e.ClipRectangle;
            bool foundRect = false;
            Rectangle selectRect = new Rectangle();
            Rectangle rect = new Rectangle();
            int coltp = 0;
            int rowtp = 0;
            int vw = this.getVisWidth();
            int vh = this.getVisHeight();
            int maxcolx = 0;
            int maxrowy = 0;
            rowtp = 0;
            // First pass: each cell that meets the clip rectangle is filled, light gray when
            // selected and white otherwise, and is then given to drawCell. Each row and column
            // loop stops after the cell that passes the visible edge, so the last one drawn may be
            // partial.
            for ( int rw = topRow ; rw < rowCount; rw++)
            {
                coltp = 0;
                int crh = rowHeights[rw];
                for ( int cl = leftCol ; cl < colCount; cl++)
                {
	                rect.X = coltp;
	                rect.Y = rowtp;
	                rect.Width = colWidths[cl];
	                rect.Height = crh;

	                bool isSelected = ((cl == col) || rowSelect) && (rw == row);
	                if (rect.IntersectsWith(paintRect)) {
		                g.FillRectangle( isSelected ? brshSelectedCellBG : ExtGraphics.whiteBrush, rect );
		                drawCell(g, cl, rw, rect);
		                if (isSelected) {
			                selectRect = rect;
			                foundRect = true;
		                }

	                }

	                coltp += rect.Width;
	                if (showGridLines) 
		                coltp++;
	                if (coltp > vw)
		                break;
                }
                rowtp += crh;
                if (showGridLines) 
	                rowtp++;
                if (rowtp > vh)
	                break;
            }
            // The right and bottom of the drawn area. They bound the grid lines and the white
            // fills below.
            maxcolx = coltp;
            maxrowy = rowtp;
            rowtp = 0;
            // Each grid line goes on the last pixel of its row or column slot. The line of a row
            // or column that crosses the visible edge is skipped.
            for ( int rw  = topRow; rw < rowCount; rw++ ) {
                rowtp += rowHeights[rw];
                if (showGridLines) 
	                rowtp++;
                if (rowtp > vh)
	                break;
                if (showGridLines)
                    g.DrawLine(lines_pen, 0, rowtp-1, maxcolx-1, rowtp-1);
            }
            coltp = 0;
            for ( int cl  = leftCol; cl < colCount; cl++) {
                coltp += colWidths[cl];
                if (showGridLines) 
                    coltp++;
                if (coltp > vw)
                    break;
                if (showGridLines)
                    g.DrawLine(lines_pen, coltp-1, 0, coltp-1, maxrowy-1);
            }
            // The frame is drawn only when the selected cell met the clip rectangle in this paint.
            if (foundRect) {
                if (rowSelect) {
                    // With RowSelect, the frame spans the whole drawn width. When scrolled
                    // horizontally, X -2 pushes the frame's left side out of view.
                    selectRect.X = (leftCol == 0) ? 0 : -2;
                    selectRect.Width = maxcolx - selectRect.X - 1;
                }
                // DrawRectangle covers width+1 by height+1 pixels, so shrinking by one keeps the
                // frame inside the cell.
                selectRect.Width -= 1;
                selectRect.Height -= 1;
                g.DrawRectangle(ExtGraphics.blackPen, selectRect);
            }
            if (maxcolx < vw)
                g.FillRectangle(ExtGraphics.whiteBrush, maxcolx, 0, vw-maxcolx, maxrowy);
            if (maxrowy < vh)
                g.FillRectangle(ExtGraphics.whiteBrush, 0, maxrowy, maxcolx, vh-maxrowy);
            if ((maxcolx < vw) && (maxrowy < vh))
                g.FillRectangle(ExtGraphics.whiteBrush, maxcolx, maxrowy, vw-maxcolx, vh-maxrowy);
            // Fills the corner square between the two scroll bars.
            if ( scrlbrVert.Visible && scrlbrHoriz.Visible) {
                g.FillRectangle(ExtGraphics.whiteBrush, vw, vh, Width -vw, Height -vh);
            }
        }
        /// <summary>
        /// A new size changes how many rows and columns fit, so the full scroll ranges are rebuilt
        /// before the bars are moved.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            setVertScrollBarValues(false);
            setHorizScrollBarValues(false);
            rearangeScrollBars();
            Invalidate();
        }
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            this.lastMouseX = e.X;
            this.lastMouseY = e.Y;
        }

        /// <summary>
        /// When cell is clicked - mvoe to it and call cell_clicked
        /// </summary>
        protected override void OnClick(EventArgs e)
        {
            // Focus is taken so that later arrow keys reach OnKeyDown. The cell comes from the
            // position stored by the last mouse down.
            Focus();
            beforeGridChange();
            int new_col, new_row, x, y;
            mouseToColAndRow(lastMouseX, lastMouseY, out new_col, out new_row, out x, out y);
            // A click outside the cells on one axis changes only the other coordinate. cellClicked
            // runs only when both the row and the column were found, with the offset inside the
            // cell.
            if ((new_col != col) || (new_row != row)) {
	            if (new_col != -1)
		            col = new_col;
	            if (new_row != -1)
		            row = new_row;
	            keepCursorInView();
            }
            if ((new_col != -1) && (new_row != -1))
	            cellClicked(col, row, x, y);
            afterGridChange();
        }
        /// <summary>
        /// Key press - arrow buttons move, Return - click
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Return reports a click on the cursor cell with a zero offset and skips the snapshot.
            if (e.KeyCode == Keys.Return) {
		        cellClicked(col, row, 0, 0);
		        return;
            }
        	beforeGridChange();
	        switch ( e.KeyCode ) {
                case Keys.Up: row--;break;
                case Keys.Down: row++;break;
                case Keys.Left: col--;break;
                case Keys.Right: col++;break;
            }
	        // After the one-step move, row and col are clamped into range, so pressing an arrow at
	        // an edge leaves the cursor where it was.
	        if (row < 0)
		        row = 0;
	        if (row >= rowCount)
		        row = rowCount-1;
	        if (col < 0)
		        col = 0;
	        if (col >= colCount)
		        col = colCount-1;
	        keepCursorInView();
	        afterGridChange();
        }
    }
}
