/*
 * Adds a smiley picker to the chat toolbar. Start runs once: it loads the icon, inserts a toggle
 * button and hooks the toolbar click and the tab change. A click saves and disables the input
 * panel, then opens or closes a borderless picker for the contact on the selected tab. The picker
 * can be closed by a second click, by losing focus or by a tab switch. Every close runs
 * frm_Closed, which resets _isShown and _smilesForm, unpushes the button, puts the caret at the
 * end of the message box and restores the input panel.
 */
using System;	
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using System.Runtime.InteropServices;

using dalreNor.Core;
using dalreNor.Interface;
using dalreNor.Controls;

namespace dalreNor.Plugins.Smiles
{
	public class SmilesPlugin : dalreNorPlugin
	{
		/// <summary>
		/// Guards Start so that a repeated call adds no second button and no duplicate handlers.
		/// </summary>
		bool _firstrun = true;
		private bool _isShown = false;
		private SmilesForm _smilesForm = null;

		private gsToolBarButton _toolBarButton = null;
		[DllImport("coredll.dll", EntryPoint="SipShowIM")]
		private static extern bool SipShowIM(int dwFlag);

		private gsForm _mainForm = null;
		private InputPanel _iPanel = null;
		/// <summary>
		/// Input panel state captured on each click, restored on close or lost focus; false when
		/// there is no input panel.
		/// </summary>
		private bool _wasSIPEnabled = false;

		public SmilesPlugin()
		{ }




		private void LoadImages()
		{
			Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();

			// Picks the "_vga" icon resource when VGA mode is set, otherwise the plain one.
			string resname = ConfigParser.Instance.settings_vgamode != true ? "" : "_vga";
			System.IO.Stream hStream;
			hStream = thisExe.GetManifestResourceStream("callaNix.plugins.selectsmileys.ToolbarSmile" + resname + ".ico");
			System.Drawing.Icon icon = new System.Drawing.Icon(hStream);
			Global.Images.AddIcon(icon, "ToolBarSmileIcon");
		}

		private void ShowSmilesWindow()
		{
			try
			{
				if (!_isShown)
				{
					fenlerenTabItem tp = _mainForm.tabControl.Selected;
					// Only an exact ContactItem tag gets a picker; any other tab returns with
					// nothing shown.
					if (tp.Tag.GetType() != typeof(ContactItem))
						return;

					ContactItem ci = tp.Tag as ContactItem;

					// create and initialize a SmileForm
					SmilesForm sf = new SmilesForm();
					sf.ci = ci;
					sf.FormBorderStyle = FormBorderStyle.None;
					sf.StartPosition = FormStartPosition.Manual;
					sf.Left = 0;
					// The grid is laid out for the main window's width; the Resize handler then
					// fits the height.
					sf.Width = Global.MainForm.ClientRectangle.Width;
					// Aligns the picker's bottom with the toolbar's bottom, e.g. toolbar bottom
					// 320 and ActualHeight 100 give Top 220; a toolbar on top has it just below.
					sf.Top = Global.MainToolBar.Top == 0 ? Global.MainToolBar.Bounds.Bottom : Global.MainToolBar.Bounds.Bottom - sf.ActualHeight;
					sf.Closed += new EventHandler(frm_Closed);
					sf.LostFocus += new EventHandler(frm_LostFocus);
					sf.Show();
					sf.BringToFront();

					// State is set only after Show succeeds; an exception leaves it unset and
					// shows the message instead.
					_isShown = true;
					_smilesForm = sf;
				}
				else
				{
					// A second click while shown closes the picker, and frm_Closed then clears the
					// state.
					if(_smilesForm != null)
						_smilesForm.Close();
				}
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message);
			}
		}

		private void frm_LostFocus(object sender, EventArgs e)
		{
			// Closing here also raises frm_Closed, so the input panel is restored twice with the
			// same saved value.
			if(_smilesForm != null)
				_smilesForm.Close();

			if (_iPanel != null)
				_iPanel.Enabled = this._wasSIPEnabled;
		}

		private void frm_Closed(object sender, EventArgs e)
		{
			_isShown = false;
			_smilesForm = null;
			// Unpushes the toggle whichever path closed the picker, so the button matches the
			// picker's state.
			_toolBarButton.Pushed = false;

			fenlerenTabItem tp = _mainForm.tabControl.Selected;

			ContactItem ci = tp.Tag as ContactItem;	// gets the selected ContactItem

			if (ci != null)
			{
				// sets the focus to the MessageEdit control and set the cursor to the end of the text
				ci.iface.stb.Focus();
				ci.iface.stb.SelectionLength = 0;
			
				// Moves the caret past the last character, e.g. text "hi" gives SelectionStart 2.
				if (ci.iface.stb.Text.Length > 0)
					ci.iface.stb.SelectionStart = ci.iface.stb.Text.Length;
				else
					ci.iface.stb.SelectionStart = 0;
			}


			if (_iPanel != null)
				_iPanel.Enabled = this._wasSIPEnabled;
		}

		private void MainToolBar_ButtonClick(object sender, ToolBarButtonClickEventArgs e)
		{
			gsToolBarButton item = e.Button as gsToolBarButton;
			if (item != null)
			{
				if (item.FunctionName == "SOL_ToolBarSmile")
				{
					// Only a click that opens a picker (none shown, a contact's tab) saves and
					// disables the input panel; closing the picker restores it.
					if (!_isShown && _mainForm.tabControl.Selected.Tag is ContactItem)
					{
						if (_iPanel != null)
						{
							// Saved before disabling so that closing the picker can restore the
							// previous state.
							_wasSIPEnabled = _iPanel.Enabled;
							_iPanel.Enabled = false;
						}
						else
							_wasSIPEnabled = false;
					}

					ShowSmilesWindow();
				}
			}
		}

		private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (_smilesForm != null)
			{
				_smilesForm.Close();
				// Closing the picker on a tab switch keeps it from staying attached to the
				// previous contact.
				Global.MainForm.Focus();
			}
		}

		#region Plugin Members Implementation
		public void Start()
		{
			if (_firstrun)
			{
				LoadImages();

				_toolBarButton = new gsToolBarButton();
				_toolBarButton.ButtonType = dalreNorToolBarButtonType.OnlyDialog;
				_toolBarButton.ImageIndex = Global.Images["ToolBarSmileIcon"];
				_toolBarButton.Style = ToolBarButtonStyle.ToggleButton;
				_toolBarButton.FunctionName = "SOL_ToolBarSmile";

				// The button goes in at index 6 of the toolbar's buttons.
				// Mono's Insert leaves the button without its toolbar, so it is not laid out; Add
				// attaches it and Remove keeps that.
				Global.MainToolBar.Buttons.Add(_toolBarButton);
				Global.MainToolBar.Buttons.Remove(_toolBarButton);
				Global.MainToolBar.Buttons.Insert(6, _toolBarButton);

				_mainForm = Global.MainForm as gsForm;
				_mainForm.Menu = new MainMenu();

				_iPanel = _mainForm.iPanel;
	
				Global.MainToolBar.ButtonClick += new ToolBarButtonClickEventHandler(MainToolBar_ButtonClick);
				_mainForm.tabControl.SelectedIndexChanged +=new SelectedHandler(tabControl_SelectedIndexChanged);

				_firstrun = false;
			}
		}

		public string Name()
		{
			return "Interface smiles";
		}

		public void Stop()
		{
		}
		#endregion
	}
}
