/*
 * An in-place editor for one settings row: StartEdit creates a TextBox, a masked TextBox or a
 * drop-down ComboBox over the row's block and fills it with the stored value. Closing it, by
 * losing focus, by Up or Down, or by EndEdit, stores the text in the tag, writes the shown text
 * into the block and removes the control. When RunningDevice is "MSP", text boxes get no LostFocus
 * handler and the tree's TabStop is turned off until the editor closes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using dalreNor.Controls.fenlerenView;

namespace dalreNor.Controls
{
    class fenlerenViewTreeSettings_TextBox
    {
        public fenlerenViewBlock block;//блок, в котором находится текст

        public fenlerenViewTreeSettingsData dt;//параметры

        public fenlerenViewTreeSettings parent;

        private Control tb;
        private bool inLostFocus;//Флаг, что функция tb_LostFocus обрабатывается в данный момент
        public void StartEdit(fenlerenViewControlTypes type)
        {
            if (type == fenlerenViewControlTypes.Textbox)
            {
                tb = new TextBox();
                (tb as TextBox).KeyDown += new KeyEventHandler(tb_KeyDown);
                if (dalreNor.Core.Global.RunningDevice != "MSP")
                {
                    tb.LostFocus += new EventHandler(tb_LostFocus);
                }
                else
                {
                    parent.TabStop = false;
                }
            }
            if (type == fenlerenViewControlTypes.PasswordText)
            {
                tb = new TextBox();
                (tb as TextBox).PasswordChar = '*';
                (tb as TextBox).KeyDown += new KeyEventHandler(tb_KeyDown);
                if (dalreNor.Core.Global.RunningDevice != "MSP")
                {
                    tb.LostFocus += new EventHandler(tb_LostFocus);
                }
                else
                {
                    parent.TabStop = false;
                }
            }


            if (type == fenlerenViewControlTypes.Combobox)
            {
                tb = new ComboBox();
                // Choices are the setting line's fields from index 6 on.
                for (int i = 6; i < dt.value.Length; i++)
                    (tb as ComboBox).Items.Add(dt.value[i]);

                (tb as ComboBox).DropDownStyle = ComboBoxStyle.DropDownList;
                tb.LostFocus += new EventHandler(tb_LostFocus);
            }
            

            // Works out to block.AbsTop, since the two parent.Top terms cancel.
            tb.Top = parent.Top + block.AbsTop - parent.Top;
            tb.Left = block.ClientRectangle.X;
            tb.Width = block.ClientRectangle.Width;
            tb.Height = dt.control_block.ClientRectangle.Height;
            // The stored value, not the block's text, which is masked for passwords.
            tb.Text = dt.selected_value;

            parent.Controls.Add(tb);
            
            if (type == fenlerenViewControlTypes.Combobox)
            {
                // The combobox is widened over control_block as well, after it has been added to
                // the parent.
                tb.Width += dt.control_block.ClientRectangle.Width;
                (tb as ComboBox).Show(); 
            }

            tb.Focus();
        }

        private void tb_KeyDown(object sender, KeyEventArgs e)
        {
            // Up or Down closes the editor, stores its value and marks the key handled.
            if ((e.KeyCode == Keys.Down) | (e.KeyCode == Keys.Up))
            {
                tb_LostFocus(sender, null);
                e.Handled = true;
                parent.TabStop = true; 
            }
        }
        private void tb_LostFocus(object sender, EventArgs e)
        {
            // A call that arrives while one is already closing the editor returns at once.
            if (inLostFocus == true) return;
            inLostFocus = true;
            parent.Controls.Remove(tb);
            // Passwords show one '*' per character, so "abc" shows as "***", while selected_value
            // keeps the real text.
            if (dt.ControlStyle == fenlerenViewControlTypes.PasswordText)
            {
                dt.visible_value = GetPassChar(tb.Text);
            }
            else
            {
                dt.visible_value = tb.Text;
            }
            dt.selected_value = tb.Text;
            block.Text = dt.visible_value;
            tb.Dispose();
            // A null tb marks the editor closed for EndEdit and Text.
            tb = null;

            parent.Invalidate();
            parent.TabStop = true;

            inLostFocus = false;
        }

        /// <summary>
        /// Closes the editor and stores its value as leaving it does; does nothing once it is
        /// closed.
        /// </summary>
        public void EndEdit()
        {
            if (tb != null) tb_LostFocus(tb, null);
        }

        /// <summary>
        /// Builds the mask by appending one '*' for each character; an empty text gives an empty
        /// string.
        /// </summary>
        private string GetPassChar(string text)
        {
            string ret = string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                ret += "*";
            }
            return ret;
        }

        /// <summary>
        /// Live text while the editor is open, the stored value after it closes; a set while closed
        /// is ignored.
        /// </summary>
        public string Text
        {
            get
            {
                if (tb != null) return tb.Text;
                else return dt.selected_value;
            }
            set
            {
                if (tb != null)
                    tb.Text = value;
            }
        }
    }
}
