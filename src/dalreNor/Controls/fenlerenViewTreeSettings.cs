/*
 * A settings editor built on the tree: each setting line becomes a leaf row under a group row,
 * with a fenlerenViewTreeSettingsData tag holding its values and control kind. Clicking the
 * control block, or pressing Enter on a leaf, opens an editor through OpenControl. Checkboxes
 * toggle in place, and other kinds get a fenlerenViewTreeSettings_TextBox placed over the row.
 * Only the latest editor is tracked in _current_control, and Text and ReadSettings read it back.
 * Sorting is turned off on the node list both in the constructor and in CreateNewNodes.
 */
using System;
using dalreNor.Controls.fenlerenView;

namespace dalreNor.Controls
{
    public class fenlerenViewTreeSettings : fenlerenViewTree
    {
        private fenlerenViewTreeSettings_TextBox _current_control;
        /// <summary>
        /// Icon edge used as the width and height of the checkbox image cells; the constructor
        /// copies its argument here.
        /// </summary>
        private int IconsSize = 16;

        /// <summary>
        /// Runs the base parameterless constructor, so repeat_timer is not created and held keys
        /// are not repeated.
        /// </summary>
        public fenlerenViewTreeSettings(System.Drawing.Rectangle size, int IconsSize)
        {
            InitComponent(false, false);

            //создаем колекции
            items = new fenlerenViewItemNodesCollection();
            fenlerenViewNodeCollection col = new fenlerenViewNodeCollection();
            col.owner = this;
            col.Values.DisableSorting = true;
            blocks = col;
            templates = new fenlerenViewTemplateCollection();
            fonts = new fenlerenViewFontCollection();


            //создаем шаблоны и соответствующие им темплейты
            (items as fenlerenViewItemNodesCollection).TemplateID = AddTemplate(new fenlerenViewTemplateSettings());
            (templates[(items as fenlerenViewItemNodesCollection).TemplateID] as fenlerenViewTemplateSettings)
            .ImagesHeight = IconsSize;
            this.IconsSize = IconsSize;
            this.ColumnsCount = 1;
            //добавляем обработчик события клика по блоку
            BlockClick += new fenlerenViewOnClick(fenlerenViewTree_BlockClick);
            // Both handlers run on each click: the base one handles selection and groups, this one
            // opens the control block's editor.
            BlockClick += new fenlerenViewOnClick(fenlerenViewTreeSettings_BlockClick);
            // The tree's OnKeyUp passes Enter on a leaf row on to base.OnKeyUp instead of handling
            // it, and this handler picks that key up.
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(fenlerenViewTreeSettings_KeyUp);

            _enable_select = false;
            _onlyfullblockdraw = true;

            SetSize(size);
        }

        private void fenlerenViewTreeSettings_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode != System.Windows.Forms.Keys.Enter) return;

            bool IsRowGroup = false;

            bool IsRowGroup_Collapsed = false;
            if (_SelectedNode != null)
            {
                IsRowGroup = _SelectedNode.IsGroup;
                IsRowGroup_Collapsed = _SelectedNode.Collapsed;
            }
            else return;


            // Groups are left to the tree's own Enter handling; only leaves with a settings tag
            // open an editor.
            if (IsRowGroup == true) return;

            if (_SelectedNode.Tag == null) return;
            if (_SelectedNode.Tag.GetType() != typeof(fenlerenViewTreeSettingsData)) return;


            fenlerenViewTreeSettingsData dt = (fenlerenViewTreeSettingsData)_SelectedNode.Tag;
            OpenControl(dt);

            e.Handled = true;
        }

        private void fenlerenViewTreeSettings_BlockClick(object sender, fenlerenViewClickData eventdata)
        {
            //если клик не попал на блок
            if (eventdata.BlockID == -1) return;

            object par = eventdata.block.owner;

            //если нажатие не произошло на блоке
            if (par == null) return;
            //если нажатие не произошло на fenlerenViewTreeSettingsData
            if (par.GetType() != typeof(fenlerenViewTreeSettingsData)) return;
            //получаем ссылку на блок
            fenlerenViewTreeSettingsData dt = (fenlerenViewTreeSettingsData)par;
            // Only a click on the tag's control_block opens an editor; other blocks of the row
            // only select it.
            if (dt.control_block != eventdata.block) return; //действие только для control_block
            OpenControl(dt);
        }

        private void OpenControl(fenlerenViewTreeSettingsData dt)
        {
            // Checkbox flips selected_value between "True" and "False" and moves control_block to
            // the cell at x = IconsSize*14 for "True" or IconsSize*15 for "False"; with IconsSize
            // 16 that is 224 or 240. None and Color open nothing.
            switch (dt.ControlStyle)
            {
                case fenlerenViewControlTypes.Checkbox:
                    {
                        if (dt.selected_value == "True")
                        {
                            dt.selected_value = "False";
                            dt.control_block.ImageRectangle =
                            new System.Drawing.Rectangle(IconsSize * 15, 0,
                            IconsSize, IconsSize);
                        }
                        else
                        {
                            dt.selected_value = "True";
                            dt.control_block.ImageRectangle =
                            new System.Drawing.Rectangle(IconsSize * 14, 0,
                            IconsSize, IconsSize);
                        }
                    }
                    Focus();
                    Invalidate();
                    break;
                case fenlerenViewControlTypes.None:
                case fenlerenViewControlTypes.Color:
                    break;
                default:
                    {
                        // An editor still open (on "MSP" devices focus leaving does not close it)
                        // is closed first, so its value is kept.
                        if (_current_control != null) _current_control.EndEdit();
                        fenlerenViewTreeSettings_TextBox tb = new fenlerenViewTreeSettings_TextBox();
                        // Combobox edits the second to last block of the row, every other kind the
                        // last one.
                        if (dt.ControlStyle == fenlerenViewControlTypes.Combobox)
                        {
                            tb.block = dt.node.blocks[dt.node.blocks.Count - 2];
                        }
                        else
                        {
                            tb.block = dt.node.blocks[dt.node.blocks.Count - 1];
                        }
                        tb.dt = dt;
                        tb.parent = this;
                        tb.StartEdit(dt.ControlStyle);
                        // Kept so the next OpenControl, Text and ReadSettings reach this editor.
                        _current_control = tb;
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns the open editor's text, or its stored value once it is closed; empty before any
        /// editor was opened.
        /// </summary>
        public override string Text
        {
            get
            {
                if (_current_control != null) return _current_control.Text;
                return string.Empty;
            }
            set
            {
                if (_current_control != null)
                    _current_control.Text = value;
            }
        }

        #region Load and Save
        /// <summary>
        /// Swaps in a fresh empty list with sorting off; the previous list is left as it is and can
        /// be put back with SetNodes.
        /// </summary>
        public fenlerenViewNodeCollection CreateNewNodes()
        {
            fenlerenViewNodeCollection n = new fenlerenViewNodeCollection();
            n.Values.DisableSorting = true;
            SetNodes(n);
            return n;
        }
        public fenlerenViewNodeCollection GetNodes()
        {
            return (fenlerenViewNodeCollection)blocks;
        }
        /// <summary>
        /// owner lets the rows reach this tree to repaint.
        /// </summary>
        public void SetNodes(fenlerenViewNodeCollection nd)
        {
            nd.owner = this;
            blocks = nd;
        }


        /// <summary>
        /// The line is split on '|': field 0 is the group caption key, 2 the row caption key, 3 an
        /// integer percent, 4 the control code "1" to "5", 1 and 5 are passed to ReadConfigValue,
        /// and fields from 6 on are the combobox choices. Fewer than six fields raise
        /// IndexOutOfRangeException, and a non-numeric field 3 raises FormatException.
        /// </summary>
        public void AddSettingsNode(string dt)
        {
            string[] contr = dt.Split('|');

            // Groups are shared by translated caption, so settings with the same group key land
            // under one group.
            fenlerenViewTreeNode n_group = Nodes.FindByCaption(dalreNor.Core.ConfigParser.Instance.GetLangValue(contr[0]), true);

            //add and find group node
            if (n_group == null)
            {
                n_group = new fenlerenViewTreeNode();
                n_group.IsGroup = true;
                n_group.Text = dalreNor.Core.ConfigParser.Instance.GetLangValue(contr[0]);
                // A new group starts collapsed with image 0, the tree's collapsed image; it goes
                // straight into Nodes and gets no display item of its own here.
                n_group.Collapsed = true;
                n_group.ImageIndex = 0;
                Nodes.Add(n_group);
            }

            fenlerenViewTreeNode n_node = new fenlerenViewTreeNode();
            n_node.Text = dalreNor.Core.ConfigParser.Instance.GetLangValue(contr[2]);

            fenlerenViewTreeSettingsData tag = new fenlerenViewTreeSettingsData();
            tag.value = contr;
            tag.node = n_node;


            // Codes outside 1 to 5 leave ControlStyle as the new tag set it.
            switch (contr[4])
            {
                case ("1"):
                    tag.ControlStyle = fenlerenViewControlTypes.Checkbox;
                    break;
                case ("2"):
                    tag.ControlStyle = fenlerenViewControlTypes.Textbox;
                    break;
                case ("3"):
                    tag.ControlStyle = fenlerenViewControlTypes.Combobox;
                    break;
                case ("4"):
                    tag.ControlStyle = fenlerenViewControlTypes.Color;
                    break;
                case ("5"):
                    tag.ControlStyle = fenlerenViewControlTypes.PasswordText;
                    break;

            }

            tag.percent = int.Parse(contr[3]);
            tag.selected_value = dalreNor.Core.ConfigParser.Instance.ReadConfigValue(contr[1],contr[5]);

            n_node.Tag = tag;
            // Adds the row under the group; a collapsed group disables the new child, so it starts
            // hidden.
            this.Add(n_group, n_node);

        }
        public void AddSettingsNode(string[] dt)
        {
            foreach (string n in dt) AddSettingsNode(n);
        }
        public void ReadSettings()
        {
            // An open editor stores its value only when it closes, so this copies its current text
            // into the tag first.
            if (_current_control != null)
            {
                _current_control.dt.selected_value = _current_control.Text;
            }
        }
        #endregion

    }
}
