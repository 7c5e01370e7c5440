/*
 * Builds one shared context menu, once, in a static constructor, that any TextBox can use for
 * undo, cut, copy, paste and select all. When the menu pops up, EvtPopup records the TextBox it
 * was opened on in the static text_box field and enables each item from that box's state and from
 * the clipboard. Each click handler then acts on that recorded box and clears the field, so a
 * handler that runs without a preceding popup on a TextBox does nothing.
 */
using System.Windows.Forms;

namespace dalreNor.Core
{
    /// <summary>
    /// Global context menu for text boxes
    /// </summary>
	public class TextContextMenu
	{
		static ContextMenu menu;
		/// <summary>
		/// Set only by EvtPopup and reset to null by every click handler, so the menu has at most
		/// one target at a time.
		/// </summary>
		static TextBox text_box;
		static MenuItem mn_undo, mn_cut, mn_copy, mn_paste, mn_select_all;

		public static ContextMenu Menu { get { return menu; } }

		static TextContextMenu()
		{
			menu = new ContextMenu();
			menu.Popup += new System.EventHandler(EvtPopup);

			mn_undo = new MenuItem();
			mn_undo.Text = "Undo";
			mn_undo.Click += new System.EventHandler(EvtUndo);
			menu.MenuItems.Add(mn_undo);

			MenuItem mn_simb1 = new MenuItem();
			mn_simb1.Text = "-";
			menu.MenuItems.Add(mn_simb1);

			mn_cut = new MenuItem();
			mn_cut.Text = "Cut";
			mn_cut.Click += new System.EventHandler(EvtCut);
			menu.MenuItems.Add(mn_cut);

			mn_copy = new MenuItem();
			mn_copy.Text = "Copy";
			mn_copy.Click += new System.EventHandler(EvtCopy);
			menu.MenuItems.Add(mn_copy);

			mn_paste = new MenuItem();
			mn_paste.Text = "Paste";
			mn_paste.Click += new System.EventHandler(EvtPaste);
			menu.MenuItems.Add(mn_paste);

			MenuItem mn_simb2 = new MenuItem();
			mn_simb2.Text = "-";
			menu.MenuItems.Add(mn_simb2);

			mn_select_all = new MenuItem();
			mn_select_all.Text = "Select all";
			mn_select_all.Click += new System.EventHandler(EvtSelectAll);
			menu.MenuItems.Add(mn_select_all);
		}

		static void EvtCut(object sender, System.EventArgs e) 
		{
			if(text_box == null) return;

			DataObject os1 = new DataObject(DataFormats.Text, text_box.SelectedText);
			Clipboard.SetDataObject(os1);

			// Replacing the selection with an empty string removes the text that was just put on
			// the clipboard.
			text_box.SelectedText = "";
			text_box.ScrollToCaret();

			text_box = null;

		}

		static void EvtCopy(object sender, System.EventArgs e) 
		{
			if(text_box == null) return;
			
			DataObject os1 = new DataObject(DataFormats.Text, text_box.SelectedText);
			Clipboard.SetDataObject(os1);

			text_box = null;
		}

		static void EvtPaste(object sender, System.EventArgs e) 
		{
			if(text_box == null) return;

			text_box.SelectedText = GetClipboardText();
			text_box.ScrollToCaret();

			text_box = null;
		}

		static void EvtSelectAll(object sender, System.EventArgs e) 
		{
			if(text_box == null) return;

			text_box.SelectAll();

			text_box = null;
		}

		static void EvtUndo(object sender, System.EventArgs e) 
		{
			if(text_box == null) return;

			text_box.Undo();

			text_box = null;
		}


		static void EvtPopup(object sender, System.EventArgs e) 
		{
			ContextMenu menu_sender = sender as ContextMenu;
			// SourceControl is the control the menu was shown for; any source that is not a
			// TextBox leaves text_box null, so every handler returns early.
			text_box = menu_sender.SourceControl as TextBox;

			if( text_box == null) 
			{
				return;
			}
	
			mn_undo.Enabled = text_box.CanUndo;

			string sel_text = text_box.SelectedText;
			// Cut and Copy are enabled only when the selection has at least one character.
			bool has_selection = sel_text == null ? false : sel_text.Length > 0;

			mn_cut.Enabled = has_selection;
			mn_copy.Enabled = has_selection;

			mn_select_all.Enabled = text_box.Text == null ? false : text_box.Text.Length > 0;

			string clip_text = GetClipboardText();
            
			mn_paste.Enabled = clip_text == null ? false : clip_text.Length > 0;
		}

        /// <summary>
        /// Returns null when the clipboard holds no data object; otherwise returns the Text-format
        /// data cast to string.
        /// </summary>
        static string GetClipboardText()
        {
            IDataObject o = Clipboard.GetDataObject();
            if (o == null)
            {
                return null;
            }
            return (string)o.GetData(DataFormats.Text);
       }
	}
}
