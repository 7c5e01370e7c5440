/*
 * A scrollable tree control that draws fenlerenViewTreeNode rows as blocks and lets the user
 * select, expand and collapse them by mouse and keyboard. The constructor wires a
 * fenlerenViewNodeCollection as blocks, whose Values list is Nodes, and the column template that
 * Add gives each row's item. Clicks arrive through BlockClick and update the selection and group
 * state. Keys go through OnKeyDown, which starts a repeat timer, and OnKeyUp, which moves the
 * selection or collapses rows. The selection is kept as both _SelectedNode and _SelectedIndex, and
 * changes to it unmark the old row's blocks before marking the new one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace dalreNor.Controls.fenlerenView
{
    public class fenlerenViewTree : fenlerenView
    {
        public event EventHandler OnSelectedNodeChanged;
        public event EventHandler OnNodeClick;
        /// <summary>
        /// Replays the first pressed key every 200 ms while it is held; OnKeyDown starts it and a
        /// real key up stops it.
        /// </summary>
        private Timer repeat_timer;

        /// <summary>
        /// Empty means no filtering; any other value is matched case-insensitively against the text
        /// of leaf rows.
        /// </summary>
        private string _NodeFilter = string.Empty;

        protected fenlerenViewTreeNode _SelectedNode;
        /// <summary>
        /// Index of _SelectedNode in Nodes and the start point for keyboard moves; -1 when no
        /// visible row was found.
        /// </summary>
        private int _SelectedIndex = -1;//выбранная Node

        /// <summary>
        /// vs.Value saved at the last click on a Text block, so the next click can tell whether it
        /// has changed since.
        /// </summary>
        private int vs_value;//значение вертикального сдвига

        /// <summary>
        /// First KeyDown of the current press; the timer replays it, so holding a key repeats that
        /// key only.
        /// </summary>
        private KeyEventArgs _KeyDownE;
        /// <summary>
        /// Set by the timer just before it calls OnKeyUp, so that call keeps the timer running.
        /// </summary>
        private bool IsTimerCall;

        #region Properties

        public Boolean HideEmptyGroup
        {
            get { return (items as fenlerenViewItemNodesCollection).HideEmptyGroup; }
            set
            {
                // Setting the same value again costs no ForceRefreshItems call.
                if (value != (items as fenlerenViewItemNodesCollection).HideEmptyGroup)
                {
                    (items as fenlerenViewItemNodesCollection).HideEmptyGroup = value;
                    ForceRefreshItems();
                }
            }
        }

        public string NodeFilter
        {
            get { return _NodeFilter; }
            set
            {
                // Every set reapplies the filter to all rows and refreshes, even when the value is
                // unchanged.
                _NodeFilter = value;
                ApplyNodeFilter();
            }
        }

        public fenlerenViewTreeNode SelectedNode
        {
            get { return _SelectedNode; }
            set
            {
                // The old highlight is cleared while _SelectedNode still points at the old row.
                if (_SelectedNode != null) SetBlocksSelectedStatus(false);

                _SelectedNode = value;

                // A null value leaves the old highlight cleared and returns without repainting or
                // touching _SelectedIndex.
                if (_SelectedNode == null) return;

                _SelectedIndex = Nodes.GetIndex(_SelectedNode);
                //если строка не видима, ищем следующую видимую
                if (_SelectedNode.Visible == false)
                {
                    // A hidden row passes the selection to the next visible row below; if there is
                    // none the selection is emptied, and SetBlocksSelectedStatus then does
                    // nothing.
                    int i = NextVisible(_SelectedIndex);
                    if (i != -1)
                    {
                        _SelectedIndex = i;
                        _SelectedNode = Nodes[_SelectedIndex];
                    }
                    else
                    {
                        _SelectedIndex = -1;
                        _SelectedNode = null;
                    }
                }

                SetBlocksSelectedStatus(true);
                Invalidate();
            }
        }
        #endregion

        #region Constructors

        //Конструктор
        public fenlerenViewTree(Rectangle size, int IconsSize)
        {
            // Interval is in milliseconds.
            repeat_timer = new Timer();
            repeat_timer.Interval = 200;
            repeat_timer.Tick += new EventHandler(repeat_timer_Tick);


            InitComponent(false, false);

            //создаем колекции
            items = new fenlerenViewItemNodesCollection();
            // Nodes reads this collection's Values, so the node list and the drawing blocks live
            // in one object.
            fenlerenViewNodeCollection col = new fenlerenViewNodeCollection();
            col.owner = this;
            blocks = col;
            templates = new fenlerenViewTemplateCollection();
            fonts = new fenlerenViewFontCollection();


            //создаем шаблоны и соответствующие им темплейты
            (items as fenlerenViewItemNodesCollection).TemplateID = AddTemplate(new fenlerenViewTemplateColumn());
            (templates[(items as fenlerenViewItemNodesCollection).TemplateID] as fenlerenViewTemplateColumn)
            .ImagesHeight = IconsSize;

            //добавляем обработчик события клика по блоку
            BlockClick += new fenlerenViewOnClick(fenlerenViewTree_BlockClick);

            _enable_select = false;
            _onlyfullblockdraw = true;

            SetSize(size);
        }

        /// <summary>
        /// Creates no collections and no timer: a subclass such as fenlerenViewTreeSettings builds
        /// items, blocks, templates and fonts itself, and repeat_timer stays null, which OnKeyDown
        /// and OnKeyUp check for.
        /// </summary>
        public fenlerenViewTree() { }
        #endregion

        /// <summary>
        /// Each tick replays the stored key through OnKeyUp with IsTimerCall set, moving the
        /// selection one more step.
        /// </summary>
        void repeat_timer_Tick(object sender, EventArgs e)
        {
            if (_KeyDownE != null)
            {
                IsTimerCall = true;
                OnKeyUp(_KeyDownE);
            }
        }
        /// <summary>
        /// Detaches the click handler and calls Dispose(false); any exception is swallowed so the
        /// finalizer does not throw.
        /// </summary>
        ~fenlerenViewTree()
        {
            try
            {
                BlockClick -= new fenlerenViewOnClick(fenlerenViewTree_BlockClick);
                Dispose(false);
            }
            catch
            {
            }
        }

        #region Filter
        /// <summary>
        /// Marks each non-group row Filtered when its text lacks the filter, compared in lower
        /// case; group rows keep their flag. Example: filter "ab" keeps "CaBle" and filters "Cell".
        /// </summary>
        private void ApplyNodeFilter()
        {
            for (int i = 0; i < Nodes.Count; i++)
            {
                fenlerenViewTreeNode n = Nodes[i];
                if (n.IsGroup == false)
                {
                    if (_NodeFilter == string.Empty) n.Filtered = false;
                    else if (n.Text.ToLower().IndexOf(_NodeFilter.ToLower()) != -1) n.Filtered = false;
                    else n.Filtered = true;
                }
            }
            // Visible and RVisible read Filtered, so the items are refreshed once all rows are
            // marked.
            ForceRefreshItems();
        }
        #endregion

        #region Events
        //Событие при выборе строки в таблице
        protected void fenlerenViewTree_BlockClick(object sender, fenlerenViewClickData eventdata)
        {
            //если клик не попал на блок
            if (eventdata.BlockID == -1) return;

            // Only blocks whose owner is exactly a fenlerenViewTreeNode are handled; other owners,
            // subclasses included, are ignored.
            object par = eventdata.block.owner;

            //если нажатие не произошло на блоке
            if (par == null) return;
            //если нажатие не произошло на fenlerenViewTreeNode
            if (par.GetType() != typeof(fenlerenViewTreeNode)) return;

            bool invalidate = false;
            //получаем ссылку на блок
            fenlerenViewTreeNode n = (fenlerenViewTreeNode)par;

            // Compared before _SelectedNode is overwritten, so OnSelectedNodeChanged fires only
            // when the clicked row differs from the current one.
            bool re = false;
            if (SelectedNode != n) re = true;

            // Set through the field rather than the SelectedNode setter, so no
            // SetBlocksSelectedStatus runs; the highlight is changed below through UnSelectBlocks
            // and the clicked block.
            _SelectedNode = n;

            //вызываем событие выбора строки
            if (re && (OnSelectedNodeChanged != null))
                OnSelectedNodeChanged(this, new EventArgs());

            // Fires on every click on a row block, after any selection change event.
            if (OnNodeClick != null) 
                OnNodeClick(this, new EventArgs());

            // Exceptions from here on are caught and dropped; both events have already been raised
            // by then.
            try
            {
                _SelectedIndex = Nodes.GetIndex(n);
                if (eventdata.block.Type == fenlerenViewBlockType.Text)
                {
                    // The argument is true only when vs.Value differs from the value saved at the
                    // previous Text-block click.
                    UnSelectBlocks(vs_value != vs.Value);//снимаем выделения с блоков
                    vs_value = vs.Value;

                    //выделяем текущий блок
                    eventdata.block.Selected = true;
                    invalidate = true;
                }
                // A click on any block of a row with children toggles it; image 0 marks collapsed
                // and 1 expanded, as in SetCollapsedStatus.
                if (n.HasChild)
                {
                    n.Collapsed = !n.Collapsed;//изменяем статус группы
                    if (n.Collapsed)
                        n.ImageIndex = 0;
                    else
                        n.ImageIndex = 1;

                    // Collapsed sets NeedRecalc only when expanding reveals rows without blocks or
                    // rows hidden by Disable, so items are recalculated only then.
                    if (n.NeedRecalc) items.RecalcItems(ref blocks, ref templates, ref fonts);

                    CheckScrollBar();
                    invalidate = true;

                }
                if (invalidate) Invalidate();

                // Taking focus lets the key handlers act on the new selection.
                Focus();
            }
            catch { }
        }
        #endregion

        #region Selected
        /// <summary>
        /// Marks or unmarks only the Text blocks of _SelectedNode; image blocks keep their state.
        /// Does nothing when no row is selected.
        /// </summary>
        private void SetBlocksSelectedStatus(bool sel)
        {
            if (_SelectedNode == null) return;
            for (int i = 0; i < _SelectedNode.blocks.Count; i++)
            {
                fenlerenViewBlock b = _SelectedNode.blocks[i];
                if (b.Type == fenlerenViewBlockType.Text)
                {
                    b.Selected = sel;
                }
            }

        }
        /// <summary>
        /// Scrolls one step toward the new selection when its first block is not painted: direction
        /// true adds 1 to vs.Value, false subtracts 1, within vs.Minimum..vs.Maximum. Returns true
        /// only when vs.Value changed, and OnKeyUp then skips its own Invalidate.
        /// </summary>
        private bool CheckScrollAfterChangeSelected(bool direction)
        {
            if (SelectedNode == null) return false;
            if (SelectedNode.blocks.Count == 0) return false;

            fenlerenViewBlock b = SelectedNode.blocks[0];
            if (IsPaintedBlock(b)) return false;

            int v = vs.Value;

            //высчитываем новое значение скроллера
            if (direction)
            {
                v++;
                if (v > vs.Maximum) return false;
            }
            else
            {
                v--;
                if (v < vs.Minimum) return false;
            }

            vs.Value = v;
            return true;
        }

        /// <summary>
        /// Applies a collapse state to the selected row when it is a group, recalculates items if
        /// needed, checks the scroll bar and re-marks the selection.
        /// </summary>
        private void SetCollapsedStatus(bool collapsed)
        {
            if (_SelectedNode.IsGroup == false) return;
            _SelectedNode.Collapsed = collapsed;
            _SelectedNode.ImageIndex = _SelectedNode.Collapsed ? 0 : 1;


            if (_SelectedNode.NeedRecalc) items.RecalcItems(ref blocks, ref templates, ref fonts);

            CheckScrollBar();
            SetBlocksSelectedStatus(true);
            Invalidate();

        }
        /// <summary>
        /// Always collapses the given group row, then re-marks _SelectedNode, which the Space
        /// handler has just set to this row.
        /// </summary>
        private void SetCollapsedStatus(fenlerenViewTreeNode node)
        {
            if (node.IsGroup == false) return;
            node.Collapsed = true;
            node.ImageIndex = node.Collapsed ? 0 : 1;

            if (node.NeedRecalc) items.RecalcItems(ref blocks, ref templates, ref fonts);

            CheckScrollBar();
            SetBlocksSelectedStatus(true);
            Invalidate();
        }

        #endregion
        #region Visibility
        /// <summary>
        /// Nearest row above index whose Visible is true, or -1; Visible is false for rows that are
        /// hidden, disabled by a collapsed parent or filtered.
        /// </summary>
        private int PrevVisible(int index)
        {
            for (int i = index - 1; i > -1; i--)
            {
                if (Nodes[i].Visible) return i;
            }

            return -1;
        }
        /// <summary>
        /// Nearest visible row below index, or -1; SelectedNode also uses it to skip a hidden row.
        /// </summary>
        private int NextVisible(int index)
        {
            for (int i = index + 1; i < Nodes.Count; i++)
            {
                if (Nodes[i].Visible) return i;
            }

            return -1;
        }
        #endregion
        #region Columns
        /// <summary>
        /// Column 2 is chosen when the last block has a positive HOffset, but a row whose first
        /// block starts at 0 or at NodeFirstSpace is always column 1. Example: last HOffset 40 and
        /// first left 120 give 2; a row with no blocks gives 1.
        /// </summary>
        private int GetColumn(int index)//получает номер колонки для Node, 
        //1 - первая колонка, 2 - вторая колонка
        {
            fenlerenViewTreeNode n = Nodes[index];

            int last_left = 0;
            int first_left = 0;

            if (n.blocks.Count > 0)
            {
                last_left = n.blocks[n.blocks.Count - 1].HOffset;
                first_left = n.blocks[0].ClientRectangle.Left;
            }

            int ret = (last_left > 0) ? 2 : 1;

            if ((first_left == 0) | (first_left == (items as fenlerenViewItemNodesCollection).NodeFirstSpace))
                ret = 1;

            return ret;
        }
        #endregion
        /// <summary>
        /// Write-only; passes the count to the item collection's ColumnCount.
        /// </summary>
        public int ColumnsCount
        {
            set { (items as fenlerenViewItemNodesCollection).ColumnCount = value; }
        }
        #region Key messages
        /// <summary>
        /// Only the first KeyDown of a press is kept, so autorepeat KeyDowns do not replace it; the
        /// timer then repeats that key.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (_KeyDownE == null) _KeyDownE = e;
            e.Handled = true;
            if (repeat_timer != null) repeat_timer.Enabled = true;
            base.OnKeyDown(e);

        }
        //Событие нажатия на клавишу при фокусе на таблице
        protected override void OnKeyUp(KeyEventArgs e)
        {
            // A real key up stops the repeating; a timer call only clears the flag, so the
            // repeating goes on.
            if (IsTimerCall == false)
            {
                _KeyDownE = null;
                if (repeat_timer != null) repeat_timer.Enabled = false;
            }
            else IsTimerCall = false;

            bool SelDetected = false;

            bool IsRowGroup = true;
            bool IsRowGroup_Collapsed = true;
            // With no selection there is nothing to navigate, and base.OnKeyUp is not reached.
            if (_SelectedNode != null)
            {
                IsRowGroup = _SelectedNode.IsGroup;
                IsRowGroup_Collapsed = _SelectedNode.Collapsed;
            }
            else return;

            int i = _SelectedIndex + 1;

            bool DetectedNextRow = false;
            bool direction = false;

            // 1. Направление - ВЛЕВО--------------------------------------------
            if (e.KeyCode == Keys.Left && IsRowGroup == true && IsRowGroup_Collapsed == false)
            {
                // Left on an expanded group collapses it and Right on a collapsed group expands
                // it, without moving the selection.
                SetCollapsedStatus(true);// свертываем группу
                return;
            }

            if (e.KeyCode == Keys.Right && IsRowGroup == true && IsRowGroup_Collapsed == true)
            {
                SetCollapsedStatus(false);// разворачиваем группу
                return;
            }

            // Otherwise Right and Left step to the next or previous visible row in list order,
            // ignoring columns.
            if (e.KeyCode == Keys.Right)
            {
                i = NextVisible(_SelectedIndex);
                if (i != -1)
                {
                    SelDetected = true;
                    direction = true;
                }
            }
            else if (e.KeyCode == Keys.Left)
            {
                i = PrevVisible(_SelectedIndex);
                if (i != -1) SelDetected = true;
            }

            //2. Enter-----------------------------------------------
            else if (e.KeyCode == Keys.Return)
            {
                // Enter toggles a group; on a leaf row it falls through to base.OnKeyUp.
                if (_SelectedNode.IsGroup == true)
                {
                    SetCollapsedStatus(!_SelectedNode.Collapsed);//изменяем статус группы

                    return;
                }
            }

            //3. Направление - ВВЕРХ------------------------------------
            else if (e.KeyCode == Keys.Up)
            {
                // Up and Down look for the nearest visible row in the same column, or any group
                // row, and skip rows of the other column. Example: from index 5 in column 2, with
                // row 4 in column 1 and row 3 in column 2, Up picks 3.
                i = PrevVisible(_SelectedIndex);
                if (i != -1)
                {
                    int col = GetColumn(_SelectedIndex);
                    while (i != -1)
                    {
                        if ((GetColumn(i) == col) | Nodes[i].IsGroup)
                        {
                            SelDetected = true;
                            break;
                        }
                        i = PrevVisible(i);

                    }
                }
            }
            //4. Направление - ВНИЗ-----------------------------------
            else if (e.KeyCode == Keys.Down)
            {
                // Mirror of Up; direction true makes any needed scroll go down.
                i = NextVisible(_SelectedIndex);
                if (i != -1)
                {
                    int col = GetColumn(_SelectedIndex);
                    while (i != -1)
                    {
                        if ((GetColumn(i) == col) | Nodes[i].IsGroup)
                        {
                            SelDetected = true;
                            direction = true;
                            break;
                        }
                        i = NextVisible(i);
                    }
                }
            }

            //5. Space | Num_0--------------------------------------
            else if ((e.KeyCode == Keys.Space) | (e.KeyCode == Keys.D0))
            {
                // Space or 0 on a child row selects its parent and collapses it. A top-level row
                // has no parent and is left as it is.
                if (_SelectedNode == null) return;
                // Group rows are ignored.
                if (_SelectedNode.IsGroup) return;
                fenlerenViewTreeNode n = _SelectedNode.parent;
                if (n == null) return;
                // The setter moves the highlight to the parent before it is collapsed.
                SelectedNode = n;
                SetCollapsedStatus(n);
            }

            //если необходимо сдвинуть позицию курсора
            if (SelDetected == true)
            {
                // The old row is unmarked before the switch and the new one marked after it.
                SetBlocksSelectedStatus(false);

                _SelectedNode = Nodes[i];
                _SelectedIndex = i;
                SetBlocksSelectedStatus(true);

                if (CheckScrollAfterChangeSelected(direction) == false) Invalidate();
            }
            else
                base.OnKeyUp(e);
        }
        #endregion
        #region Add
        /// <summary>
        /// The node list lives inside the block collection, so replacing blocks, as SetNodes does,
        /// swaps it too.
        /// </summary>
        public fenlerenViewTreeNodesCollection Nodes { get { return (blocks as fenlerenViewNodeCollection).Values; } }

        /// <summary>
        /// Adds node under parent, or straight to Nodes when parent is null, then builds its
        /// display item from the returned index. The first row added becomes the selection when
        /// none exists.
        /// </summary>
        public int Add(fenlerenViewTreeNode parent, fenlerenViewTreeNode node)
        {
            int i;
            if (parent != null) i = parent.Add(node);
            else i = Nodes.Add(node);

            // i is used as the node's index in Nodes, so both add paths must return that index.
            AddItem(new fenlerenViewItem(Nodes[i], (items as fenlerenViewItemNodesCollection).TemplateID));

            if (_SelectedNode == null) SelectedNode = node;
            return i;
        }
        #endregion

    }
}
