/*
 * Main window of a multi-protocol messenger on Windows CE. It shows a contact tree on the first
 * tab and one chat tab per open conversation, and switches the whole window between splash,
 * normal, settings, about and edit states through FormStatus. Events from protocols and plugins
 * arrive through Global.NotifyQueue. They are queued in eventdata under a lock and replayed on the
 * UI thread by MessageHandler, which dispatches them to the status, message, protocol-state and
 * network-error handlers. Layout is recomputed from the screen, the soft input panel and config
 * values by gsForm_Resize and the Resize methods. SetButtons picks the toolbar buttons each state
 * shows, and toolBar_ButtonClick routes presses by FunctionName.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using dalreNor.CfgView;
using dalreNor.Core;
using dalreNor.Interface;
using dalreNor.Plugins.icq;
using dalreNor.Plugins.Vibration;
using dalreNor.Plugins.Smiles;
using dalreNor.Plugins.Chat;
using dalreNor.Plugins.History;
using dalreNor.Plugins.AntiSpam;
using dalreNor.Plugins.SearchEm;
using dalreNor.Plugins.KeepAlive;
using dalreNor.Plugins.Dialer;
using dalreNor.Plugins.NotifyControl;
using Microsoft.WindowsCE.Forms;

namespace dalreNor.Interface
{
	public class gsForm : System.Windows.Forms.Form
	{
		public Microsoft.WindowsCE.Forms.InputPanel iPanel;
		/// <summary>
		/// Mirrors iPanel.Enabled. Resize, CreateLogPage and ResizeLogPage read it to decide
		/// whether the chat input box and send button are shown, and whether the tab control gives
		/// up ipHeight pixels to the input panel.
		/// </summary>
		public bool settings_ipanel_status;
		/// <summary>
		/// True while the contact list is shown instead of the splash picture. DrawConnectStatus
		/// and gsForm_Paint only draw the splash when it is false, and closing settings or About
		/// returns to Normal or SplashScreen depending on it.
		/// </summary>
		private bool show_contactlist;
		private System.Drawing.Bitmap i_logo;
		private System.Drawing.Bitmap i_dalrenor;
		private System.Windows.Forms.Panel cPanel;
		private System.Windows.Forms.TextBox cTextBox;
		/// <summary>
		/// Holds every control created by SetAboutMainStatus so that CloseAboutMainStatus can
		/// dispose all of them; it is cleared each time About opens.
		/// </summary>
		private System.Collections.Hashtable controls=new Hashtable();
		private System.Windows.Forms.ComboBox proto;
		/// <summary>
		/// cItem and cNode hold the contact or group node being renamed while the edit panel is
		/// open; RenameContact reads them when OK is pressed.
		/// </summary>
		private ContactItem cItem;
		private fenlerenViewTreeNode cNode;
		/// <summary>
		/// While true, CreateNotification shows no balloon. changeStatus clears it once any
		/// protocol reports a non-offline state and sets it again when a protocol goes offline.
		/// </summary>
		private bool disable_notify=true;
		private ConfigView cfview;
		/// <summary>
		/// Text drawn on the splash screen; DrawConnectStatus replaces it with localized connection
		/// progress.
		/// </summary>
		private String status_string="Tap here to online!";
		/// <summary>
		/// Screen area of the last drawn status text, kept by the splash drawing code so
		/// gsForm_MouseDown can tell a tap on the text from a tap elsewhere; while it is empty no
		/// tap can match.
		/// </summary>
		private System.Drawing.Rectangle text_rect=new System.Drawing.Rectangle(0,0,0,0);
		/// <summary>
		/// Contact whose info or auth request was sent last; changeStatus and recvIcqInfo clear it.
		/// </summary>
		private ContactItem req_info;
		/// <summary>
		/// Bitmaps looked up by the first field of each manual splash layout item in
		/// DrawImages_Manual.
		/// </summary>
		private Hashtable splash;
		private System.Drawing.Icon baloon_icon;
		public System.Windows.Forms.ContextMenu clMenu;
		private System.Windows.Forms.MenuItem RequestInfoMI;
		private System.Windows.Forms.MenuItem MoveToGroupMI;
		private System.Windows.Forms.MenuItem SendMessageMI;
		private System.Windows.Forms.MenuItem AddContactMI;
		private System.Windows.Forms.MenuItem DeleteMI;
		private System.Windows.Forms.MenuItem RenameMI;
		private System.Windows.Forms.TextBox FilterTextBox;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem CreateGroupMI;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem SaveToSrvMI;
		private System.Windows.Forms.MenuItem DelFromServerMI;
		private System.Windows.Forms.MenuItem ViewInInvisMI;
		public fenlerenViewTree treeView;
		public fenlerenTab tabControl;
		public System.Windows.Forms.ToolBar toolBar;
		private System.Windows.Forms.MenuItem menu_hideoffline;

		private bool interface_show_tray_icon;
		private bool interface_hideoffline;
		private bool interface_force_qvgamode;
		private string interface_sounds_incoming="";
		private string interface_sounds_gotonline="";
		private int interface_messages_template=2;
		private bool interface_settings_cache=true;
		private bool interface_disablewelcomescreen=true;
		private int interface_textboxheight=32;

		private Core.ContactList cl=new Core.ContactList();
		/// <summary>
		/// The _last_ values are a snapshot taken by ShowSettings; HideSettings compares fresh
		/// config values against them to redo only the tree work whose setting changed.
		/// </summary>
		private int _last_columns_count;
		private bool _last_hideoffline;
		private bool _last_disablegroups;
		private bool _last_hideemptygroups;
		private bool _last_show_tray_icon;
		private bool _last_key_enter;
		private bool _last_filter=true;
		/// <summary>
		/// When true, the ConfigView is built once and then only hidden and shown again. Otherwise
		/// every settings visit builds and destroys a new one.
		/// </summary>
		private bool _enable_config_cache=true;
		/// <summary>
		/// Cancels every Closing event until CloseForm clears it after the user confirms exit.
		/// </summary>
		private bool _cancel_form_close=true;
		/// <summary>
		/// Starts at the current screen width, so the first paint does not trigger an extra resize;
		/// gsForm_Paint compares the width against it to detect rotation.
		/// </summary>
		private int _lastX=Screen.PrimaryScreen.Bounds.Width;

		/// <summary>
		/// Notifications keyed by hash code. notify_BalloonChanged keeps hidden balloons here and
		/// removes shown ones, and gsForm_Closed disposes whatever remains.
		/// </summary>
		private Hashtable baloons=new Hashtable();
		private object icqEvLock=new object();
		/// <summary>
		/// Events from NotifyQueue wait here until MessageHandler takes them off on the UI thread;
		/// every access is inside lock(eventdata).
		/// </summary>
		private Queue eventdata=new Queue();

		public gsForm()
		{
			InitializeComponent();
		}
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(gsForm));
			//
			// clMenu
			//
			this.clMenu = new System.Windows.Forms.ContextMenu();
			this.SendMessageMI = new System.Windows.Forms.MenuItem();
			this.RequestInfoMI = new System.Windows.Forms.MenuItem();
			this.ViewInInvisMI = new System.Windows.Forms.MenuItem();
			this.SaveToSrvMI = new System.Windows.Forms.MenuItem();
			this.DelFromServerMI = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.AddContactMI = new System.Windows.Forms.MenuItem();
			this.RenameMI = new System.Windows.Forms.MenuItem();
			this.DeleteMI = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.CreateGroupMI = new System.Windows.Forms.MenuItem();
			this.MoveToGroupMI = new System.Windows.Forms.MenuItem();
			this.toolBar = new System.Windows.Forms.ToolBar();
			this.clMenu.MenuItems.Add(this.SendMessageMI);
			this.clMenu.MenuItems.Add(this.RequestInfoMI);
			this.clMenu.MenuItems.Add(this.ViewInInvisMI);
			this.clMenu.MenuItems.Add(this.SaveToSrvMI);
			this.clMenu.MenuItems.Add(this.DelFromServerMI);
			this.clMenu.MenuItems.Add(this.menuItem2);
			this.clMenu.MenuItems.Add(this.AddContactMI);
			this.clMenu.MenuItems.Add(this.RenameMI);
			this.clMenu.MenuItems.Add(this.DeleteMI);
			this.clMenu.MenuItems.Add(this.menuItem1);
			this.clMenu.MenuItems.Add(this.CreateGroupMI);
			this.clMenu.MenuItems.Add(this.MoveToGroupMI);
			// 
			// SendMessageMI
			// 
			this.SendMessageMI.Text = "send message";
			this.SendMessageMI.Click += new System.EventHandler(this.SendMessageMI_Click);
			// 
			// RequestInfoMI
			// 
			this.RequestInfoMI.Text = "Request info";
			this.RequestInfoMI.Click += new System.EventHandler(this.RequestInfoMI_Click);
			// 
			// ViewInInvisMI
			// 
			this.ViewInInvisMI.Text = "[popup]viewininvis";
			this.ViewInInvisMI.Click += new System.EventHandler(this.ViewInInvisMI_Click);
			// 
			// SaveToSrvMI
			// 
			this.SaveToSrvMI.Text = "[popup]savetoserver";
			this.SaveToSrvMI.Click += new System.EventHandler(this.SaveToSrvMI_Click);
			// 
			// DelFromServerMI
			// 
			this.DelFromServerMI.Text = "[popup]delfromsrv";
			this.DelFromServerMI.Click += new System.EventHandler(this.DelFromServerMI_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Text = "-";
			// 
			// AddContactMI
			// 
			this.AddContactMI.Text = "Add contact";
			this.AddContactMI.Click += new System.EventHandler(this.AddContactMI_Click);
			// 
			// RenameMI
			// 
			this.RenameMI.Text = "Rename";
			this.RenameMI.Click += new System.EventHandler(this.RenameMI_Click);
			// 
			// DeleteMI
			// 
			this.DeleteMI.Text = "Delete";
			this.DeleteMI.Click += new System.EventHandler(this.DeleteMI_Click);
			// 
			// menuItem1
			// 
			this.menuItem1.Text = "-";
			// 
			// CreateGroupMI
			// 
			this.CreateGroupMI.Text = "Create Group";
			this.CreateGroupMI.Click += new System.EventHandler(this.CreateGroupMI_Click);
			// 
			// MoveToGroupMI
			// 
			this.MoveToGroupMI.Text = "Move to group";
			// 
			// toolBar
			// 
			this.toolBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar_ButtonClick);
			// 
			// gsForm
			// 
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.toolBar);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Text = "callaNix";
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.gsForm_Paint);
			this.Resize += new System.EventHandler(this.gsForm_Resize);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.gsForm_Closing);
			this.GotFocus += new System.EventHandler(this.gsForm_GotFocus);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.gsForm_MouseDown);
			this.Load += new System.EventHandler(this.gsForm_Load);

		}
		/// <summary>
		/// Height of the soft input panel while it is enabled, 0 otherwise; ResizeTabControl
		/// subtracts it from the tab control height.
		/// </summary>
		public int ipHeight;
		/// <summary>
		/// Tracks whether the form is the active window. It is set by Activated and cleared by
		/// Deactivate. Balloons appear only while it is false, and OpenMsgTab selects a tab only
		/// while it is true.
		/// </summary>
		private bool fVisible=true;
		/// <summary>
		/// Each read passes the field's current value as the default, so a missing key keeps the
		/// initializer value or the value from the previous read.
		/// </summary>
		private void ReadSettings()
		{
			interface_sounds_incoming=ConfigParser.Instance.ReadConfigValue("interface_sounds_incoming",interface_sounds_incoming);
			interface_sounds_gotonline=ConfigParser.Instance.ReadConfigValue("interface_sounds_gotonline",interface_sounds_gotonline);
			interface_messages_template=ConfigParser.Instance.ReadIntValue("interface_messages_template",interface_messages_template);
			interface_settings_cache=ConfigParser.Instance.ReadBoolValue("interface_settings_cache",interface_settings_cache);
			interface_show_tray_icon=ConfigParser.Instance.ReadBoolValue("interface_show_tray_icon",interface_show_tray_icon);
			interface_hideoffline=ConfigParser.Instance.ReadBoolValue("interface_hideoffline",interface_hideoffline);
			interface_textboxheight=ConfigParser.Instance.ReadIntValue("interface_textboxheight",interface_textboxheight);
			interface_force_qvgamode=ConfigParser.Instance.ReadBoolValue("interface_force_qvgamode",interface_force_qvgamode);
		}
		private void gsForm_Load(object sender, System.EventArgs e)
		{
			// The core and Global.MainForm are set first because everything below reads
			// ConfigParser.Instance or Global.
			Global.InitCore();

			Global.MainForm=this;

			// The form is pinned to the top at a fixed height here; gsForm_Resize later stretches
			// it to the screen working area.
			this.Height=320;
			this.Top=0;
			this.BackColor=System.Drawing.Color.FromArgb(214,214,214);
			iPanel=new Microsoft.WindowsCE.Forms.InputPanel();
			iPanel.EnabledChanged+=new EventHandler(inputPanel_EnabledChanged);
			// The input panel's state is captured before CreateInterface, because the layout of
			// the tab control and the chat pages depends on it.
			settings_ipanel_status=iPanel.Enabled;

			ReadSettings();

			// For each protocol whose status icon offset key is absent, ReadConfigValue is called
			// with that protocol's default offset. changeContactStatus, CreateLogPage and others
			// later add the offset for ci.pID or ci.icoPrefix to the numeric status to get a tree
			// image index, falling back to 16.
			if(ConfigParser.Instance["interface_status_ICQ_offset"]==null)
			{
				ConfigParser.Instance.ReadConfigValue("interface_status_ICQ_offset","16");
			}
			if(ConfigParser.Instance["interface_status_JABBER_offset"]==null)
			{
				ConfigParser.Instance.ReadConfigValue("interface_status_JABBER_offset","32");
			}
			if(ConfigParser.Instance["interface_status_MMP_offset"]==null)
			{
				ConfigParser.Instance.ReadConfigValue("interface_status_MMP_offset","112");
			}
			if(ConfigParser.Instance["interface_status_MSN_offset"]==null)
			{
				ConfigParser.Instance.ReadConfigValue("interface_status_MSN_offset","128");
			}

			CreateInterface();

			ResizeControls();

			this.FormBorderStyle=FormBorderStyle.Sizable;
			this.MaximizeBox=true;

			// Five event kinds share one handler that only queues the event; the real work runs
			// later on the UI thread in MessageHandler.
			Global.NotifyQueue.OnContactChangeStatus += new dalreNorEvent(dalreNorMessageHandler);
			Global.NotifyQueue.OnReceiveMessage += new dalreNorEvent(dalreNorMessageHandler);
			Global.NotifyQueue.OnNetworkError += new dalreNorEvent(dalreNorMessageHandler);
			Global.NotifyQueue.OnProtocolNotify += new dalreNorEvent(dalreNorMessageHandler);
			Global.NotifyQueue.OnOutgoingMessage += new dalreNorEvent(dalreNorMessageHandler);
			Global.NotifyQueue.OnCreateContactDialog += new dalreNorEvent(NotifyQueue_OnCreateContactDialog);
			Global.NotifyQueue.OnAfterLoadConfig += new dalreNorEvent(NotifyQueue_OnAfterLoadConfig);

			ConfigParser.Instance.settings_LogPath=ConfigParser.Instance.settings_apppath+"debug\\";

			// An empty settings_contactsdb means the contact database is contacts.cdb in the
			// application folder; the same choice is repeated when saving in icqNotify_refreshlist
			// and gsForm_Closing.
			if(ConfigParser.Instance.settings_contactsdb==String.Empty)
			{
				cl.LoadContactsFromFile(ConfigParser.Instance.settings_apppath+"contacts.cdb");
			}
			else
			{
				cl.LoadContactsFromFile(ConfigParser.Instance.settings_contactsdb);
			}

			this.Activated+=new EventHandler(gsForm_Activated);
			this.Deactivate+=new EventHandler(gsForm_Deactivate);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.gsForm_Paint);
			this.Closed+=new EventHandler(gsForm_Closed);

			SendMessageMI.Text=ConfigParser.Instance.GetLangValue("[popup]Send message");
			RequestInfoMI.Text=ConfigParser.Instance.GetLangValue("[popup]Request info");
			RenameMI.Text=ConfigParser.Instance.GetLangValue("[popup]Rename");
			DeleteMI.Text=ConfigParser.Instance.GetLangValue("[popup]Delete");
			MoveToGroupMI.Text=ConfigParser.Instance.GetLangValue("[popup]Move to group");
			AddContactMI.Text=ConfigParser.Instance.GetLangValue("[popup]addcontact");
			CreateGroupMI.Text=ConfigParser.Instance.GetLangValue("[popup]creategroup");
			SaveToSrvMI.Text=ConfigParser.Instance.GetLangValue("[popup]savetoserver");
			DelFromServerMI.Text=ConfigParser.Instance.GetLangValue("[popup]delfromsrv");
			ViewInInvisMI.Text=ConfigParser.Instance.GetLangValue("[popup]viewininvis");
			
			clMenu.Popup+=new EventHandler(clMenu_Popup);

			FormStatus=fenlerenInterfaceStatus.Normal;

			show_contactlist=true;

			// Plugins are started after the handlers above are subscribed, so events they raise
			// while starting are queued. Once all of them have started, onAfterInitPlugins is
			// raised.
			new fenlerenDefaultDialogCreator();
			RegisterPlugin(new IcqPlugin());
			RegisterPlugin(new Plugins.Vibration.PluginVibrate());
			RegisterPlugin(new Plugins.SearchEm.SearchEmPlugin());
			RegisterPlugin(new Plugins.Chat.ChatPlugin());
			RegisterPlugin(new Plugins.Smiles.SmilesPlugin());
			RegisterPlugin(new Plugins.History.HistoryPlugin());
			RegisterPlugin(new Plugins.NotifyControl.NotifyControlPlugin());
			RegisterPlugin(new Plugins.Dialer.DialerPlugin());
			RegisterPlugin(new Plugins.AntiSpam.AntiSpamPlugin());
			RegisterPlugin(new Plugins.KeepAlive.KeepAlivePlugin());

			Global.NotifyQueue.onAfterInitPlugins(null);
			System.GC.Collect();
			System.GC.WaitForPendingFinalizers();

			// The tree is rebuilt from ConfigParser.Instance.cList, which holds the contacts
			// loaded from the database above, and hides offline contacts when
			// interface_hideoffline is set.
			cl.ClearList();
			cl.LoadList(ConfigParser.Instance.cList,treeView,interface_hideoffline,true);
			if(treeView.Nodes.Count>0)
			{
				treeView.SelectedNode=treeView.Nodes[0];
			}
			// The Create Group item follows the Move to group item: both are enabled only if
			// CreateMoveToGroupMenu enabled the latter.
			cl.CreateMoveToGroupMenu(MoveToGroupMI);
			CreateGroupMI.Enabled=MoveToGroupMI.Enabled;

			SetButtons(0);	// contacts
			if(FormStatus==fenlerenInterfaceStatus.Normal)
			{
				treeView.Focus();
			}
		}

		private void RegisterPlugin(dalreNorPlugin plug)
		{
			// Plugins are keyed by their full type name in Global.Plugins._plugins and started
			// right away, in the order of the calls in gsForm_Load.
			Global.Plugins._plugins.Add(plug.GetType().FullName,plug);
			plug.Start();
		}
		/// <summary>
		/// Runs on whatever thread raises the NotifyQueue event. A null event is queued as a plain
		/// object so that every Invoke still has one entry to dequeue; MessageHandler ignores it
		/// because it matches no known type. Invoke blocks until the UI thread has run
		/// MessageHandler, and any exception, for example from Invoke on a form without a handle,
		/// is dropped.
		/// </summary>
		private void dalreNorMessageHandler(object param)
		{
			try
			{
				lock(eventdata)
				{
					if(param!=null)
					{
						eventdata.Enqueue(param);
					}
					else
					{
						eventdata.Enqueue(new object());
					}
				}
				this.Invoke(new System.EventHandler(MessageHandler));
			}
			catch
			{
			}
		}
		/// <summary>
		/// Takes one event off the queue per call and then calls itself again, so a single Invoke
		/// drains everything queued so far. Later Invokes find the queue empty and return at once.
		/// The type tests are independent: an object that matches several types runs each matching
		/// handler. A failing handler is logged and the drain continues with the next entry.
		/// </summary>
		public void MessageHandler(object sender, System.EventArgs args)
		{
			try
			{
				object data=null;
				lock(eventdata)
				{
					if(eventdata.Count==0)
					{
						return;
					}
					data=eventdata.Dequeue();
				}
				if(data is ContactItem)
				{
					changeContactStatus(data);
				}
				if(data is dalreNorMessage)
				{
					receiveMessage(data);
				}
				if(data is dalreNorProtocolStatusMessage)
				{
					icqNotify(data);
				}
				if(data is dalreNorNetworkErrorMessage)
				{
					dalreNorNetworkError(data);
				}
			}
			catch(Exception e)
			{
				ConfigParser.Instance.ALog(e.Message);
			}
			MessageHandler(sender, args);
		}
		/// <summary>
		/// A network error only resets the splash text to the tap-to-connect prompt. A protocol
		/// error shows the localized text for the key "[error]" plus ErrorString, so each error
		/// string needs its own language entry.
		/// </summary>
		private void dalreNorNetworkError(object param)
		{
			string message;
			dalreNorNetworkErrorMessage nem=(dalreNorNetworkErrorMessage)param;
			if(nem.status==dalreNorNetworkStatus.NetworkError)
			{
				DrawConnectStatus(ConfigParser.Instance.GetLangValue("[cs]taptoconnect"));
			}
			if(nem.status==dalreNorNetworkStatus.ProtocolError)
			{
				message="[error]"+nem.ErrorString;
				message=ConfigParser.Instance.GetLangValue(message);
                MessageBox.Show(message);
			}
		}
		/// <summary>
		/// Updates the toolbar icon of the first ProtocolState button whose FunctionName equals the
		/// protocol. Any state but Offline turns notifications on. Going offline outside the splash
		/// screen disables notifications and marks that protocol's contacts offline. If no protocol
		/// is still connected and the form is Normal, the contact tabs are shown again.
		/// </summary>
		private void changeStatus(dalreNorProtocolStatus status, string protocol)
		{
			foreach(ToolBarButton tb in toolBar.Buttons)
			{
				gsToolBarButton gtb=(gsToolBarButton)tb;
				if((gtb.ButtonType==dalreNorToolBarButtonType.ProtocolState)&&(gtb.FunctionName==protocol))
				{
					gtb.ImageIndex=Global.GetStatusImageIndex(protocol,"ICQ",status);	
					break;
				}
			}
			if(status!=dalreNorProtocolStatus.Offline)
			{
				disable_notify=false;
			}
			else
			{
				if(FormStatus!=fenlerenInterfaceStatus.SplashScreen)
				{
					req_info=null;
					disable_notify=true;
					SetOfflineStatusInList(protocol);
					// One protocol still connected ends the method here, so the contact list is
					// only restored once every protocol is disconnected.
					foreach(dalreNorProtocolPlugin pl in Core.Global.InstalledProtocols.Values)
					{
						if(pl.Connected())
						{
							return;
						}
					}
					if(FormStatus==fenlerenInterfaceStatus.Normal)
					{
						tabControl.Visible=true;
						show_contactlist=true;
						FormStatus=fenlerenInterfaceStatus.Normal;
					}
				}
			}
		}
		/// <summary>
		/// Refreshes one contact's tree node, and tab icon if the contact has a tab, after a status
		/// change. The main icon index is the numeric status plus the configured offset for pID, or
		/// for icoPrefix if that is set. For example, status value 2 with the default offset 16
		/// gives image 18. The second icon shows the client or the xStatus, and visibility follows
		/// interface_hideoffline.
		/// </summary>
		private void changeContactStatus(object param)
		{
			int icqofs,i;
			string[] tmp;
				
			ContactItem ci=(ContactItem)param;
			ContactIFace cf=ci.iface;
			if(cf==null)
			{
				return;
			}
			
			icqofs=Convert.ToInt32(ConfigParser.Instance.ReadConfigValue("interface_status_"+ci.pID+"_offset","16"));
			if(ci.icoPrefix!=String.Empty)
			{
				icqofs=Convert.ToInt32(ConfigParser.Instance.ReadConfigValue("interface_status_"+ci.icoPrefix+"_offset","16"));
			}
			cf.node.ImageIndex=(int)ci.status+icqofs;

			// secondicon -1 means no second icon. A known ClientID picks a fixed image index only
			// while the contact is online and client icons are enabled; otherwise ClientID is
			// cleared, so the xStatus test below shows no client icon.
			int secondicon=-1;
			if(ConfigParser.Instance.ReadBoolValue("interface_show_clientico",false))
			{
				if(ci.status!=dalreNorProtocolStatus.Offline)
				{
					if(ci.ClientID=="dalreNor")
					{
						secondicon=48;
					}
					else if(ci.ClientID=="Miranda")
					{
						secondicon=49;
					}
					else if(ci.ClientID=="R&Q")
					{
						secondicon=51;
					}
					else if(ci.ClientID=="QIP 2005")
					{
						secondicon=50;
					}
					else if(ci.ClientID=="Jimm")
					{
						secondicon=53;
					}
					else
					{
						secondicon=-1;
					}
				}
				else
				{
					secondicon=-1;
					ci.ClientID=String.Empty;
				}	
			}
			else
			{
				secondicon=-1;
				ci.ClientID=String.Empty;
			}

			if(ConfigParser.Instance.ReadConfigValue("interface_show_xstatus","True")=="True")
			{
				if(ci.xStatus!=String.Empty)
				{
					// xStatus is a ';'-separated string whose first field is an integer added to
					// 64. For example, "5;..." gives image 69. A non-numeric first field makes
					// Convert.ToInt32 throw, and MessageHandler logs the exception.
					i=64;
					tmp=ci.xStatus.Split(';');
					i=i+Convert.ToInt32(tmp[0]);
					secondicon=i;
				}
				else
				{
					if(ci.ClientID==String.Empty)
					{
						secondicon=-1;
					}
				}
			}	
			cf.node.SecondImageIndex=secondicon;

			{
				if(cf.tb!=null)
				{
					if(!ConfigParser.Instance.settings_useimagesintabcaption)
					{
						cf.tb.ImageIndex=-1;
					}
					else
					{
						// With images in tab captions, a contact that is typing shows image 87 on
						// its tab; otherwise the tab copies the node's status icon.
						if(ci.TypingNotify=="ON")
						{
							cf.tb.ImageIndex=87;
						}
						else
						{
							cf.tb.ImageIndex=cf.node.ImageIndex;
						}
					}
				}
			}
			// A hidden contact that comes online is shown again. A shown contact that goes offline
			// is hidden only while hideoffline is on. Either change forces a full tree refresh.
			if((cf.Visible==false)&&(ci.status!=dalreNorProtocolStatus.Offline))
			{
				cf.node.Visible=true;
				cf.Visible=true;
				treeView.ForceRefreshItems();
			}
			if((cf.Visible==true)&&(ci.status==dalreNorProtocolStatus.Offline)&&(ConfigParser.Instance.ReadBoolValue("interface_hideoffline",false)==true))
			{
				cf.node.Visible=false;
				cf.Visible=false;
				treeView.ForceRefreshItems();
			}
			// The online sound plays only on a change into Online, detected by comparing against
			// notifystatus, which still holds the previous status until the end of the method.
			if((ci.status==dalreNorProtocolStatus.Online)&&(ci.status!=ci.notifystatus))
			{
				bool play=ConfigParser.Instance.ReadBoolValue("interface_playsound_gotonline",false);
				if(play)
				{
					Sound.Play(ConfigParser.Instance.settings_apppath+interface_sounds_gotonline);
				}
			}
			if(ConfigParser.Instance.ReadBoolValue("interface_enablestatusnotify",false)&&(!ConfigParser.Instance.ReadBoolValue("interface_disableallnotify",false)))
			{
				if(ConfigParser.Instance.ReadBoolValue("interface_onlyactivesnotify",false))
				{
					// only selected contacts
					for(int j=1;j<tabControl.ItemsCount();j++)
					{
						if(tabControl.GetItem(j).Tag.GetType()==typeof(ContactItem))
						{
							ContactItem tcitem=(ContactItem)tabControl.GetItem(j).Tag;
							if(tcitem.uin==ci.uin)
							{
								if(ci.notifystatus!=ci.status)
								{
									ci.notifystatus=ci.status;
								}
								break;
							}
						}
					}
				}
				else
				{
					// all contacts
					if((ci.notifystatus!=ci.status)&&(!ConfigParser.Instance.ReadBoolValue("interface_disableallnotify",false)))
					{
						ci.notifystatus=ci.status;
					}
				}
			}
			// notifystatus always ends equal to status, so the next call sees only real changes.
			ci.notifystatus=ci.status;
		}
		/// <summary>
		/// Shows a message in its contact's chat tab, opening the tab if needed. Each message is
		/// shown once: InterfaceShow is set at the end, and a message already flagged or marked
		/// DenyInterfaceShow is skipped. Info replies go to recvIcqInfo instead of the message log.
		/// </summary>
		private void receiveMessage(object param)
		{
			bool needToActivate;
			dalreNorMessage msg=(dalreNorMessage)param;

			if(msg.DenyInterfaceShow)
			{
				return;
			}

			if(msg.InterfaceShow)
			{
				return;
			}
			
			// The new tab is brought forward only when the user is on the contact list or
			// settings_SwitchToIncMsg is on; otherwise it opens in the background.
			needToActivate=((tabControl.SelectedIndex==0) | (ConfigParser.Instance.settings_SwitchToIncMsg));
			OpenMsgTab(msg.frommsg,needToActivate);

			// After these two lines the node and the tab carry the same image, the tab's,
			// whichever differed.
			if(msg.frommsg.iface.tb.ImageIndex!=msg.frommsg.iface.node.ImageIndex)
			{
				msg.frommsg.iface.node.ImageIndex=msg.frommsg.iface.tb.ImageIndex;
			}
			msg.frommsg.iface.tb.ImageIndex=msg.frommsg.iface.node.ImageIndex;
			
			if(ConfigParser.Instance.ReadBoolValue("interface_disableallnotify",false)==false)
			{
				// A balloon is raised only for non-silent incoming messages while the form is not
				// active. CreateNotification also returns while disable_notify is set.
				if((msg.InterfaceNotification!=dalreNorMessageNotificationType.Silent)&&(msg.direction==dalreNorMessageDirection.Incoming)&&(fVisible==false))
				{
					CreateNotification(msg);
				}
			}

			if((msg.InterfaceNotification!=dalreNorMessageNotificationType.Silent)&&(msg.direction==dalreNorMessageDirection.Incoming))
			{
				if(ConfigParser.Instance.ReadBoolValue("interface_playsound",true)==true)
				{
					Sound.Play(ConfigParser.Instance.settings_apppath+interface_sounds_incoming);
				}
			}

			if(msg.type==dalreNorMessageType.InfoReply)
			{
				// Convert.ToInt64 acts as a test: only a nickname that parses as a 64-bit integer,
				// such as a number shown in place of a name, is replaced by the nickname from the
				// info reply. Any other nickname throws and is kept.
				if(msg.frommsg.nickname!=msg.info.nickname)
				{
					try
					{
						Convert.ToInt64(msg.frommsg.nickname);
						if(msg.info.nickname!=String.Empty)
						{
							msg.frommsg.nickname=msg.info.nickname;
							msg.frommsg.iface.node.Text=msg.info.nickname;
						}
					}
					catch
					{
					}
				}
				recvIcqInfo(msg.info);
			}
			else
			{
				ContactIFace cif=msg.frommsg.iface;
				cif.dialog.messagelog.AddMessage(msg);
				if(cif.tb!=tabControl.Selected)
				{
					// OpenMsgTab brings no tab forward while the form is inactive, so the tab flashes then.
					cif.tb.FlashEnable=!(needToActivate&fVisible);
				}
				// After logging the message, focus goes back to the input box of the chat that is
				// now selected, which may differ from the message's contact.
				if(tabControl.SelectedIndex>0)
				{
					ContactItem activeCI=(ContactItem)tabControl.Selected.Tag;
					activeCI.iface.stb.Focus();
				}
				msg.InterfaceShow=true;
			}
		}
		/// <summary>
		/// Builds plain text for an info reply and writes it into the contact's log. A non-empty
		/// other field replaces the built list. Otherwise only non-empty fields are added, one per
		/// line, after the uin. ExtendedInfo is appended once and then cleared, so it does not
		/// repeat on the next reply.
		/// </summary>
		private void recvIcqInfo(object param)
		{
			if(param==null)
			{
				return;
			}
			dalreNorContactInfo cinfo=(dalreNorContactInfo)param;
			ContactIFace cif=cinfo.ci.iface;
			string infotext="";
			if(cinfo.other!=string.Empty)
			{
				infotext=cinfo.other;
			}
			else
			{
				infotext+="uin="+cinfo.ci.uin;
				if(cinfo.nickname!="")
					infotext+="\r\nnick:"+cinfo.nickname;
				if(cinfo.first!="")
					infotext+="\r\nfirst:"+cinfo.first;
				if(cinfo.last!="")
					infotext+="\r\nlast:"+cinfo.last;
				if(cinfo.email!="")
					infotext+="\r\ne-mail:"+cinfo.email;
				if(cinfo.city!="")
					infotext+="\r\ncity:"+cinfo.city;
				if(cinfo.state!="")
					infotext+="\r\nstate:"+cinfo.state;
				if(cinfo.phone!="")
					infotext+="\r\nphone:"+cinfo.phone;
				if(cinfo.fax!="")
					infotext+="\r\nfax:"+cinfo.fax;
				if(cinfo.street!="")
					infotext+="\r\nstreet:"+cinfo.street;
				if(cinfo.cellular!="")
					infotext+="\r\ncellular:"+cinfo.cellular;
				if(cinfo.zip!="")
					infotext+="\r\nzip:"+cinfo.zip;
			}
			if(cinfo.ci.ExtendedInfo!=string.Empty)
			{
				infotext+="\r\n"+cinfo.ci.ExtendedInfo;
				cinfo.ci.ExtendedInfo=string.Empty;
			}
			cif.dialog.messagelog.AddMessage(infotext,dalreNorMessageType.InfoReply);
			req_info=null;
		}
		/// <summary>
		/// Handles protocol state messages. For ICQ, the contacts tab caption also shows two
		/// counters from idata when interface_view_pck_stat is on. The second counter is added only
		/// if non-zero and is padded to two digits: {12,3} gives "12/03" and {12,0} gives "12".
		/// </summary>
		private void icqNotify(object param)
		{
			dalreNorProtocolStatusMessage psm=(dalreNorProtocolStatusMessage)param;
			if(psm.status==dalreNorProtocolState.ContactsChanged)
			{
				icqNotify_refreshlist(psm.protocol);
			}
			if(psm.status==dalreNorProtocolState.ConnectingState)
			{
				DrawConnectStatus(ConfigParser.Instance.GetLangValue(psm.message));
			}
			if(psm.status==dalreNorProtocolState.ChangeProtocolState)
			{
				changeStatus(psm.data,psm.protocol);
			}
			if(psm.protocol=="ICQ")
			{
				lock(icqEvLock)
				{
					if(ConfigParser.Instance.ReadBoolValue("interface_view_pck_stat",true))
					{
						string p1=psm.idata[0].ToString();
						if(psm.idata[1]!=0)
						{
							string p2=psm.idata[1].ToString();
							if(p2.Length<2)
							{
								p2="0"+p2;
							}
							p1+="/"+p2;
						}
						// The caption is only assigned when it differs, which avoids needless tab
						// redraws on every ICQ notification.
						if(tabControl.GetItem(0).Text!=p1)
						{
							tabControl.GetItem(0).Text=p1;
						}
					}
				}
			}
		}

		/// <summary>
		/// "INTERNAL" only needs a redraw of the existing tree. For a real protocol, the tree is
		/// rebuilt from cList, and repainted only when the contact tab is visible in Normal state;
		/// then the group menu is rebuilt and the contact database is saved.
		/// </summary>
		private void icqNotify_refreshlist(string protocol)
		{
			if(protocol=="INTERNAL")
			{
				treeView.RefreshItems();
				return;
			}
			bool needToRedraw=false;
			if((FormStatus==fenlerenInterfaceStatus.Normal)&&(tabControl.SelectedIndex==0))
			{
				needToRedraw=true;
			}
			cl.LoadList(ConfigParser.Instance.cList,treeView,ConfigParser.Instance.ReadBoolValue("interface_hideoffline",false),needToRedraw);
			cl.CreateMoveToGroupMenu(MoveToGroupMI);
			CreateGroupMI.Enabled=MoveToGroupMI.Enabled;
			if(ConfigParser.Instance.settings_contactsdb==String.Empty)
			{
				cl.SaveContactsToFile(ConfigParser.Instance.settings_apppath+"contacts.cdb");
			}
			else
			{
				cl.SaveContactsToFile(ConfigParser.Instance.settings_contactsdb);
			}
		}
		/// <summary>
		/// New config invalidates the cached settings view, so the next ShowSettings builds it from
		/// the new values. While settings are open the view is kept, because it is in use.
		/// </summary>
		private void NotifyQueue_OnAfterLoadConfig(object eventdata)
		{
			if(FormStatus==fenlerenInterfaceStatus.Settings)
			{
				return;
			}
			if((cfview!=null)&&(_enable_config_cache))
			{
				cfview.DestroyConfig();
				cfview=null;
			}
		}
		/// <summary>
		/// Builds the message log for a new chat tab in the configured view style. Its height is
		/// the tab sheet height, less room for the input box when that box is visible: a send
		/// button must be enabled, and the input panel must be on or interface_always_show_inputbox
		/// set. For example, a 200 pixel sheet with textbox height 32 in VGA (factor 2) leaves
		/// 200-65=135.
		/// </summary>
		private void NotifyQueue_OnCreateContactDialog(object eventdata)
		{
			ContactItem ci=(ContactItem)eventdata;
			string viewstyle=ConfigParser.Instance.ReadConfigValue("interface_viewstyle_current","default");
			ImgsChatDialogControl dialogControl=Global.RegisteredDialogs.CreateDialog(viewstyle);
			int logHeight=ci.iface.tb.tabsheet.ClientRectangle.Height;
			int KOEFFICIENT=(ConfigParser.Instance.settings_vgamode) ? 2:1;
			bool inputVisible=ConfigParser.Instance.ReadBoolValue("interface_show_sendbutton",true);
			if(!settings_ipanel_status&!ConfigParser.Instance.ReadBoolValue("interface_always_show_inputbox",false))
			{
				inputVisible=false;
			}
			if(inputVisible)
			{
				logHeight-=ConfigParser.Instance.ReadIntValue("interface_textboxheight",32)*KOEFFICIENT+1;
			}
			dialogControl.InitControl(new System.Drawing.Rectangle(0,0,ci.iface.tb.tabsheet.ClientRectangle.Width,logHeight));
			ci.iface.dialog.messagelog=dialogControl;
			ci.iface.tb.tabsheet.Controls.Add(dialogControl.getControl());
		}
		/// <summary>
		/// Only stores the text while the contact list is shown; the splash repaints with it when
		/// it next appears.
		/// </summary>
		private void DrawConnectStatus(string stat)
		{
			status_string=stat;
			if(show_contactlist)
			{
				return;
			}
			this.Invalidate();
		}
		private void DrawImages(Graphics g, Rectangle rect)
		{
			DrawImagesQTEK(g,rect);
		}
		/// <summary>
		/// Draws the built-in splash: one picture for portrait, another for landscape, with the
		/// status text centred horizontally at a fixed point scaled by 2 in VGA. For example, QVGA
		/// portrait text 100 pixels wide starts at x=120-50=70, y=220. The text's rectangle is kept
		/// for tap detection.
		/// </summary>
		private void DrawImagesQTEK(Graphics g, Rectangle rect)
		{
			if(ConfigParser.Instance.splash_manual_layout)
			{
				DrawImages_Manual(g,rect);
				return;
			}
			// Portrait means the client width is less than the client height without the toolbar;
			// the same test is used by DrawImages_Manual and ResetTreeBackground.
			int x=this.ClientRectangle.Width;
			int y=this.ClientRectangle.Height-toolBar.Height;
			int KOEFFICIENT=(ConfigParser.Instance.settings_vgamode) ? 2:1;
			int textX=0;
			int textY=0;
			Brush brush=new SolidBrush(Color.Black);
			Font fnt=new Font("Tahoma",12f,FontStyle.Bold);
			SizeF textSize=g.MeasureString(status_string,fnt);
			if(x<y)
			{
				g.DrawImage(i_logo,0,0);
				textY=220*KOEFFICIENT;
				textX=(int)(120*KOEFFICIENT-textSize.Width/2f);
			}
			else
			{
				g.DrawImage(i_dalrenor,0,0);
				textY=130*KOEFFICIENT;
				textX=(int)(160*KOEFFICIENT-textSize.Width/2f);
			}
			g.DrawString(status_string,fnt,brush,(float)textX,(float)textY);
			text_rect=new Rectangle(textX,textY,(int)textSize.Width,(int)textSize.Height);
			brush.Dispose();
			fnt.Dispose();
		}
		/// <summary>
		/// The layout string for the current orientation and resolution is a ';'-separated list of
		/// "name,left,top" items. Name "f" draws the status text at that point and records its
		/// rectangle; any other name is a bitmap looked up in splash. For example, "f,10,200" draws
		/// the text at (10,200).
		/// </summary>
		private void DrawImages_Manual(Graphics g, Rectangle rect)
		{
			int x=this.ClientRectangle.Width;
			int y=this.ClientRectangle.Height-toolBar.Height;
			string layout="";
			if(x<y)
			{
				if(ConfigParser.Instance.settings_vgamode)
				{
					layout=ConfigParser.Instance.splash_mode_vga_portrait;
				}
				else
				{
					layout=ConfigParser.Instance.splash_mode_qvga_portrait;
				}
			}
			else if(ConfigParser.Instance.settings_vgamode)
			{
				layout=ConfigParser.Instance.splash_mode_vga_landscape;
			}
			else
			{
				layout=ConfigParser.Instance.splash_mode_qvga_landscape;
			}
			foreach(string item in layout.Split(';'))
			{
				string[] parts=item.Split(',');
				int left=Convert.ToInt32(parts[1]);
				int top=Convert.ToInt32(parts[2]);
				if(parts[0]=="f")
				{
					Font fnt=new Font("Tahoma",12f,FontStyle.Bold);
					Brush brush=new SolidBrush(Color.Black);
					SizeF textSize=g.MeasureString(status_string,fnt);
					g.DrawString(status_string,fnt,brush,(float)left,(float)top);
					text_rect=new Rectangle(left,top,(int)textSize.Width,(int)textSize.Height);
					fnt.Dispose();
					brush.Dispose();
				}
				else
				{
					Bitmap bmp=(Bitmap)splash[parts[0]];
					g.DrawImage(bmp,left,top);
				}
			}
		}
		/// <summary>
		/// The background is painted only in the About state. In every other state the base
		/// painting is skipped and the form's own paint handler draws.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
			if(FormStatus==fenlerenInterfaceStatus.About)
			{
				base.OnPaintBackground(e);
			}
		}
		/// <summary>
		/// Screen rotation raises no resize on its own here. A width that differs from _lastX
		/// triggers a full gsForm_Resize before painting, after which only the splash state draws.
		/// </summary>
		private void gsForm_Paint(object sender, PaintEventArgs e)
		{
			int screenWidth=Screen.PrimaryScreen.Bounds.Width;
			if(_lastX!=screenWidth)
			{
				gsForm_Resize(sender,e);
				_lastX=screenWidth;
			}
			if(FormStatus!=fenlerenInterfaceStatus.SplashScreen)
			{
				return;
			}
			if(!show_contactlist)
			{
				DrawImages(e.Graphics,e.ClipRectangle);
			}
		}
#region RESIZE
		/// <summary>
		/// Picks background&lt;320|640&gt;_&lt;portrait|landscape&gt;.jpg from the application
		/// folder. In VGA landscape, for example, it is background640_landscape.jpg. If the file is
		/// missing the tree has no background.
		/// </summary>
		private void ResetTreeBackground()
		{
			if(treeView==null)
			{
				return;
			}
			string sufix="320";
			if(ConfigParser.Instance.settings_vgamode)
			{
				sufix="640";
			}
			int x=this.ClientRectangle.Width;
			int y=this.ClientRectangle.Height-toolBar.Height;

			if(x<y)
			{
				sufix+="_portrait";
			}
			else
			{
				sufix+="_landscape";
			}
			string backfile="background"+sufix+".jpg";
			string backfull=ConfigParser.Instance.settings_apppath+backfile;
			if(System.IO.File.Exists(backfull))
			{
				treeView.Background=new System.Drawing.Bitmap(backfull);
			}
			else
			{
				treeView.Background=null;
			}
		}
		/// <summary>
		/// Chat pages are laid out only in Normal state. In the other states the tab control is
		/// hidden, and the Activated and Resize paths call ResizeLogPages directly.
		/// </summary>
		private void ResizeControls()
		{
			this.ResizeTabControl();
			ResizeContactsPage();
			if(FormStatus==fenlerenInterfaceStatus.Normal)
			{
				ResizeLogPages();
			}
		}
		/// <summary>
		/// Fits a tab control to the client area: below the toolbar when the toolbar sits at the
		/// top, and above the input panel when it is enabled. For example, a client height of 268,
		/// an 80 pixel panel and a 26 pixel top toolbar give Top 26 and Height 268-80-26=162.
		/// Exceptions, such as those from controls not yet created, are swallowed.
		/// </summary>
		public void ResizeTabControl(fenlerenTab tb)
		{
			if(tb!=null)
			{
				try
				{
					tb.Left=this.ClientRectangle.Left;
					tb.Width=this.ClientRectangle.Width;
					if(toolBar.Top==0)
					{
						tb.Top=toolBar.Height;
					}
					else
					{
						tb.Top=0;
					}
					if(settings_ipanel_status)
					{
						tb.Height=this.ClientRectangle.Height-ipHeight;
					}
					else
					{
						tb.Height=this.ClientRectangle.Height;
					}
					// A toolbar on top takes its height from the client area.
					tb.Height-=tb.Top;
					tb.Invalidate();
				}
				catch
				{
				}
			}
		}
		/// <summary>
		/// The settings view has its own tab control, which is resized only while settings are
		/// shown; cfview may be null in other states.
		/// </summary>
		private void ResizeTabControl()
		{
			this.ResizeTabControl(tabControl);
			if(FormStatus==fenlerenInterfaceStatus.Settings)
			{
				this.ResizeTabControl(cfview.tabControl);
				cfview.Resize();
			}
		}
		/// <summary>
		/// The tree fills the contacts page, and the filter box sits in the right half of the
		/// tree's bottom edge, clear of the scroll bar. For example, a 240 pixel tree with a 13
		/// pixel scroll bar gives width 105 and left 106.
		/// </summary>
		private void ResizeContactsPage()
		{
			if(treeView!=null)
			{
				Panel mti=tabControl[0];
				treeView.Top=mti.ClientRectangle.Top;
				treeView.Left=mti.ClientRectangle.Left;
				treeView.Width=mti.ClientRectangle.Width;
				treeView.Height=mti.ClientRectangle.Height;
				int s_size=(ConfigParser.Instance.settings_vgamode!=false) ? 32:16;
				// In VGA s_size/16 is 2, so the filter box is twice its preferred height. It is
				// scaled from the preferred height, so repeated resizes keep the same height.
				FilterTextBox.Height=FilterTextBox.PreferredHeight*(s_size/16);
				FilterTextBox.Top=treeView.Height-2-FilterTextBox.Height;
				FilterTextBox.Width=treeView.Width/2-2-treeView.ScrollBarWidth;
				FilterTextBox.Left=FilterTextBox.Width+1;
			}
		}
		/// <summary>
		/// Index 0 is the contacts page, so chat pages start at 1.
		/// </summary>
		private void ResizeLogPages()
		{
			if(tabControl==null)
			{
				return;
			}
			for(int i=1;i<tabControl.ItemsCount();i++)
			{
				this.ResizeLogPage(tabControl.GetItem(i));
			}
		}
		/// <summary>
		/// Re-lays out one chat page. The message log takes the full sheet height, or the height
		/// minus the input box (textbox height times the VGA factor, plus 2) when input is visible.
		/// The text box and send button are moved to that strip. Pages whose caption is the
		/// localized "[stb]caption" and pages not tagged with a ContactItem are left alone.
		/// </summary>
		private void ResizeLogPage(fenlerenTabItem tabitem)
		{
			bool visible=false;
			try
			{
				if(tabitem.Text==ConfigParser.Instance.GetLangValue("[stb]caption"))
				{
					return;
				}
			}
			catch
			{
				return;
			}

			if(tabitem.Tag.GetType()!=typeof(ContactItem))
			{
				return;
			}
			ContactItem ci=(ContactItem)tabitem.Tag;
			int KOEFFICIENT=(ConfigParser.Instance.settings_vgamode) ? 2:1;

			Panel owner=tabitem.tabsheet;
			int i=0;
			{
				i=0;
				int y_size=owner.ClientRectangle.Height;
				try
				{
					if(settings_ipanel_status|ConfigParser.Instance.ReadBoolValue("interface_always_show_inputbox",false))
					{
						ci.iface.dialog.messagelog.getControl().Height=y_size-ConfigParser.Instance.ReadIntValue("interface_textboxheight",32)*KOEFFICIENT-2;
					}
					else
					{
						ci.iface.dialog.messagelog.getControl().Height=y_size;
					}
					ci.iface.dialog.messagelog.getControl().Width=owner.ClientRectangle.Width;
					// Scrolling the log after a size change is inside the try, so a page whose log
					// is not built yet only skips this part.
					ci.iface.dialog.messagelog.ScrollToMessage(0);
				}
				catch
				{
				}

				i=0;
				for(i=0;i<owner.Controls.Count;i++)
				{
					if(owner.Controls[i] is TextBox)
					{
						TextBox tb=(TextBox)owner.Controls[i];
						visible=((settings_ipanel_status)|(ConfigParser.Instance.ReadBoolValue("interface_always_show_inputbox",false)));
						tb.Visible=visible;
						// For example, with textbox height 32 at factor 1 on a 200 pixel sheet,
						// the box sits at 166 with height 33. The send button is then aligned to
						// the box's top and height and placed 55*factor from the right edge.
						tb.Top=y_size-ConfigParser.Instance.ReadIntValue("interface_textboxheight",32)*KOEFFICIENT-2;
						tb.Height=ConfigParser.Instance.ReadIntValue("interface_textboxheight",32)*KOEFFICIENT+1;
						if(	ConfigParser.Instance.ReadBoolValue("interface_show_sendbutton",true))
						{
							tb.Width=owner.ClientRectangle.Width-55*KOEFFICIENT;
						}
						else
						{
							tb.Width=owner.ClientRectangle.Width-2;
						}
						if(tb.Visible)
						{
							tb.Focus();
						}
					}
					else if(owner.Controls[i] is Button)
					{
						// send button
						Button btn=(Button)owner.Controls[i];
						btn.Top=ci.iface.stb.Top;
						btn.Height=ci.iface.stb.Height;
						visible=ConfigParser.Instance.ReadBoolValue("interface_show_sendbutton",true);
						if(!((settings_ipanel_status)|(ConfigParser.Instance.ReadBoolValue("interface_always_show_inputbox",false))))
						{
							visible=false;
						}
						btn.Visible=visible;
						btn.Left=owner.ClientRectangle.Width-55*KOEFFICIENT+2;
					}
				}
			}
		}
#endregion RESIZE
		/// <summary>
		/// Keeps settings_ipanel_status and ipHeight in step with the soft keyboard and re-lays out
		/// everything. When the panel opens while a chat is selected, its input box gets focus so
		/// typing goes there.
		/// </summary>
		private void inputPanel_EnabledChanged(object sender, EventArgs e)
		{
			settings_ipanel_status=iPanel.Enabled;
			if(settings_ipanel_status)
			{
				ipHeight=iPanel.Bounds.Height;
				if(tabControl.SelectedIndex>0)
				{
					fenlerenTabItem mti=tabControl.GetItem(tabControl.SelectedIndex);
					if(mti.Tag.GetType()==typeof(ContactItem))
					{
						ContactItem ci=(ContactItem)mti.Tag;
						ci.iface.stb.Focus();
					}
				}
			}
			else
			{
				ipHeight=0;
			}
			ResizeControls();
		}
		private void treeView_OnDoubleClick(object sender, EventArgs e)
		{
			if(treeView.SelectedNode!=null)
			{
				OpenTab(treeView.SelectedNode);
			}
		}
		#region gsForm_Resize
		/// <summary>
		/// Always stretches the form over the whole working area at the origin, then re-lays out
		/// the tab controls, contacts page and chat pages and reloads the tree background for the
		/// new orientation.
		/// </summary>
		public void gsForm_Resize(object sender, System.EventArgs e)
		{
			if(iPanel!=null)
			{
				settings_ipanel_status=iPanel.Enabled;
			}
			this.Width=Screen.PrimaryScreen.WorkingArea.Width;
			this.Height=Screen.PrimaryScreen.WorkingArea.Height;
			this.Top=0;
			this.Left=0;
			this.ResizeTabControl();
			this.ResizeContactsPage();
			this.ResizeLogPages();
			this.ResetTreeBackground();
		}
		#endregion gsForm_Resize
		#region Menus
		/// <summary>
		/// Items of the contact services menu carry their position as Tag, in the order set by
		/// CreateContactServicesMenu. 0 requests info; 1 requests authorization with the input box
		/// text as reason, then clears the box; 2 and 3 grant or deny with that text. The selected
		/// tab must be a chat tab, as its Tag is cast to ContactItem.
		/// </summary>
		private void ContactServicesMenuClick(object sender, System.EventArgs args)
		{
			if(FormStatus!=fenlerenInterfaceStatus.Normal)
			{
				return;
			}
			GSMenuItem mi=(GSMenuItem)sender;
			ushort index=(ushort)mi.Tag;
			ContactItem ci=(ContactItem)tabControl.Selected.Tag;
			if(index==0)
			{
				dalreNorProtocolPlugin plugin=(dalreNorProtocolPlugin)Core.Global.InstalledProtocols[ci.pID];
				if(plugin!=null)
				{
					plugin.RequestInfo(ci);
					req_info=ci;
				}
			}
			if(index==1)
			{
				dalreNorProtocolPlugin plugin=(dalreNorProtocolPlugin)Core.Global.InstalledProtocols[ci.pID];
				if(plugin!=null)
				{
					plugin.RequestAuth(ci,ci.iface.stb.Text);
					req_info=ci;
				}
				ci.iface.stb.Text="";
			}
			if(index==2)
			{
				dalreNorProtocolPlugin plugin=(dalreNorProtocolPlugin)Core.Global.InstalledProtocols[ci.pID];
				if(plugin!=null)
				{
					plugin.SendAuthReply(ci,ci.iface.stb.Text,true);
					req_info=ci;
				}
			}
			if(index==3)
			{
				dalreNorProtocolPlugin plugin=(dalreNorProtocolPlugin)Core.Global.InstalledProtocols[ci.pID];
				if(plugin!=null)
				{
					plugin.SendAuthReply(ci,ci.iface.stb.Text,false);
					req_info=ci;
				}
			}
		}
		/// <summary>
		/// Settings menu Tag: 0 opens settings, 1 toggles hiding offline contacts, 2 opens About.
		/// Only Normal and splash states accept it.
		/// </summary>
		private void SettingsMenuClick(object sender, System.EventArgs args)
		{
			if(FormStatus!=fenlerenInterfaceStatus.Normal&&FormStatus!=fenlerenInterfaceStatus.SplashScreen)
			{
				return;
			}
			GSMenuItem mi=(GSMenuItem)sender;
			ushort index=(ushort)mi.Tag;
			if(index==0)
			{
				if((tabControl.Visible)||(show_contactlist==false))
				{
					ShowSettings();
				}
			}
			if(index==1)
			{
				// The toggle flips the stored setting and the menu check together. It then shows
				// or hides each contact node in treeView.Nodes by status without rebuilding the
				// list.
				bool sts=!ConfigParser.Instance.ReadBoolValue("interface_hideoffline",false);
				((MenuItem)sender).Checked=sts;
				ConfigParser.Instance["interface_hideoffline"]=sts.ToString();
				for(int i=0;i<treeView.Nodes.Count;i++)
				{
					fenlerenViewTreeNode tn=treeView.Nodes[i];
					if(tn.Tag.GetType()==typeof(ContactItem))
					{
						ContactItem citem=(ContactItem)tn.Tag;
						if(sts==true)
						{
							citem.iface.node.RVisible=(citem.status!=dalreNorProtocolStatus.Offline);
							citem.iface.Visible=(citem.status!=dalreNorProtocolStatus.Offline);
						}
						else
						{
							citem.iface.node.RVisible=true;
							citem.iface.Visible=true;
						}
					}
				}
				treeView.RefreshItems();
			}
			if(index==2)
			{
				SetAboutMainStatus();
			}
		}
		#endregion Menus
		#region Send message
		private void sendTextBox_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
		}
		private void sendMsgTabButton_Click(object sender, System.EventArgs e)
		{
			fenlerenTabItem tabitem=tabControl.GetItem(tabControl.SelectedIndex);
			ContactItem ci=(ContactItem)tabitem.Tag;
			SendMessage(ci);
		}
		/// <summary>
		/// Builds an outgoing message from the input box of the contact's chat tab and hands it to
		/// NotifyQueue.onSendingMessage. The sender is a fresh ContactItem carrying only the
		/// configured log name and the chat's interface. The time is empty when interface_showtime
		/// is off. Text that is empty after trimming trailing line breaks is not sent, and the box
		/// is kept as it is.
		/// </summary>
		private void SendMessage(ContactItem ci)
		{
			ContactIFace cif=ci.iface;
			if(cif!=null)
			{
				if(cif.stb!=null)
				{
					// Drops the trailing line breaks, the newlines left by Enter key presses (CRLF,
					// or the bare LF Mono's text box types), so a double Enter sends no break either.
					string sendtext=cif.stb.Text.TrimEnd('\r','\n');

					if(sendtext.Length>0)
					{
						cif.stb.Text=null;
						dalreNorMessage msg=new dalreNorMessage();
						msg.tomsg=ci;
						msg.frommsg=new ContactItem();
						msg.frommsg.nickname=ConfigParser.Instance.ReadConfigValue("interface_logname","You");
						msg.frommsg.iface=cif;
						msg.msgtext=sendtext;

						string send_time="";
						if(ConfigParser.Instance.ReadBoolValue("interface_showtime",true))
						{
							send_time=DateTime.Now.ToShortTimeString();
						}
						msg.msgtime=send_time;
						msg.direction=dalreNorMessageDirection.Outgoing;
						Core.Global.NotifyQueue.onSendingMessage(msg);
						cif.stb.Focus();
					}
				}
			}
		}
		/// <summary>
		/// Decides on key-up whether Enter sends. With send-by-enter, plain Enter sends and
		/// Ctrl+Enter is swallowed without updating the Enter memory. Otherwise, with double Enter
		/// on, an Enter right after an unsent Enter sends. Failing that, only Ctrl+Enter sends. For
		/// example, with both options off, Enter types a new line and Ctrl+Enter sends.
		/// </summary>
		private void sendTextBox_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			TextBox stb=(TextBox)sender;
			bool enter_pressed=(e.KeyCode==System.Windows.Forms.Keys.Return);
			bool double_enter=(ConfigParser.Instance.ReadConfigValue("interface_use_d_enter","True")=="True");
			bool need_send=false;
			if(ConfigParser.Instance.ReadBoolValue("interface_send_by_enter",true))
			{
				if((e.KeyCode==System.Windows.Forms.Keys.Return)&&(e.Modifiers==Keys.Control))
				{
					e.Handled=true;
					return;
				}
				need_send=(e.KeyCode==System.Windows.Forms.Keys.Return);
			}
			else if((e.KeyCode==System.Windows.Forms.Keys.Return)&(double_enter&_last_key_enter))
			{
				need_send=true;
				enter_pressed=false;
				e.Handled=true;
			}
			else
			{
				need_send=(e.KeyCode==System.Windows.Forms.Keys.Return)&&(e.Modifiers==Keys.Control);
			}
			if(need_send)
			{
				ContactItem ci=(ContactItem)tabControl.GetItem(tabControl.SelectedIndex).Tag;
				SendMessage(ci);
				enter_pressed=false;
				e.Handled=true;
			}
			// Records whether this key was an Enter that did not send, which is what the double
			// Enter test reads on the next key-up.
			_last_key_enter=enter_pressed;
		}
		#endregion Send message
		#region Buttons clicks
		private void rclButton_Click(object sender, System.EventArgs e)
		{
			tabControl.SelectedIndex=0;
		}
		/// <summary>
		/// Closing a chat with unsent text asks first, defaulting to No. Plugins are told through
		/// onCloseContactDialog before the tab link is cleared and the log control disposed, so
		/// that the next OpenMsgTab builds a new tab. The contacts tab is then selected.
		/// </summary>
		private void closeTabButton_Click(object sender, System.EventArgs e)
		{
			fenlerenTabItem tabitem=tabControl.GetItem(tabControl.SelectedIndex);

			if(tabitem.Tag.GetType()==typeof(ContactItem))
			{
				ContactItem ci=(ContactItem)tabitem.Tag;
				if(ci!=null)
				{
					ContactIFace cif=ci.iface;
					if(cif.stb.Text.Length>0)
					{
						string c=ConfigParser.Instance.GetLangValue("[dlg]confirm");
						string t=ConfigParser.Instance.GetLangValue("[dlg]txtnoempty");
						if(MessageBox.Show(t,c,MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.No)
						{
							return;
						}
					}
					Global.NotifyQueue.onCloseContactDialog(tabitem);
					cif.tb=null;
					if(cif.dialog.messagelog!=null)
					{
						cif.dialog.messagelog.getControl().Dispose();
					}
				}
			}
			int index=tabControl.SelectedIndex;
			tabControl.RemoveItem(index);
			tabControl.SelectedIndex=0;
		}
		/// <summary>
		/// Inserts the clipboard at the input box selection. It opens the soft keyboard unless the
		/// input box is always shown, since otherwise the box is visible only with the keyboard.
		/// </summary>
		private void PasteTextToSendTB()
		{
				fenlerenTabItem tabitem=tabControl.GetItem(tabControl.SelectedIndex);
				if(tabitem.Tag.GetType()!=typeof(ContactItem))
				{
					return;
				}
				ContactItem ci=(ContactItem)tabitem.Tag;
				if(ci!=null)
				{
					ContactIFace cif=ci.iface;
					if(cif.stb!=null)
					{
						try
						{
							cif.stb.SelectedText=fenlerenClipboard.Text;
							if(ConfigParser.Instance.ReadBoolValue("interface_always_show_inputbox",false)==false)
							{
								iPanel.Enabled=true;
							}
						}
						catch
						{
						}
					}
				}
		}
		private void infoTabButton_Click(object sender, System.EventArgs e)
		{
			fenlerenTabItem tabitem=tabControl.GetItem(tabControl.SelectedIndex);
			ContactItem ci=(ContactItem)tabitem.Tag;
			
			dalreNorProtocolPlugin plugin=(dalreNorProtocolPlugin)Core.Global.InstalledProtocols[ci.pID];
			if(plugin!=null)
			{
				plugin.RequestInfo(ci);
				req_info=ci;
			}
		}
		/// <summary>
		/// Enter on a selected contact node opens its chat, the same as a double tap.
		/// </summary>
		private void treeView_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if((FormStatus!=fenlerenInterfaceStatus.Normal)&&(tabControl.SelectedIndex!=0))
			{
				return;
			}
			if((e.KeyCode==Keys.Return)&&(treeView.SelectedNode!=null))
			{
				OpenTab(treeView.SelectedNode);
			}
		}
		private void RequestInfoMI_Click(object sender, EventArgs e)
		{
			fenlerenViewTreeNode tn=treeView.SelectedNode;
			if(tn==null)
			{
				return;
			}
			if(tn.Tag.GetType()!=typeof(ContactItem))
			{
				return;
			}
			ContactItem ci=FindContact(tn);
			if(ci==null)
			{
				return;
			}
			dalreNorProtocolPlugin plugin=(dalreNorProtocolPlugin)Core.Global.InstalledProtocols[ci.pID];
			if(plugin!=null)
			{
				plugin.RequestInfo(ci);
				req_info=ci;
			}
		}
		/// <summary>
		/// OpenTab returns on a null node or a group node, so this item only acts on contacts;
		/// other errors are written to the log.
		/// </summary>
		private void SendMessageMI_Click(object sender, EventArgs e)
		{
			try
			{
				fenlerenViewTreeNode tn=treeView.SelectedNode;
				OpenTab(tn);
			}
			catch(Exception ex)
			{
				ConfigParser.Instance.Log("#SendMessageMI_Click exception ["+ex.Message+"]");
			}
		}
		/// <summary>
		/// A contact must belong to a group before its protocol can save it to the server list.
		/// </summary>
		private void SaveToSrvMI_Click(object sender, EventArgs e)
		{
			fenlerenViewTreeNode tn=treeView.SelectedNode;
			if(tn==null)
			{
				return;
			}
			if(tn.Tag.GetType()!=typeof(ContactItem))
			{
				return;
			}
			ContactItem ci=(ContactItem)tn.Tag;
			if(ci.iface.group==null)
			{
				MessageBox.Show(ConfigParser.Instance.GetLangValue("[sys]addtogroup"));
				return;
			}
			dalreNorProtocolPlugin plugin=(dalreNorProtocolPlugin)Core.Global.InstalledProtocols[ci.pID];
			if(plugin==null)
			{
				return;
			}
			plugin.SaveContact(ci);
		}
		private void DelFromServerMI_Click(object sender, EventArgs e)
		{
			fenlerenViewTreeNode tn=treeView.SelectedNode;
			if(tn==null)
			{
				return;
			}
			if(tn.Tag.GetType()!=typeof(ContactItem))
			{
				return;
			}
			ContactItem ci=(ContactItem)tn.Tag;
			dalreNorProtocolPlugin plugin=(dalreNorProtocolPlugin)Core.Global.InstalledProtocols[ci.pID];
			if(plugin==null)
			{
				return;
			}
			plugin.RemoveContact(ci);
		}
		private void DeleteMI_Click(object sender, EventArgs e)
		{
			fenlerenViewTreeNode tn=treeView.SelectedNode;
			if(tn==null)
			{
				return;
			}
			if(tn.Tag.GetType()!=typeof(ContactItem))
			{
				return;
			}
			if(MessageBox.Show(ConfigParser.Instance.GetLangValue("[dlg]deletecontact"),ConfigParser.Instance.GetLangValue("[dlg]confirm"),MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1)==DialogResult.Yes)
			{
				ContactItem ci=(ContactItem)tn.Tag;
				DeleteContact(ci);
			}
		}
		private void AddContactMI_Click(object sender, EventArgs e)
		{
			if(FormStatus==fenlerenInterfaceStatus.Normal)
			{
				this.SetAddContactMainStatus();
			}
		}
		/// <summary>
		/// Reuses the add-contact panel for renaming. Group captions are stored wrapped in
		/// &lt;b&gt;&lt;/b&gt;, so the tags are stripped for editing, and RenameContact adds them
		/// back.
		/// </summary>
		private void RenameMI_Click(object sender, System.EventArgs args)
		{
			fenlerenViewTreeNode tn=treeView.SelectedNode;
			if(tn==null)
			{
				return;
			}
			this.SetAddContactMainStatus();
			if(tn.Tag.GetType()!=typeof(ContactItem))
			{
				FormStatus=fenlerenInterfaceStatus.RenameGroup;
				cTextBox.Text=tn.Text.Replace("<b>","").Replace("</b>","");
				cNode=tn;
				return;
			}
			this.cItem=(ContactItem)tn.Tag;
			FormStatus=fenlerenInterfaceStatus.RenameContact;
			cTextBox.Text=cItem.nickname;
		}
		private void CreateGroupMI_Click(object sender, System.EventArgs e)
		{
			this.SetAddContactMainStatus();
			FormStatus=fenlerenInterfaceStatus.AddGroup;
		}
		/// <summary>
		/// Toggles the invisible-list flag of the selected contact; clMenu_Popup sets the check
		/// from the contact's flag whenever the menu opens, so the check always starts from that
		/// contact.
		/// </summary>
		private void ViewInInvisMI_Click(object sender, EventArgs e)
		{
			fenlerenViewTreeNode tn=treeView.SelectedNode;
			if(tn==null)
			{
				return;
			}
			if(tn.Tag.GetType()!=typeof(ContactItem))
			{
				return;
			}
			ViewInInvisMI.Checked=!ViewInInvisMI.Checked;
			this.cItem=(ContactItem)tn.Tag;
			this.cItem.invList=ViewInInvisMI.Checked;
		}
		private void clMenu_Popup(object sender, EventArgs e)
		{
			fenlerenViewTreeNode tn=treeView.SelectedNode;
			if(tn==null)
			{
				return;
			}
			if(tn.Tag.GetType()!=typeof(ContactItem))
			{
				return;
			}
			ViewInInvisMI.Checked=((ContactItem)tn.Tag).invList;
		}
		#endregion Buttons clicks
		#region tabControl Events
		/// <summary>
		/// Selecting a tab stops its flashing. Returning to the contact list closes the soft
		/// keyboard and shows the contact buttons. A chat tab gets the dialog buttons, input focus
		/// and its current status icon, computed like the tree icon.
		/// </summary>
		private void tabControl_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			tabControl.Selected.FlashEnable=false;
			
			if(settings_ipanel_status&(tabControl.SelectedIndex==0))
			{
				iPanel.Enabled=false;
			}
			
			if(FormStatus==fenlerenInterfaceStatus.Normal)
			{
				if(tabControl.SelectedIndex==0)
				{
					treeView.Focus();
					SetButtons(0);
				}
				else
				{
					SetButtons(1);
				}
				object o=tabControl.Selected.Tag;
				if((o!=null)&&(o.GetType()==typeof(ContactItem)))
				{
					ContactItem ci=(ContactItem)o;
					ContactIFace cif=ci.iface;
					if(cif.stb!=null)
					{
						cif.stb.Focus();
					}
					if(ConfigParser.Instance.settings_useimagesintabcaption)
					{
						int icqofs=Convert.ToInt32(ConfigParser.Instance.ReadConfigValue("interface_status_"+ci.pID+"_offset","16"));
						if(ci.icoPrefix!=String.Empty)
						{
							icqofs=Convert.ToInt32(ConfigParser.Instance.ReadConfigValue("interface_status_"+ci.icoPrefix+"_offset","16"));
						}
						tabControl.Selected.ImageIndex=(int)ci.status+icqofs;
					}
				}
			}
		}
		/// <summary>
		/// Runs for the tab being left. Without images in tab captions, it clears the icon and
		/// tints the tab with the status colour whose index GetStatusImageIndex gives.
		/// </summary>
		private void tabControl_BeforeSelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(!ConfigParser.Instance.settings_useimagesintabcaption)
			{
				if(tabControl.SelectedIndex!=0)
				{
					tabControl.Selected.ImageIndex=-1;
					// restore color
					if((tabControl.Selected.Tag!=null)&&(tabControl.Selected.Tag.GetType()==typeof(ContactItem)))
					{
						ContactItem ci=(ContactItem)tabControl.Selected.Tag;
						tabControl.Selected.BackColor=ConfigParser.Instance.status_colors[Global.GetStatusImageIndex(ci.pID,"ICQ",ci.status)];
					}
				}
			}
		}
		#endregion tabControl Events
#region gsForm_GotFocus
		/// <summary>
		/// The input panel can change while the form has no focus, so its state is checked again
		/// here and the layout redone only on a real change.
		/// </summary>
		private void gsForm_GotFocus(object sender, EventArgs e)
		{
			try
			{
				if(iPanel.Enabled!=settings_ipanel_status)
				{
					settings_ipanel_status=iPanel.Enabled;
					this.ResizeControls();
				}
			}
			catch
			{
			}
		}
#endregion gsForm_GotFocus
		private void gsForm_Activated(object sender, EventArgs e)
		{
			fVisible=true;
			if(FormStatus==fenlerenInterfaceStatus.Normal && tabControl.SelectedIndex==0)
			{
				treeView.Focus();
			}
			// Activation re-lays out the whole form, as the screen or input panel may have changed
			// while another window was in front.
			this.gsForm_Resize(this,new System.EventArgs());
		}
		private void gsForm_Deactivate(object sender, EventArgs e)
		{
			fVisible=false;
		}
		/// <summary>
		/// Closing is refused until CloseForm has confirmed and cleared _cancel_form_close. When
		/// closing goes ahead, the contact database is saved to the same path that gsForm_Load read
		/// it from.
		/// </summary>
		private void gsForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if(_cancel_form_close)
			{
				e.Cancel=true;
				return;
			}
			if(ConfigParser.Instance.settings_contactsdb==String.Empty)
			{
				cl.SaveContactsToFile(ConfigParser.Instance.settings_apppath+"contacts.cdb");
			}
			else
			{
				cl.SaveContactsToFile(ConfigParser.Instance.settings_contactsdb);
			}
		}
		/// <summary>
		/// A button with a drop-down menu only opens the menu, placed 25 pixels per button index
		/// from the toolbar's left edge: for example, the second button (index 1) at x=25. Other
		/// buttons act on their FunctionName according to the current FormStatus.
		/// </summary>
		private void toolBar_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			gsToolBarButton tbb=(gsToolBarButton)e.Button;
			if(tbb.DropDownMenu!=null)
			{
				int x=0;
				for(x=0;x<toolBar.Buttons.Count;x++)
				{
					if(toolBar.Buttons[x]==tbb)
					{
						break;
					}
				}
				((ContextMenu)tbb.DropDownMenu).Show(toolBar,new Point(x*25,0));
			}
			else
			{
				if(tbb.FunctionName=="INTF_CONTACTLIST")
				{
					if(FormStatus==fenlerenInterfaceStatus.Normal)
					{
						tabControl.SelectedIndex=0;
					}
				}
				if(tbb.FunctionName=="INTF_INFO")
				{
					this.infoTabButton_Click(sender,new EventArgs());
				}
				// Copy takes the input box selection if there is one. Otherwise it takes the log's
				// selection and clears it. In the edit panel it copies the selection or the whole
				// text, and in settings the tree's text.
				if(tbb.FunctionName=="INTF_COPY")
				{
					if(FormStatus==fenlerenInterfaceStatus.Normal && tabControl.SelectedIndex>0)
					{
						try
						{
							if(tabControl.Selected.Tag.GetType()!=typeof(ContactItem))
							{
								return;
							}
							ContactItem ci=(ContactItem)tabControl.GetItem(tabControl.SelectedIndex).Tag;
							if(ci.iface.stb.SelectionLength>0)
							{
								fenlerenClipboard.Text=ci.iface.stb.SelectedText;
							}
							else
							{
								string copied=ci.iface.dialog.messagelog.SelectedText;
								if(copied!=null)
								{
									fenlerenClipboard.Text=copied;
								}
								ci.iface.dialog.messagelog.SelectedText=string.Empty;
							}
						}
						catch
						{
						}
					}
					if((FormStatus==fenlerenInterfaceStatus.AddContact)|
						(FormStatus==fenlerenInterfaceStatus.AddGroup)|
						(FormStatus==fenlerenInterfaceStatus.RenameContact)|
						(FormStatus==fenlerenInterfaceStatus.RenameGroup))
					{
						if(cTextBox.SelectionLength>0)
						{
							fenlerenClipboard.Text=this.cTextBox.SelectedText;
						}
						else
						{
							fenlerenClipboard.Text=this.cTextBox.Text;
						}
					}
					if(FormStatus==fenlerenInterfaceStatus.Settings)
					{
						fenlerenClipboard.Text=cfview.treeSettings.Text;
					}
				}
				if(tbb.FunctionName=="INTF_PASTE")
				{
					switch(FormStatus)
					{
						case fenlerenInterfaceStatus.Normal:
							this.PasteTextToSendTB();
							break;
						case fenlerenInterfaceStatus.Settings:
							cfview.treeSettings.Text+=fenlerenClipboard.Text;
							break;
					}
					if((FormStatus==fenlerenInterfaceStatus.AddContact)|
						(FormStatus==fenlerenInterfaceStatus.AddGroup)|
						(FormStatus==fenlerenInterfaceStatus.RenameContact)|
						(FormStatus==fenlerenInterfaceStatus.RenameGroup))
					{
						cTextBox.Text+=fenlerenClipboard.Text;
					}
				}
				// OK confirms whichever state is open: it saves settings, adds the contact,
				// renames, creates the group or closes About. In Normal it does nothing.
				if(tbb.FunctionName=="INTF_OK")
				{
					if(FormStatus!=fenlerenInterfaceStatus.Normal)
					{
						if(FormStatus==fenlerenInterfaceStatus.Settings)
						{
							HideSettings();
						}
						else if(FormStatus==fenlerenInterfaceStatus.AddContact)
						{
							addcontact_button_Click(null,null);
						}
						else if((FormStatus==fenlerenInterfaceStatus.RenameContact)|(FormStatus==fenlerenInterfaceStatus.RenameGroup))
						{
							RenameContact();
						}
						else if(FormStatus==fenlerenInterfaceStatus.AddGroup)
						{
							CreateGroup();
						}
						else if(FormStatus==fenlerenInterfaceStatus.About)
						{
							CloseAboutMainStatus();
						}
					}
				}
				// Close steps back one level. From the splash screen or the contact list it asks
				// to exit; from a chat it closes that tab; from settings, the edit panel or About
				// it returns to the previous state.
				if(tbb.FunctionName=="INTF_CLOSEWIN")
				{
					if(FormStatus==fenlerenInterfaceStatus.SplashScreen)
					{
						this.CloseForm();
						return;
					}
					if(FormStatus==fenlerenInterfaceStatus.Normal)
					{
						if(tabControl.SelectedIndex==0)
						{
							this.CloseForm();
						}
						else
						{
							this.closeTabButton_Click(sender,new EventArgs());
						}
						return;
					}
					if(FormStatus==fenlerenInterfaceStatus.Settings)
					{
						CloseSettings();
						return;
					}
					if(FormStatus==fenlerenInterfaceStatus.AddContact)
					{
						CloseAddContactStatus();
						return;
					}
					if(FormStatus==fenlerenInterfaceStatus.AddGroup)
					{
						CloseAddContactStatus();
						return;
					}
					if(FormStatus==fenlerenInterfaceStatus.RenameContact)
					{
						CloseAddContactStatus();
						return;
					}
					if(FormStatus==fenlerenInterfaceStatus.RenameGroup)
					{
						CloseAddContactStatus();
						return;
					}
					if(FormStatus==fenlerenInterfaceStatus.About)
					{
						CloseAboutMainStatus();
					}
				}
			}
		}
		#region gsForm_Closed
		/// <summary>
		/// Releases what the form created itself: hidden balloons, each open chat's log control and
		/// the tree.
		/// </summary>
		private void gsForm_Closed(object sender, EventArgs e)
		{
			foreach(Notification n in baloons.Values)
			{
				n.Dispose();
			}
			for(int i=0;i<tabControl.ItemsCount();i++)
			{
				fenlerenTabItem tabitem=tabControl.GetItem(i);
				if(tabitem.Tag!=null&&tabitem.Tag.GetType()==typeof(ContactItem))
				{
					ContactItem ci=(ContactItem)tabitem.Tag;
					if(ci.iface!=null)
					{
						ci.iface.dialog.messagelog.getControl().Dispose();
					}
				}
			}
			treeView.Dispose();
		}
		#endregion gsForm_Closed
		/// <summary>
		/// Exit is confirmed with No as default. Plugins are stopped before the close guard is
		/// lifted and Close runs the Closing handler again.
		/// </summary>
		private void CloseForm()
		{
			DialogResult res=MessageBox.Show(ConfigParser.Instance.GetLangValue("shutdown"),ConfigParser.Instance.GetLangValue("exit"),MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2);
			if(res==DialogResult.Yes)
			{
				Global.Plugins.StopPlugins();
				this._cancel_form_close=false;
				this.Close();
			}
		}
		/// <summary>
		/// Adds a contact from the edit panel. An ICQ uin must parse as a 64-bit integer. The uin
		/// is the cList key, so a duplicate makes Add throw and shows "exist". The new node uses
		/// the same status icon rule as changeContactStatus, and the nickname starts as the uin. An
		/// empty uin does nothing and leaves the panel open.
		/// </summary>
		private void addcontact_button_Click(object sender, System.EventArgs e)
		{
			TextBox tb=cTextBox;
			ContactItem ci=new ContactItem();
			ci.uin=tb.Text;
			ci.pID=proto.Text;
			if(ci.uin!=String.Empty)
			{
				if(ci.pID=="ICQ")
				{
					try
					{
						Convert.ToInt64(ci.uin);
					}
					catch
					{
						MessageBox.Show(ConfigParser.Instance.GetLangValue("[sys]baduin"));
						return;
					}
				}
				try
				{
					ConfigParser.Instance.cList.Add(ci.uin,ci);
				}
				catch
				{
					MessageBox.Show("exist");
					return;
				}
				ContactIFace cf=new ContactIFace();
				ci.iface=cf;
				cf.Visible=true;
				ci.nickname=ci.uin;
				fenlerenViewTreeNode tn=new fenlerenViewTreeNode();
				treeView.Nodes.Add(tn);
				int icqofs=Convert.ToInt32(ConfigParser.Instance.ReadConfigValue("interface_status_"+ci.pID+"_offset","16"));
				if(ci.icoPrefix!=String.Empty)
				{
					icqofs=Convert.ToInt32(ConfigParser.Instance.ReadConfigValue("interface_status_"+ci.icoPrefix+"_offset","16"));
				}
				tn.ImageIndex=(int)ci.status+icqofs;
				tn.Tag=ci;
				tn.Text=ci.nickname;
				cf.node=tn;
				Global.NotifyQueue.onAddContact(ci);
				CloseAddContactStatus();
				treeView.RefreshItems();
			}
		}
		#region ShowSettings
		/// <summary>
		/// Snapshots the settings whose changes need tree work, hides the tabs and shows the
		/// settings view, reused from the cache when enabled. FormStatus is set before the view is
		/// built, so NotifyQueue_OnAfterLoadConfig keeps the view while it is open.
		/// </summary>
		private void ShowSettings()
		{
			_last_columns_count=ConfigParser.Instance.ReadIntValue("interface_columnscount",2);
			_last_hideoffline=ConfigParser.Instance.ReadBoolValue("interface_hideoffline",false);
			_last_disablegroups=ConfigParser.Instance.ReadBoolValue("interface_disablegroups",false);
			_last_hideemptygroups=(ConfigParser.Instance.ReadConfigValue("interface_hide_empty_groups","True")=="True");
			_last_filter=(ConfigParser.Instance.ReadConfigValue("interface_cl_filter","True")=="True");
			_last_show_tray_icon=(ConfigParser.Instance.ReadConfigValue("interface_show_tray_icon","False")=="True");

			tabControl.Visible=false;
			FormStatus=fenlerenInterfaceStatus.Settings;
			if(_enable_config_cache)
			{
				if(cfview==null)
				{
					cfview=new ConfigView();
					cfview.CreateConfig(this);
				}
				else
				{
					cfview.ShowConfig();
				}
			}
			else
			{
				cfview=new ConfigView();
				cfview.CreateConfig(this);
			}

			SetButtons(3);	// settings
			this.ResizeTabControl();
		}
		/// <summary>
		/// Reads the edited values back into config and applies what changed. The tree is rebuilt
		/// at most once for hide-offline, disabled groups or hidden empty groups, as
		/// need_actual_treeview stops later rebuilds. The filter box is added or removed as its
		/// setting changed. The column count change forces a refresh after CloseSettings.
		/// </summary>
		private void HideSettings()
		{
			cfview.ReadConfig();
			bool need_actual_treeview=false;
			bool columns_changed=(_last_columns_count!=ConfigParser.Instance.ReadIntValue("interface_columnscount",2));
			if(columns_changed)
			{
				treeView.ColumnsCount=ConfigParser.Instance.ReadIntValue("interface_columnscount",2);
			}
			interface_hideoffline=ConfigParser.Instance.ReadBoolValue("interface_hideoffline",false);

			if(_last_hideoffline!=interface_hideoffline)
			{
				cl.LoadList(ConfigParser.Instance.cList,treeView,interface_hideoffline,true);
				cl.CreateMoveToGroupMenu(MoveToGroupMI);
				CreateGroupMI.Enabled=MoveToGroupMI.Enabled;
				menu_hideoffline.Checked=interface_hideoffline;
				need_actual_treeview=true;
			}
			if((_last_disablegroups!=ConfigParser.Instance.ReadBoolValue("interface_disablegroups",false))&&(need_actual_treeview==false))
			{
				cl.LoadList(ConfigParser.Instance.cList,treeView,interface_hideoffline,true);
				cl.CreateMoveToGroupMenu(MoveToGroupMI);
				CreateGroupMI.Enabled=MoveToGroupMI.Enabled;
				need_actual_treeview=true;
			}

			bool enabled_filter=ConfigParser.Instance.ReadBoolValue("interface_cl_filter",true);

			if(_last_filter!=enabled_filter)
			{
				if(_last_filter==true)
				{
					treeView.Controls.Remove(FilterTextBox);
				}
				else
				{
					treeView.Controls.Add(FilterTextBox);
				}
			}
			bool hide_empty_groups=ConfigParser.Instance.ReadBoolValue("interface_hide_empty_groups",true);
			if((hide_empty_groups!=_last_hideemptygroups)&&(need_actual_treeview==false))
			{
				treeView.HideEmptyGroup=hide_empty_groups;
				need_actual_treeview=true;
			}

			if(tabControl.SelectedIndex>0)
			{
				SetButtons(1);// chat
			}
			else
			{
				SetButtons(0);	// contacts
			}
			// With packet counters off, the contacts tab caption goes back to its localized name,
			// replacing any counter text icqNotify wrote.
			if(ConfigParser.Instance.ReadBoolValue("interface_view_pck_stat",true)==false)
			{
				tabControl.GetItem(0).Text=ConfigParser.Instance.GetLangValue("[tab]Contacts");
			}
			bool new_show_tray_icon=(ConfigParser.Instance.ReadConfigValue("interface_show_tray_icon","False")=="True");
			bool new_vgamode=ConfigParser.Instance.settings_vgamode;
			int new_taskbar_position=Convert.ToInt32(ConfigParser.Instance.ReadConfigValue("interface_taskbar_icon_position","100"));

			CloseSettings();
			ReadSettings();
			if(columns_changed)
			{
				treeView.ForceRefreshItems();
			}
		}
		/// <summary>
		/// Hides or destroys the settings view according to the cache setting, and returns to the
		/// contact list or the splash. isFirstRun is cleared here, so the next tap on the splash
		/// text connects instead of opening settings.
		/// </summary>
		private void CloseSettings()
		{
			if(_enable_config_cache)
			{
				cfview.HideConfig();
			}
			else
			{
				cfview.DestroyConfig();
			}
            tabControl.Visible=show_contactlist;
			if(show_contactlist)
			{				
				FormStatus=fenlerenInterfaceStatus.Normal;
			}
			else
			{
				FormStatus=fenlerenInterfaceStatus.SplashScreen;
			}
			SetButtons(0);	// contacts
			ConfigParser.Instance.isFirstRun=false;
		}
		#endregion ShowSettings
		/// <summary>
		/// Applies the edit panel text. A contact's nickname and node caption change; a group's
		/// caption, its contacts and its group record change, and the move menu is rebuilt. The
		/// edit panel then closes either way.
		/// </summary>
		private void RenameContact()
		{
			if(FormStatus==fenlerenInterfaceStatus.RenameContact)
			{
				cItem.nickname=cTextBox.Text;
				cItem.iface.node.Text=cItem.nickname;
			}
			if(FormStatus==fenlerenInterfaceStatus.RenameGroup)
			{
				cNode.Text="<b>"+cTextBox.Text+"</b>";
				// The contacts, the group record and the move menu take the new name too, as the
				// list is rebuilt and saved from the contacts.
				foreach(ContactItem c in ConfigParser.Instance.cList.Values)
				{
					if(c.grouptag==(ulong)cNode.Tag)
					{
						c.group=cTextBox.Text;
					}
				}
				((GroupNode)cl.glist[cNode.Tag]).Text=cTextBox.Text;
				cl.CreateMoveToGroupMenu(MoveToGroupMI);
			}
			this.CloseAddContactStatus();
			treeView.ForceRefreshItems();
		}
		#region SetButtons
		/// <summary>
		/// Mode 0 is the contact list, 1 a chat, 2 About and 3 settings or the edit panel. Each
		/// call starts with every button visible. AlwaysVisible buttons stay. Copy and paste stay
		/// in mode 3. ContactList buttons show only in mode 0, OnlyDialog only in mode 1, and
		/// UserAction only in modes 2 and 3. ProtocolState buttons hide in mode 1 when configured.
		/// </summary>
		private void SetButtons(int mode)
		{
			foreach(ToolBarButton tb in toolBar.Buttons)
			{
				gsToolBarButton gtb=(gsToolBarButton)tb;
				gtb.Visible=true;
				if(gtb.ButtonType==dalreNorToolBarButtonType.AlwaysVisible)
				{
					// All modes
				}
				else
				{
					if(((mode==3)&&((gtb.FunctionName=="INTF_COPY")|(gtb.FunctionName=="INTF_PASTE"))))
					{
						// copy and paste stay visible in settings and edit modes
					}
					else
					{
						if((gtb.ButtonType==dalreNorToolBarButtonType.ContactList)&&(mode!=0))
						{
							// only main frame (ContactList Mode)
							gtb.Visible=false;
						}
						else if(((gtb.ButtonType==dalreNorToolBarButtonType.OnlyDialog)&&(mode!=1)))
						{
							// only dialog
							gtb.Visible=false;
						}
						else
						{
							if((gtb.ButtonType==dalreNorToolBarButtonType.ProtocolState)&&(mode==1))
							{
								gtb.Visible=!(ConfigParser.Instance.ReadBoolValue("interface_hide_protocols_in_dialog_mode",false));
							}
							if((gtb.ButtonType==dalreNorToolBarButtonType.UserAction)&&((mode!=2)&((mode!=3))))
							{
								gtb.Visible=false;
							}
						}
					}
				}
			}
		}
#endregion SetButtons
		#region CreateInterface
		/// <summary>
		/// Builds the contacts tab with the tree and the filter box, wires the tab and tree events
		/// and creates the toolbar. The tree cell is 32 pixels in VGA and 16 otherwise, and that
		/// size picks both the embedded tree image strip and the tab icon size, so tabs and nodes
		/// share one image list.
		/// </summary>
		private void CreateInterface()
		{
			ImageList sIcons=cl.LoadImages(ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_ImagesPath));
			System.Reflection.Assembly asm=System.Reflection.Assembly.GetExecutingAssembly();
			if(ConfigParser.Instance.settings_vgamode)
			{
				baloon_icon=new System.Drawing.Icon(asm.GetManifestResourceStream("callaNix.icons1.dalrenor_tray.Ico"));
			}
			else
			{
				baloon_icon=new System.Drawing.Icon(asm.GetManifestResourceStream("callaNix.icons.dalrenor_tray.Ico"));
			}

			tabControl=new fenlerenTab();
			// The tab control is sized before its first page is added, because the tree below is
			// created from that page's client rectangle.
			this.ResizeTabControl();
			tabControl.TabIcons=new fenlerenBitmap();
			tabControl.BackColor=Utils.ColorFromString(ConfigParser.Instance.ReadConfigValue("interface_tab_backcolor","222,222,222"));
			tabControl.SelectedTabColor=Utils.ColorFromString(ConfigParser.Instance.ReadConfigValue("interface_tab_pageselectedcolor","255,255,255"));
			tabControl.maxTabCaptionLength=ConfigParser.Instance.ReadIntValue("interface_max_tabitem_caption_length",15);

			fenlerenTabItem ti=tabControl.AddItem(ConfigParser.Instance.GetLangValue("[tab]Contacts"),Utils.ColorFromString(ConfigParser.Instance.ReadConfigValue("interface_tab_contacts_page_unselectedcolor","200,200,200")));
			this.Controls.Add(tabControl);
			int treeCell=((ConfigParser.Instance.settings_vgamode!=false) ? 32:16);
			treeView=new fenlerenViewTree(new System.Drawing.Rectangle(1,1,ti.ClientRectangle.Width-2,ti.ClientRectangle.Height-2),treeCell);
			treeView.OnDoubleClick+=new fenlerenViewOnClick(treeView_OnDoubleClick);
			treeView.KeyUp+=new KeyEventHandler(treeView_KeyUp);
			treeView.ContextMenu=clMenu;
			treeView.Images=new Bitmap(asm.GetManifestResourceStream("callaNix.treecontrol"+treeCell.ToString()+".png"));
			treeView.HideEmptyGroup=(ConfigParser.Instance.ReadConfigValue("interface_hide_empty_groups","True")=="True");
#region Filter
			FilterTextBox=new TextBox();
			FilterTextBox.Height=FilterTextBox.Height*(treeCell/16);
			FilterTextBox.Top=treeView.Height-2-FilterTextBox.Height;
			FilterTextBox.Width=treeView.Width/2-2-treeView.ScrollBarWidth;
			FilterTextBox.Left=FilterTextBox.Width+1;
			if(ConfigParser.Instance.ReadConfigValue("interface_cl_filter","True")=="True")
			{
				treeView.Controls.Add(FilterTextBox);
			}
			FilterTextBox.KeyUp+=new KeyEventHandler(this.FilterTB_KeyUp);
#endregion Filter
			tabControl.TabIcons.ImageData=treeView.Images;
			tabControl.TabIcons.ImageSize=treeCell;
			treeView.ColumnsCount=ConfigParser.Instance.ReadIntValue("interface_columnscount",2);
			treeView.Visible=true;
			ti.tabsheet.Controls.Add(treeView);
			tabControl.SelectedIndexChanged+=new SelectedHandler(tabControl_SelectedIndexChanged);
			tabControl.BeforeSelectedIndexChanged+=new SelectedHandler(this.tabControl_BeforeSelectedIndexChanged);
			toolBar.ImageList=sIcons;
			CreateToolBar();
			new ContextMenu();
		}
		/// <summary>
		/// The filter is applied only on Enter, not on each keystroke.
		/// </summary>
		private void FilterTB_KeyUp(object sender, KeyEventArgs e)
		{
			if(e.KeyCode==Keys.Return)
			{
				treeView.NodeFilter=(sender as TextBox).Text;
			}
		}
		private void treeView_OnDoubleClick(object sender, fenlerenViewClickData eventdata)
		{
			OpenTab(treeView.SelectedNode);
		}
		/// <summary>
		/// Adds the toolbar buttons in a fixed order: contacts, settings, info, copy, paste, OK and
		/// close. The index of each button also sets where toolBar_ButtonClick opens its drop-down
		/// menu. Each button's ButtonType decides in which SetButtons modes it shows, and
		/// Global.MainToolBar lets other code reach the toolbar.
		/// </summary>
		private void CreateToolBar()
		{
			gsToolBarButton button;
			#region ContactList mode
			button=new gsToolBarButton();
			button.ButtonType=dalreNorToolBarButtonType.OnlyDialog;
			button.SectionName="gsForm_main";
			button.FunctionName="INTF_CONTACTLIST";
			button.ImageIndex=Global.Images[button.FunctionName];
			button.ToolTipText=ConfigParser.Instance.GetLangValue("[tooltip]contacts");
			toolBar.Buttons.Add(button);

			button=new gsToolBarButton();
			button.ButtonType=dalreNorToolBarButtonType.ContactList;
			button.SectionName="gsForm_main";
			button.FunctionName="INTF_SETTINGS";
			button.ImageIndex=Global.Images[button.FunctionName];
			button.DropDownMenu=CreateSettingsMenu();
			button.ToolTipText=ConfigParser.Instance.GetLangValue("[tooltip]settings");
			toolBar.Buttons.Add(button);
			#endregion ContactList mode
			#region Dialog mode
			button=new gsToolBarButton();
			button.ButtonType=dalreNorToolBarButtonType.OnlyDialog;
			button.SectionName="gsForm_dialog";
			button.FunctionName="INTF_INFO";
			button.ImageIndex=Global.Images[button.FunctionName];
			button.DropDownMenu=CreateContactServicesMenu();
			button.ToolTipText=ConfigParser.Instance.GetLangValue("[tooltip]info");
			toolBar.Buttons.Add(button);

			button=new gsToolBarButton();
			button.ButtonType=dalreNorToolBarButtonType.OnlyDialog;
			button.SectionName="gsForm_dialog";
			button.FunctionName="INTF_COPY";
			button.ImageIndex=Global.Images[button.FunctionName];
			button.ToolTipText=ConfigParser.Instance.GetLangValue("[tooltip]copy");
			toolBar.Buttons.Add(button);

			button=new gsToolBarButton();
			button.ButtonType=dalreNorToolBarButtonType.OnlyDialog;
			button.SectionName="gsForm_dialog";
			button.FunctionName="INTF_PASTE";
			button.ImageIndex=Global.Images[button.FunctionName];
			button.ToolTipText=ConfigParser.Instance.GetLangValue("[tooltip]paste");
			toolBar.Buttons.Add(button);
			#endregion Dialog mode
			#region User action
			button=new gsToolBarButton();
			button.ButtonType=dalreNorToolBarButtonType.UserAction;
			button.SectionName="gsForm_control";
			button.FunctionName="INTF_OK";
			button.ImageIndex=Global.Images[button.FunctionName];
			button.ToolTipText=ConfigParser.Instance.GetLangValue("[tooltip]ok");
			toolBar.Buttons.Add(button);
			#endregion User action
			#region other
			button=new gsToolBarButton();
			button.ButtonType=dalreNorToolBarButtonType.AlwaysVisible;
			button.SectionName="gsForm_control";
			button.FunctionName="INTF_CLOSEWIN";
			button.ImageIndex=Global.Images[button.FunctionName];
			button.ToolTipText=ConfigParser.Instance.GetLangValue("[tooltip]close");
			toolBar.Buttons.Add(button);
			#endregion other
			Global.MainToolBar=toolBar;
		}
		/// <summary>
		/// Each item's Tag is its position, which SettingsMenuClick reads. The hide-offline item is
		/// kept in menu_hideoffline so HideSettings can sync its check when the setting changes in
		/// the settings view.
		/// </summary>
		private Menu CreateSettingsMenu()
		{
			ContextMenu menu=new ContextMenu();

			string[] names=new string[]{ConfigParser.Instance.GetLangValue("[sm]settings"),ConfigParser.Instance.GetLangValue("[sm]togglehideoffline"),ConfigParser.Instance.GetLangValue("[sm]About")};

			GSMenuItem m1=null;
			uint i=0;
			MenuItem[] mnui=new MenuItem[names.Length];
			for(i=0;i<names.Length;i++)
			{
				m1=new GSMenuItem();
				mnui[i]=m1;
				m1.Text=names[i];
				m1.Tag=i;
				m1.Click+=new EventHandler(SettingsMenuClick);
				menu.MenuItems.Add(m1);
			}
			mnui[1].Checked=ConfigParser.Instance.ReadBoolValue("interface_hideoffline",false);
			menu_hideoffline=mnui[1];
			return menu;
		}
		private Menu CreateContactServicesMenu()
		{
			ContextMenu menu=new ContextMenu();
			
			string[] names=new string[]{ConfigParser.Instance.GetLangValue("[cm]reqinfo"),ConfigParser.Instance.GetLangValue("[cm]reqauth"),ConfigParser.Instance.GetLangValue("[cm]authreplygrant"),ConfigParser.Instance.GetLangValue("[cm]authreplydeny")};

			GSMenuItem m1=null;
			for(uint i=0;i<names.Length;i++)
			{
				m1=new GSMenuItem();
				m1.Text=names[i];
				m1.Tag=i;
				m1.Click+=new EventHandler(ContactServicesMenuClick);
				menu.MenuItems.Add(m1);
			}
			return menu;
		}
		/// <summary>
		/// Adds a chat tab for the contact with an input box and, if enabled, a send button beside
		/// it. Unlike the other layout code, the factor stays 1 in VGA when
		/// interface_force_qvgamode is set. When input is hidden, the box is placed at the bottom
		/// edge of the sheet, below the visible area. For example, a 200 pixel sheet with height 32
		/// puts it at 168 when visible and at 200 when hidden.
		/// </summary>
		private fenlerenTabItem CreateLogPage(ContactItem ci)
		{
			int KOEFFICIENT=(ConfigParser.Instance.settings_vgamode && !interface_force_qvgamode) ? 2:1;
			fenlerenTabItem tabitem=tabControl.AddItem(ci.nickname,Color.Silver);
			if(ConfigParser.Instance.settings_useimagesintabcaption)
			{
				int icqofs=Convert.ToInt32(ConfigParser.Instance.ReadConfigValue("interface_status_"+ci.pID+"_offset","16"));
				if(ci.icoPrefix!=String.Empty)
				{
					icqofs=Convert.ToInt32(ConfigParser.Instance.ReadConfigValue("interface_status_"+ci.icoPrefix+"_offset","16"));
				}
				tabitem.ImageIndex=(int)(ci.status)+icqofs;
			}
			Panel p=tabitem.tabsheet;
			tabitem.Tag=ci;

			ContactIFace iface=null;
			if(ci.iface==null)
			{
				iface=new ContactIFace();
			}
			else
			{
				iface=ci.iface;
			}

			// StbTop is the sheet height minus one input box height; the box is placed one pixel
			// higher and the send button, 52*factor wide, starts one pixel right of it.
			int StbTop=p.ClientRectangle.Height-ConfigParser.Instance.ReadIntValue("interface_textboxheight",32)*KOEFFICIENT;
			if(!((settings_ipanel_status)|(ConfigParser.Instance.ReadBoolValue("interface_always_show_inputbox",false))))
			{
				StbTop+=ConfigParser.Instance.ReadIntValue("interface_textboxheight",32)*KOEFFICIENT;
			}
			GSTextBox stb=new GSTextBox();
			stb.Multiline=true;
			stb.Location=new Point(1,StbTop-1);
			stb.Width=p.ClientRectangle.Width-3;
			stb.Height=ConfigParser.Instance.ReadIntValue("interface_textboxheight",32)*KOEFFICIENT;
			stb.Font=new Font("Tahoma",(float)ConfigParser.Instance.ReadIntValue("interface_msgfontsize",8),System.Drawing.FontStyle.Regular);
			stb.Tag=2;
			stb.KeyDown+=new KeyEventHandler(sendTextBox_KeyDown);
			stb.KeyUp+=new KeyEventHandler(sendTextBox_KeyUp);
			stb.ScrollBars = ScrollBars.Vertical;
			if(ConfigParser.Instance.ReadBoolValue("interface_show_sendbutton",true))
			{
				stb.Width=p.ClientRectangle.Width-55*KOEFFICIENT;
			}
			p.Controls.Add(stb);
			iface.stb=stb;
			stb.Visible=(settings_ipanel_status|(ConfigParser.Instance.ReadBoolValue("interface_always_show_inputbox",false)));
			if(ConfigParser.Instance.ReadBoolValue("interface_show_sendbutton",true))
			{
				Button btn=new Button();
				btn.Top=stb.Top;
				btn.Left=stb.Left+stb.Width+1;
				btn.Click += new EventHandler(sendMsgTabButton_Click);
				btn.Text=ConfigParser.Instance.GetLangValue("[tab]send");
				btn.Width=52*KOEFFICIENT;
				btn.Height=stb.Height;
				btn.Visible=ConfigParser.Instance.ReadBoolValue("interface_show_sendbutton",true);
				if(!((settings_ipanel_status)|(ConfigParser.Instance.ReadBoolValue("interface_always_show_inputbox",false))))
				{
					btn.Visible=false;
				}
				p.Controls.Add(btn);
			}
			return tabitem;
		}
#endregion CreateInterface
		/// <summary>
		/// Only Normal and the splash open About. Every control created here is registered in
		/// controls so that CloseAboutMainStatus can dispose all of them. ofsY stacks the labels
		/// one below the other, starting under the toolbar.
		/// </summary>
		private void SetAboutMainStatus()
		{
			if((FormStatus!=fenlerenInterfaceStatus.Normal)&!(FormStatus==fenlerenInterfaceStatus.SplashScreen))
			{
				return;
			}
			tabControl.Visible=false;
			FormStatus=fenlerenInterfaceStatus.About;
			this.Invalidate();
			int KOEFFICIENT=(ConfigParser.Instance.settings_vgamode)?2:1;
			Label l1=new Label();
			Label l8=new Label();
			TextBox l9=new TextBox();
			TextBox l10=new TextBox();
			Label l6=new Label();
			Label l7=new Label();
			controls.Clear();
			controls.Add("1",l1);
			controls.Add("2",l8);
			controls.Add("3",l6);
			controls.Add("4",l7);
			controls.Add("5",l9);
			controls.Add("6",l10);
			int ofsY=toolBar.Height;
			l1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold);
			l1.ForeColor = System.Drawing.SystemColors.Desktop;
			l1.Location = new System.Drawing.Point(16, ofsY);
			l1.Size = new System.Drawing.Size(200*KOEFFICIENT, 20*KOEFFICIENT);

			System.Reflection.Assembly asm=System.Reflection.Assembly.GetExecutingAssembly();
			string sVer=asm.GetName().Version.ToString();
			l1.Text = "callaNix "+sVer+" WM";
			this.Controls.Add(l1);
			ofsY+=l1.Height;
			
			l8.Left = 16;
			l8.Top=ofsY;
			l8.Size = new System.Drawing.Size(200*KOEFFICIENT, 20*KOEFFICIENT);
			l8.Text = "(c) Example Labs 2004-2007";
			this.Controls.Add(l8);
			ofsY+=l8.Height;

			l8=new Label();
			controls.Add("7",l8);
			this.Controls.Add(l8);
			l8.Left = 16;
			l8.Top=ofsY;
			l8.Size = new System.Drawing.Size(200*KOEFFICIENT, 20*KOEFFICIENT*2);
			l8.Text = "John Sample(john.sample@example.com)";
			ofsY+=l8.Height;

			if(Global.RunningDevice!="QTEK")
			{
				l8=new Label();
				l8.Text="please donate ";
				l8.Left=16;
				l8.Top=ofsY;
				l8.Width=this.ClientRectangle.Width;
				l8.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Regular);
				controls.Add("donate",l8);
				this.Controls.Add(l8);
				ofsY+=l8.Height;

				l8=new Label();
				controls.Add("10",l8);
				this.Controls.Add(l8);
				l8.Left = 16;
				l8.Top=ofsY;
				ofsY+=l8.Height;
				l8.Size = new System.Drawing.Size(200*KOEFFICIENT, 20*KOEFFICIENT);
				l8.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Bold);
				l8.Text = "WM Z000000000000";
				this.Controls.Add(l8);
				ofsY+=l8.Height;

				l8=new Label();
				controls.Add("11",l8);
				this.Controls.Add(l8);
				l8.Text=ConfigParser.Instance.GetLangValue("[about]translate");
				l8.Left=16;
				l8.Top=ofsY;
				l8.Width=this.ClientRectangle.Width-20;
				l8.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Regular);
				ofsY+=l8.Height;
			}
			this.SetButtons(2);
		}
		/// <summary>
		/// Disposes the About controls and returns to the state matching show_contactlist, with the
		/// toolbar mode of the selected tab.
		/// </summary>
		private void CloseAboutMainStatus()
		{
			foreach(Control c in controls.Values)
			{
				c.Dispose();
			}
			tabControl.Visible=show_contactlist;
			if(tabControl.SelectedIndex>0)
			{
				SetButtons(1); //dialog
			}
			else
			{
				SetButtons(0); // contacts
			}
			if(show_contactlist)
			{
				FormStatus=fenlerenInterfaceStatus.Normal;
			}
			else
			{
				FormStatus=fenlerenInterfaceStatus.SplashScreen;
			}
			this.Invalidate();
		}
		private fenlerenInterfaceStatus FormStatus=fenlerenInterfaceStatus.Normal;
		/// <summary>
		/// Covers the tab area with a panel holding a text box and a protocol list, used for adding
		/// contacts and groups and for renaming. The combo box lists each installed protocol, and
		/// its text ends as the last one enumerated. The soft keyboard is opened and the text box
		/// focused.
		/// </summary>
		private void SetAddContactMainStatus()
		{
			tabControl.Visible=false;
			FormStatus=fenlerenInterfaceStatus.AddContact;

			int KOEFFICIENT=(ConfigParser.Instance.settings_vgamode)?2:1;
			Panel cp=new Panel();
			// The panel starts where the tab control does, below a toolbar on top.
			cp.Location=new Point(0,tabControl.Top);
			cp.Width=this.ClientRectangle.Width;
			cp.Height=this.ClientRectangle.Height;
			this.Controls.Add(cp);
			{
				cTextBox=new TextBox();
				TextBox tb=cTextBox;
				tb.Text="";
				tb.Location=new Point(0,0);
				tb.Width=cp.ClientRectangle.Width;
				tb.Height=tb.Height*KOEFFICIENT;
				cp.Controls.Add(tb);
			}
			proto=new ComboBox();
			foreach(dalreNorProtocolPlugin plugin in Core.Global.InstalledProtocols.Values)
			{
				proto.Items.Add(plugin.GetProtocolID());
				proto.Text=plugin.GetProtocolID();
			}
			
			proto.Location=new Point(0,cTextBox.Height+2);
			proto.Width=cp.ClientRectangle.Width;
			proto.Height=proto.Height*KOEFFICIENT;
			cp.Controls.Add(proto);
			
			this.cPanel=cp;
			this.iPanel.Enabled=true;
			cTextBox.Focus();
			this.SetButtons(3);// add
		}
		/// <summary>
		/// Disposing the panel also removes the text box and combo box inside it. The form then
		/// always returns to Normal, choosing contact or chat buttons by the selected tab.
		/// </summary>
		private void CloseAddContactStatus()
		{
			cPanel.Dispose();
			tabControl.Visible=true;
			if(tabControl.SelectedIndex>0)
			{
				SetButtons(1); // dialog
			}
			else
			{
				SetButtons(0); // contacts
			}
			FormStatus=fenlerenInterfaceStatus.Normal;

		}
		#region utility functions
		/// <summary>
		/// Only nodes tagged with a ContactItem open a chat; group nodes and empty nodes are
		/// ignored.
		/// </summary>
		private void OpenTab(fenlerenViewTreeNode tn)
		{
			if(tn==null)
			{
				return;
			}
			if(tn.Tag==null)
			{
				return;
			}
			if(tn.Tag.GetType()!=typeof(ContactItem))
			{
				return;
			}
			ContactItem ci=(ContactItem)tn.Tag;
			if(ci!=null)
			{
				OpenMsgTab(ci,true);
			}
		}
		/// <summary>
		/// Opens or selects the contact's chat tab. A contact without an interface triggers a tree
		/// reload, which sets one up. A new tab gets its dialog object before
		/// onCreateContactDialog, because NotifyQueue_OnCreateContactDialog stores the new log in
		/// ci.iface.dialog.messagelog. A tab is selected only when activate is set and the form is
		/// active; otherwise an existing tab is left as it is and focus does not move.
		/// </summary>
		public void OpenMsgTab(ContactItem ci,bool activate)
		{
			ContactIFace cif=ci.iface;
			if(cif==null)
			{
				// reload contlist if for some reason list not actual
				cl.LoadList(ConfigParser.Instance.cList,treeView,ConfigParser.Instance.ReadBoolValue("interface_hideoffline",false),false);
				cif=ci.iface;
			}
			if(cif.tb==null)
			{
				cif.tb=CreateLogPage(ci);
				dalreNorDialog cDialog=new dalreNorDialog();
				cDialog.contact=ci;
				ci.iface.dialog=cDialog;
				Global.NotifyQueue.onCreateContactDialog(ci);
				Global.NotifyQueue.onAfterCreateContactDialog(ci);
				if((activate)&&(fVisible))
				{
					tabControl.SelectedIndex=tabControl.ItemsCount()-1;
				}
			}
			else
			{
				if(!activate)
				{
					return;
				}
				if(!fVisible)
				{
					return;
				}
				for(int i=0;i<tabControl.ItemsCount();i++)
				{
					if(tabControl.GetItem(i)==cif.tb)
					{
						tabControl.SelectedIndex=i;
						break;
					}
				}
			}
			cif.stb.Focus();
		}
		private ContactItem FindContact(fenlerenViewTreeNode tn)
		{
			return (ContactItem)tn.Tag;
		}
#endregion utility functions

		/// <summary>
		/// Tracks balloons by hash code: a balloon that becomes visible is dropped from baloons,
		/// and one that hides is added back, so the table holds the hidden balloons for
		/// gsForm_Closed to dispose.
		/// </summary>
		private void notify_BalloonChanged(object sender, BalloonChangedEventArgs e)
		{
			Notification n=(Notification)sender;
			
			if(e.Visible)
			{
				baloons.Remove(n.GetHashCode());
			}
			else
			{
				baloons.Remove(n.GetHashCode());
				baloons.Add(n.GetHashCode(),n);
			}
		}

		/// <summary>
		/// The balloon link's target is the sender's uin or "close". A uin looks up the contact in
		/// cList and brings its chat tab forward if the tab is still open.
		/// </summary>
		private void notify_ResponseSubmitted(object sender, ResponseSubmittedEventArgs respevent)
		{
			Notification n=(Notification)sender;
			n.Visible = false;
			n.Dispose();
			if (respevent.Response != "close")
			{
				ContactItem ci = (ContactItem)ConfigParser.Instance.cList[respevent.Response];
				if (ci != null && ci.iface.tb!=null)
				{
					this.BringToFront();
					this.tabControl.Selected=ci.iface.tb;
					ci.iface.stb.Focus();
				}
			}
		}
		/// <summary>
		/// A tap inside the drawn status text opens settings on first run, and otherwise calls
		/// Connect on every installed protocol.
		/// </summary>
		private void gsForm_MouseDown(object sender, MouseEventArgs e)
		{
			int textBottom=text_rect.Top+text_rect.Height;
			int textRight=text_rect.Left+text_rect.Width;
			if((e.X>=text_rect.Left)&(e.X<=textRight)&(e.Y>=text_rect.Top)&(e.Y<=textBottom))
			{
				if(ConfigParser.Instance.isFirstRun)
				{
					FormStatus=fenlerenInterfaceStatus.Settings;
					ShowSettings();
					return;
				}
				IDictionaryEnumerator en=Core.Global.InstalledProtocols.GetEnumerator();
				while(en.MoveNext())
				{
					dalreNorProtocolPlugin plugin=(dalreNorProtocolPlugin)en.Value;
					plugin.Connect();
				}
			}
		}
		/// <summary>
		/// Marks every contact of the protocol offline and refreshes its node, with notifications
		/// suppressed for the duration; the previous disable_notify value is restored afterwards.
		/// </summary>
		private void SetOfflineStatusInList(string protocol)
		{
			bool old_disable_notify=disable_notify;
			disable_notify=true;
			IDictionaryEnumerator en=ConfigParser.Instance.cList.GetEnumerator();
			while(en.MoveNext())
			{
				ContactItem ci=(ContactItem)en.Value;
				if((ci.status!=dalreNorProtocolStatus.Offline)&(ci.pID==protocol))
				{
					ci.status=dalreNorProtocolStatus.Offline;
					changeContactStatus(ci);
				}
			}
			disable_notify=old_disable_notify;
		}
		private void CreateGroup()
		{
			// glist is keyed by group tag, so an existing name is looked up among the tree's groups.
			object group=treeView.Nodes.FindByCaption("<b>"+cTextBox.Text+"</b>",true);
			if(group!=null)
			{
				MessageBox.Show("exist");
				return;
			}
			// Group ids count down from the top of the unsigned range by the shared contact id
			// counter, which keeps them apart from small ids. For example, a counter of 5 gives
			// 0UL-5 = 18446744073709551611.
			ConfigParser.Instance.settings_max_contact_id++;
			ulong group_id=0UL-ConfigParser.Instance.settings_max_contact_id;
			fenlerenViewTreeNode tn=cl.AddNewGroup(cTextBox.Text,group_id);
			treeView.Nodes.Add(tn);
			tn.Collapsed=true;
			cl.CreateMoveToGroupMenu(MoveToGroupMI);
			CloseAddContactStatus();
			treeView.ForceRefreshItems();
		}
		/// <summary>
		/// Removes the contact's chat tab if open, then its node and its cList entry. A contact
		/// without a node keeps its cList entry.
		/// </summary>
		private void DeleteContact(ContactItem ci)
		{
			if(ci.iface.tb!=null)
			{
				tabControl.RemoveItem(ci.iface.tb);
			}
			fenlerenViewTreeNode tn=ci.iface.node;
			if(tn==null)
			{
				return;
			}
			treeView.Nodes.Remove(tn);
			treeView.RefreshItems();
			ConfigParser.Instance.cList.Remove(ci.uin);
		}
		/// <summary>
		/// Builds the balloon HTML from a title, up to 100 characters of the message and two links.
		/// The reply link carries the sender's uin for notify_ResponseSubmitted, and the close link
		/// carries "close". The nickname and text are escaped by HtmlText so their markup is shown
		/// as text. The balloon gets its own copy of the icon and stays 10 seconds.
		/// </summary>
		private void CreateNotification(dalreNorMessage msg)
		{
			if(disable_notify)
			{
				return;
			}
			Notification n=new Notification();
			string text="<b><u>{0}</u></b><br>{1}<hr><a href={2}>{3}</a>&nbsp&nbsp&nbsp<a href=close>{4}</a>";
			string msgtext=msg.msgtext;
			if(msgtext.Length>100)
			{
				msgtext=msgtext.Substring(0,100);
			}
			text=String.Format(text,HtmlText(msg.frommsg.nickname),HtmlText(msgtext),msg.frommsg.uin,ConfigParser.Instance.GetLangValue("[nt]reply"),ConfigParser.Instance.GetLangValue("[nt]close"));
			n.InitialDuration=10;
			n.Text=text;
			n.Icon=(System.Drawing.Icon)baloon_icon.Clone();
			n.ResponseSubmitted+=new ResponseSubmittedEventHandler(notify_ResponseSubmitted);
			n.BalloonChanged+=new BalloonChangedEventHandler(notify_BalloonChanged);
			n.Visible=true;
		}
		/// <summary>
		/// Ampersands are replaced first so the entities added afterwards are not escaped again:
		/// "a&lt;b" becomes "a&amp;lt;b", not "a&amp;amp;lt;b".
		/// </summary>
		private static string HtmlText(string s)
		{
			if(s==null)
			{
				return String.Empty;
			}
			return s.Replace("&","&amp;").Replace("<","&lt;").Replace(">","&gt;").Replace("\"","&quot;");
		}
		/// <summary>
		/// Looks up the localized name of a status by prefixing "[ST]" to its entry in
		/// Global.StatusString, indexed by the numeric status.
		/// </summary>
		private string GetStatusString(dalreNorProtocolStatus status)
		{
			return ConfigParser.Instance.GetLangValue("[ST]"+Global.StatusString[(int)status]);
		}

		/// <summary>
		/// States of the main window. FormStatus holds one of these, and most handlers first check
		/// it to decide whether to act and which controls the toolbar and layout use.
		/// </summary>
		public enum fenlerenInterfaceStatus
		{
			SplashScreen=0,
			Normal=1,
			AddContact=2,
			RenameContact=3,
			AddGroup=4,
			RenameGroup=5,
			About=6,
			Settings=7
		}
	}
}
