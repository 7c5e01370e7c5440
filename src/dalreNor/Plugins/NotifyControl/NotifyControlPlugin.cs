/*
 * Adds a submenu to the toolbar's settings button with three check items, for notifications,
 * sounds and vibration. Each click flips an item and writes the matching configuration key. The
 * first call to Start builds the menu and hooks ReloadConfig to the notify queue's reload event.
 * Later calls only refresh the check marks from the configuration.
 */
using System;
using System.Windows.Forms;

using dalreNor.Core;

namespace dalreNor.Plugins.NotifyControl
{
	public class NotifyControlPlugin: dalreNorPlugin
	{
		/// <summary>
		/// Cleared after the first Start, so the menu is built once.
		/// </summary>
		bool _firstrun = true;
		GSMenuItem notify, sounds, vibrate;

		public NotifyControlPlugin()
		{
		}

        public void Start()
        {
            if(_firstrun)
            {
			    foreach(ToolBarButton btn in dalreNor.Core.Global.MainToolBar.Buttons)
			    {
				    gsToolBarButton gsbtn = (gsToolBarButton)btn;
				    // The submenu is attached only under the button whose FunctionName is
				    // INTF_SETTINGS.
				    if(gsbtn.FunctionName=="INTF_SETTINGS")
				    {
					    GSMenuItem parentitem = new GSMenuItem();
						parentitem.Text = ConfigParser.Instance.GetLangValue("[plug.ntfcontrol]menutext");
						// The child items are tagged 1 to 3, and item_Click uses these tags to
						// pick the key to write.
						parentitem.Tag  = 0;
					    gsbtn.DropDownMenu.MenuItems.Add(parentitem);
					    CreateAndInitInterface(parentitem);
				    }
					dalreNor.Core.Global.NotifyQueue.OnReloadConfig += new dalreNorEvent(ReloadConfig);
			    }
                _firstrun = false;
            }
            else
            {
                ReloadConfig(null);
            }
        }

		void CreateAndInitInterface(GSMenuItem parent)
		{
			notify = new GSMenuItem();
			notify.Text = ConfigParser.Instance.GetLangValue("[plug.ntfcontrol]notifications");
			notify.Tag  = 1;
			notify.Click += new EventHandler(item_Click);
			// Notifications and sounds are stored as "disable" flags, so a check mark means the
			// flag is false; vibration stores the enabled state directly.
			notify.Checked = !ConfigParser.Instance.ReadBoolValue("interface_disableallnotify",false);
			parent.MenuItems.Add(notify);

			sounds = new GSMenuItem();
			sounds.Text = ConfigParser.Instance.GetLangValue("[plug.ntfcontrol]sound");
			sounds.Tag = 2;
			sounds.Click += new EventHandler(item_Click);
			sounds.Checked = !ConfigParser.Instance.ReadBoolValue("interface_disable_all_sound",false);
			parent.MenuItems.Add(sounds);

			vibrate = new GSMenuItem();
			vibrate.Text = ConfigParser.Instance.GetLangValue("[plug.ntfcontrol]vibration");
			vibrate.Tag = 3;
			vibrate.Click += new EventHandler(item_Click);
			vibrate.Checked = ConfigParser.Instance.ReadConfigValue("vibration_enabled","True") == "True";
			parent.MenuItems.Add(vibrate);
		}

  	    public string Name()
        {
            return "Notification control";
        }

        public void Stop()
		{
			
		}

		void ReloadConfig(object eventdata)
		{
			notify.Checked = !ConfigParser.Instance.ReadBoolValue("interface_disableallnotify", false);
			sounds.Checked = !ConfigParser.Instance.ReadBoolValue("interface_disable_all_sound", false);
			vibrate.Checked = ConfigParser.Instance.ReadBoolValue("vibration_enabled", true);
		}

		void item_Click(object sender, EventArgs e)
		{
			GSMenuItem item = (GSMenuItem)sender;
			// The state is flipped before it is written. Checking Sounds, for example, writes
			// "False" to interface_disable_all_sound.
			item.Checked = !item.Checked;
			// GSMenuItem.Tag is a ulong, so the int tags set above read back without unboxing.
			if(item.Tag==1)
			{
				ConfigParser.Instance["interface_disableallnotify"] = (!item.Checked).ToString();
			}
			if(item.Tag==2)
			{
				ConfigParser.Instance["interface_disable_all_sound"] = (!item.Checked).ToString();
			}
			if(item.Tag==3)
			{
				ConfigParser.Instance["vibration_enabled"] = item.Checked.ToString();
			}
		}
	}
}
