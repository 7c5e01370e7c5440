/*
 * One row of the tree: its text, up to three image indexes, its collapse and visibility flags and
 * its depth. All rows share one flat Nodes list in which a node's descendants follow it with a
 * higher Level, and Add, Collapsed and VisibleChildCount rely on that order. Rows reach the tree
 * through Nodes.parent.owner to repaint or refresh after a change. They also set
 * Nodes.parent.cache_bad so the block cache is rebuilt. FullText joins the image tokens and the
 * text into one string.
 */
using System;

namespace dalreNor.Controls.fenlerenView
{
    public class fenlerenViewTreeNode
    {
        public bool HasChild;//Node содержит детей?
        public bool IsGroup;

        /// <summary>
        /// Set by Add; null for a top-level row.
        /// </summary>
        public fenlerenViewTreeNode parent;

        public fenlerenViewBlockCollection blocks = new fenlerenViewBlockCollection();
        //ссылка на коллекцию всех Nodes
        public fenlerenViewTreeNodesCollection Nodes;

        public object Tag;


        /// <summary>
        /// Set by the Collapsed setter when expanding needs the items rebuilt; callers run
        /// RecalcItems only then.
        /// </summary>
        public bool NeedRecalc;

        public int ChildCount;


        private string _ret_text = string.Empty;
        private string _image = string.Empty;
        private string _image_second = string.Empty;
        private string _image_third = string.Empty;
        private string _text = string.Empty;

        private bool _collapsed;
        private bool _visible = true;
        private bool _disable;
        private bool _filtered;
        private int _imageindex = -1;
        private int _secondimageindex = -1;
        private int _thirdimageindex = -1;
        /// <summary>
        /// Image cells per strip line, used to split an image index into column x and line y.
        /// </summary>
        private int _image_line_count = 16;

        /// <summary>
        /// Assigned by Add as the parent's Level plus 1.
        /// </summary>
        public int Level;//уровень вложенности Node в дереве

        #region Visible, Disable, Filter properties
        /// <summary>
        /// Updates only the first Text block, repainting when that block is painted and stopping
        /// otherwise. With no blocks yet only _text changes and Nodes is not touched, so the row
        /// can be named before it joins a list.
        /// </summary>
        public string Text
        {
            get
            {
                return _text;
            }

            set
            {
                _text = value;//изменяем текст в самом Node
                //ищем блок text в первой строке блоков
                for (int i = 0; i < blocks.Count; i++)
                {
                    if (blocks[i].Type == fenlerenViewBlockType.Text)
                    {
                        //после того как новое значение присвоено блоку, 
                        //перерисовываем строку
                        blocks[i].Text = _text;
                        if (Nodes.parent.owner.IsPaintedBlock(blocks[i]) == false) break;
                        else Nodes.parent.owner.Invalidate();
                        //выходим
                        return;
                    }
                }
            }

        }
        /// <summary>
        /// Example: ImageIndex 20 with 16 cells per line and Text "Mail" give "*IMG4,1 Mail"; empty
        /// image tokens are skipped.
        /// </summary>
        public string FullText
        {
            get
            {
                _ret_text = string.Empty;
                if (_image != string.Empty)
                    _ret_text = _ret_text + _image + " ";
                if (_image_second != string.Empty)
                    _ret_text = _ret_text + _image_second + " ";
                if (_image_third != string.Empty)
                    _ret_text = _ret_text + _image_third + " ";
                _ret_text += _text;
                return _ret_text;
            }
        }
        /// <summary>
        /// Moves the first Image block's source rectangle to cell (x, y) of its own size: width 16,
        /// height 16, x 4 and y 1 give origin (64, 16).
        /// </summary>
        public void SetImage(int x, int y)
        {
            //ищем блок изображения в первой строке блоков
            for (int i = 0; i < blocks.Count; i++)
            {
                if (blocks[i].Type == fenlerenViewBlockType.Image)
                {
                    //после того как новое значение присвоено блоку, 
                    //перерисовываем строку
                    blocks[i].ImageRectangle = new System.Drawing.Rectangle(x * blocks[i].ImageRectangle.Width,
                     y * blocks[i].ImageRectangle.Height, blocks[i].ImageRectangle.Width, blocks[i].ImageRectangle.Height);
                    if (Nodes.parent.owner.IsPaintedBlock(blocks[i]) == false) break;
                    else Nodes.parent.owner.Invalidate();

                    //выходим
                    return;
                }
            }
        }
        public int ImageIndex
        {
            get { return _imageindex; }
            set
            {
                _image = string.Empty;

                if (value >= 0)
                {
                    _imageindex = value;
                    // Example: 20 with 16 cells per line gives y 1 and x 4, token "*IMG4,1".
                    int y = value / _image_line_count;
                    int x = value - (y * _image_line_count);
                    _image = "*IMG" + x.ToString() + "," + y.ToString();
                    SetImage(x, y);
                }
            }
        }

        public int SecondImageIndex
        {
            get { return _secondimageindex; }
            set
            {
                _image_second = string.Empty;
                _secondimageindex = value;

                if (value >= 0)
                {
                    int y = value / _image_line_count;
                    int x = value - (y * _image_line_count);
                    _image_second = "*IMG" + x.ToString() + "," + y.ToString();

                    // Refreshes only if the row's first block is painted; clearing the image
                    // refreshes whenever the row is in a list.
                    if (blocks.Count > 0)
                        if (Nodes.parent.owner.IsPaintedBlock(blocks[0]) == true) Nodes.parent.owner.RefreshItems();
                }
                else
                {
                    _image_second = string.Empty;
                    if (Nodes != null) Nodes.parent.owner.RefreshItems();
                }
            }
        }
        public int ThirdImageIndex
        {
            get { return _thirdimageindex; }
            set
            {
                _image_third = string.Empty;
                _thirdimageindex = value;

                if (value >= 0)
                {
                    int y = value / _image_line_count;
                    int x = value - (y * _image_line_count);
                    _image_third = "*IMG" + x.ToString() + "," + y.ToString();
                }
                // Refreshes whenever the row is in a list, whether the image is set or cleared.
                if (Nodes != null) Nodes.parent.owner.RefreshItems();
            }
        }

        public int ImageLineCount
        {
            get { return _image_line_count; }
            set { _image_line_count = value; }
        }

        public bool Collapsed
        {
            get { return _collapsed; }
            set
            {
                // Disables or enables every following row deeper than this one, nested groups'
                // rows included, and stops at the first row at this Level or above. Example: group
                // at index 2 Level 0, rows 3 and 4 at Level 1, row 5 at Level 0: rows 3 and 4
                // change.
                NeedRecalc = false;
                _collapsed = value;

                //если Node не имеет колекции дочерных Nodes
                if (Nodes == null) return;

                int i = Nodes.GetIndex(this) + 1;
                while (i < Nodes.Count)
                {
                    if (Nodes[i].Level <= Level) break;

                    // When expanding, a row that is RVisible yet still disabled was hidden only by
                    // the collapse; such a row, or one without blocks, needs the items
                    // recalculated.
                    bool wasHidden = ((Nodes[i].RVisible) && (Nodes[i].Disable) && (_collapsed == false));
                    Nodes[i].Disable = _collapsed;
                    if ((_collapsed == false) && ((Nodes[i].blocks.Count == 0) | (wasHidden)))
                        NeedRecalc = true;

                    i++;
                    // Set only when at least one row below changed.
                    Nodes.parent.cache_bad = true;
                }
            }
        }
        public bool Disable
        {
            get { return _disable; }
            set
            {
                _disable = value;
            }
        }

        /// <summary>
        /// Ignores Disable, so it tells whether a row would show once its group is expanded.
        /// </summary>
        public bool RVisible
        {
            get { return _visible && (!_filtered); }
            set { _visible = value; }
        }
        public bool Visible
        {
            get { return _visible && (!_disable) && (!_filtered); }
            // Visible also needs the row enabled; the setter refreshes only once blocks exist, so
            // a row can be set up before the tree builds them.
            set
            {
                _visible = value; //устанавливаем статус
                //обновляем только если блоки уже созданы
                if (blocks.Count > 0) Nodes.parent.owner.RefreshItems();
            }
        }
        #endregion



        #region Filter property
        public bool Filtered
        {
            get { return _filtered; }
            set
            {
                _filtered = value;
            }
        }
        #endregion



        #region VisibleChildCount property

        /// <summary>
        /// Counts RVisible rows after this one until one whose Level is not deeper than this
        /// node's, so only this node's own rows are counted.
        /// </summary>
        public int VisibleChildCount
        {
            get
            {
                // Example: this row at index 2 Level 0, row 3 Level 1 shown, row 4 Level 2
                // filtered, row 5 Level 0: result 1.
                int i = Nodes.GetIndex(this);
                if (i == Nodes.Count - 1) return 0;

                i++;
                int res = 0;
                while (i < Nodes.Count)
                {
                    if (Nodes[i].Level <= Level) return res;
                    if (Nodes[i].RVisible) res++;
                    i++;
                }

                return res;
            }
        }
        #endregion

        #region Add and FindByCaption functions

        //Funcitons
        public int Add(fenlerenViewTreeNode node)
        {
            ChildCount++;
            HasChild = true;

            // A child of a collapsed row is disabled at once, so it starts hidden.
            node.Level = Level + 1;
            node.parent = this;
            //если эта строка свернута, то и все ее дети тоже должны быть свернуты
            if (_collapsed) node.Disable = _collapsed;

            Nodes.parent.cache_bad = true;

            // When this row is the last one, the child goes right after it.
            int i = Nodes.GetIndex(this);//получаем свой Node в общей колекции

            // если строка последняя, то просто добавляем
            if (i == Nodes.Count - 1) return Nodes.InsertAt(i + 1, node);

            // если строка не последняя, то вставляем перед любым Node на том же, или ниже (т.е выше) уровне

            i++;//переходим на одну строку вниз относительно этого Node
            //Если список должен быть упорядоченным, то ищем позицию для вставки
            if (Nodes.DisableSorting == false)
            {
                // Sorted insert: the loop skips rows whose text does not sort above node.Text, so
                // children stay ascending and a new equal text goes after existing ones. Example:
                // children "Alpha", "Delta" and new "Beta": Alpha is passed and Beta is inserted
                // before Delta.
                while (i < Nodes.Count)
                {
                    // Sorting only walks this node's own rows, stopping at a group, a top-level row
                    // or a row at this node's level or higher.
                    if ((Nodes[i].IsGroup == true) | (Nodes[i].parent == null) | (Nodes[i].Level <= Level))
                        break;
                    if (CompareStringsMax(node.Text, Nodes[i].Text) == true) i++;
                    else
                        return Nodes.InsertAt(i, node);
                }
            }

            // Reached with sorting off or at the end of this node's rows; with DisableSorting
            // true, i is still the row right after this one, so the new child goes first among the
            // children.
            return Nodes.InsertAt(i, node);
        }

        /// <summary>
        /// Case-insensitive character compare: true when s1 sorts after s2 or equals it. On a
        /// shared prefix the longer or equal-length string wins: ("ab","AB") true, ("a","ab")
        /// false, ("abc","ABD") false.
        /// </summary>
        public bool CompareStringsMax(string s1, string s2)
        {
            int l = Math.Min(s1.Length, s2.Length);

            string str1 = s1.ToUpper();
            string str2 = s2.ToUpper();

            for (int i = 0; i < l; i++)
            {
                if (str1[i] != str2[i])
                {
                    if (str1[i] > str2[i]) return true;
                    else return false;
                }
            }
            if (s1.Length >= s2.Length) return true;
            return false;
        }

        #endregion

    }
}
