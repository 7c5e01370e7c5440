/*
 * Connects an ICQ client object (ic) to the application's notification queue, configuration store,
 * toolbar and status menus. Start loads settings into ic on every call. On its first call it also
 * builds the status menus, subscribes to queue events, registers the plugin under "ICQ" and
 * forwards ic's own events back into the queue. Status changes coming back through the queue are
 * applied to menu check marks on the thread that owns this control's handle. Menu clicks drive
 * connecting, disconnecting, status, privacy and extended status, and the last two are saved to
 * ConfigParser. StartConfig and MinimalConfig describe the settings form, and ReadConfig reloads
 * ic after it is saved.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using dalreNor.Controls;
using fenlerenView = dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using Microsoft.WindowsCE.Forms;

namespace dalreNor.Plugins.icq
{
    /// <summary>
    /// Derives from Control only so that Invoke can be used to reach the UI thread. The two plugin
    /// interfaces are the contracts that the host calls through.
    /// </summary>
    public class IcqPlugin : Control, dalreNorProtocolPlugin, dalreNorConfigControlPlugin
    {
        private Hashtable controls = new Hashtable();
        /// <summary>
        /// The single client that every protocol call below delegates to. Its settings fields are
        /// overwritten each time ReadSettings runs.
        /// </summary>
        public icqClient ic = new icqClient();
        /// <summary>
        /// Context menu built by CreateIcqMenu. It stays null if Global.ConnectMenu was null on the
        /// first Start. On "MSP" it is created but left empty, because the items go into
        /// Global.ConnectMenu instead, so MenuInvoke then has nothing to loop over.
        /// </summary>
        private ContextMenu cm = null;
        /// <summary>
        /// Hands the status from CheckStatus to MenuInvoke, because EventHandler cannot carry it.
        /// It is written just before the Invoke call that reads it.
        /// </summary>
        private dalreNorProtocolStatus event_status;
        /// <summary>
        /// Keeps the one-time setup in Start from running twice. Without it, each event handler
        /// would be subscribed again and fire once per subscription, and "ICQ" would be added to
        /// InstalledProtocols a second time.
        /// </summary>
        private bool _first_init = true;
        /// <summary>
        /// The privacy and extended-status group items are kept so that their click handlers can
        /// clear the check marks of all sibling items.
        /// </summary>
        private GSMenuItem privacy_parent;
        private GSMenuItem xstatus_parent;

        public IcqPlugin()
        {
            // Invoke needs a window handle, which a control that is never shown does not get by itself.
            CreateHandle();
        }

        /// <summary>
        /// Settings are read on every call, but menus, subscriptions and registration happen only
        /// on the first call. A later Start therefore only refreshes ic's settings.
        /// </summary>
        public void Start()
        {
            ReadSettings();
            if (_first_init)
            {
                // The menu is built only when the host has a connect menu. Otherwise cm stays null
                // and MenuInvoke returns at once.
                if (Global.ConnectMenu != null)
                    CreateIcqMenu();
                Global.NotifyQueue.OnOutgoingMessage += new dalreNorEvent(NotifyQueue_OnOutgoingMessage);
                Global.NotifyQueue.OnAddContact += new dalreNorEvent(NotifyQueue_OnAddContact);
                Global.NotifyQueue.OnAfterInitPlugins += new dalreNorEvent(NotifyQueue_OnAfterInitPlugins);
                Global.NotifyQueue.OnNetworkError += new dalreNorEvent(NotifyQueue_OnNetworkError);
                Global.NotifyQueue.OnProtocolNotify += new dalreNorEvent(NotifyQueue_OnProtocolNotify);

                // The key must equal GetProtocolID, because queue handlers filter events by that
                // same "ICQ" string.
                Global.InstalledProtocols.Add("ICQ", this);

                // ic's events are relayed to the global queue, so the rest of the application
                // hears about ICQ only through NotifyQueue. This includes this plugin's own
                // OnProtocolNotify and OnNetworkError handlers.
                ic.OnProtocolNotify += new dalreNorEvent(ic_OnProtocolNotify);
                ic.OnNetworkError += new dalreNorEvent(ic_OnNetworkError);
                ic.OnContactChangeStatus += new dalreNorEvent(ic_OnContactChangeStatus);
                ic.OnIncomingMessage += new dalreNorEvent(ic_OnIncomingMessage);

                _first_init = false;
            }
        }

        /// <summary>
        /// Each of these four relays passes the event data on unchanged. Any filtering or casting
        /// is done by the queue's subscribers.
        /// </summary>
        void ic_OnIncomingMessage(object eventdata)
        {
            Global.NotifyQueue.onIncomingMessage(eventdata);
        }

        void ic_OnContactChangeStatus(object eventdata)
        {
            Global.NotifyQueue.onContactChangeStatus(eventdata);
        }

        void ic_OnNetworkError(object eventdata)
        {
            Global.NotifyQueue.onNetworkError(eventdata);
        }

        void ic_OnProtocolNotify(object eventdata)
        {
            Global.NotifyQueue.onProtocolNotify(eventdata);
        }

        /// <summary>
        /// Copies every stored setting into ic, using the given default when a key is absent.
        /// Missing icq_ka_interval yields "30", and Convert.ToInt32 turns that into 30.
        /// Convert.ToBoolean accepts "True"/"False" in any case but throws on any other text, and
        /// Convert.ToInt32 throws on non-numeric text. So a malformed stored value makes Start or
        /// ReadConfig fail. The server port and the proxy values stay strings.
        /// </summary>
        private void ReadSettings()
        {
            ic.loginUIN = ConfigParser.Instance.ReadConfigValue("icq_uin", "");
            ic.loginPass = ConfigParser.Instance.ReadConfigValue("icq_password", "");
            ic.loginServer = ConfigParser.Instance.ReadConfigValue("icq_server", "login.icq.com");
            ic.loginPort = ConfigParser.Instance.ReadConfigValue("icq_serverport", "5190");

            ic.settings_autoReconnect = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_autoreconnect", "True"));

            ic.settings_connectviaproxy = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_connectviaproxy", "False"));
            ic.settings_proxytype = ConfigParser.Instance.ReadConfigValue("icq_proxytype", "socks5");
            ic.settings_proxyaddress = ConfigParser.Instance.ReadConfigValue("icq_proxy_address", "");
            ic.settings_proxyport = ConfigParser.Instance.ReadConfigValue("icq_proxy_port", "");
            ic.settings_proxylogin = ConfigParser.Instance.ReadConfigValue("icq_proxy_login", "");
            ic.settings_proxypass = ConfigParser.Instance.ReadConfigValue("icq_proxy_password", "");

            ic.settings_disablesrvlist = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_disablesrvlist", "False"));
            ic.settings_SendKA = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_send_ka", "False"));
            ic.settings_KA_interval = Convert.ToInt32(ConfigParser.Instance.ReadConfigValue("icq_ka_interval", "30"));
            ic.settings_KA_Timeout = Convert.ToInt32(ConfigParser.Instance.ReadConfigValue("icq_ka_timeout", "180"));
            ic.settings_use_utf8_if_possible = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_use_utf8_if_possible", "True"));
            ic.settings_public_utf8_property = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_public_utf8_property", "True"));
            ic.use_md5_login = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_md5login", "True"));

            ic.status_showip = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_showip", "True"));
            ic.status_webaware = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_webaware", "True"));

            ic.typing_notify_support = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_typingnotify", "False"));

            // These two use the parser's typed readers, which take the defaults as an int and a
            // bool rather than as strings.
            ic.settings_connect_timeout = ConfigParser.Instance.ReadIntValue("icq_connect_timeout", 7);
            ic.settings_enable_connect_timeout = ConfigParser.Instance.ReadBoolValue("icq_enable_connect_timeout", true);

            // Default 1 matches the first privacy menu item, whose Code is 1. The cast does not
            // check that the stored number is a defined icqPrivacyStatus.
            ic.privacy_status = (icqPrivacyStatus)ConfigParser.Instance.ReadIntValue("icq_privacy_status", 1);

            // Default 0 matches the first extended-status item ("xsNone"), whose Code is 0.
            ic.xstatus = (icqXStatus)ConfigParser.Instance.ReadIntValue("icq_xstatus_value", 0);

            ic.settings_codepage = ConfigParser.Instance.settings_codepage;
        }

        /// <summary>
        /// Reacts only to "ICQ" notifications of type ChangeProtocolState. All other protocols and
        /// notification kinds return early.
        /// </summary>
        private void NotifyQueue_OnProtocolNotify(object eventdata)
        {
            dalreNorProtocolStatusMessage ev = (dalreNorProtocolStatusMessage)eventdata;
            if (ev.protocol != this.GetProtocolID())
                return;

            if (ev.status != dalreNorProtocolState.ChangeProtocolState)
                return;

            // ev.data is expected to hold an dalreNorProtocolStatus when the state is
            // ChangeProtocolState; any other payload throws on the cast.
            this.CheckStatus((dalreNorProtocolStatus)ev.data);
        }

        /// <summary>
        /// Treats any network error reported for "ICQ" as a drop to Offline, so the menu check
        /// moves to the Offline item.
        /// </summary>
        private void NotifyQueue_OnNetworkError(object eventdata)
        {
            dalreNorNetworkErrorMessage ev = (dalreNorNetworkErrorMessage)eventdata;
            if (ev.protocol != this.GetProtocolID())
                return;

            this.CheckStatus(dalreNorProtocolStatus.Offline);
        }

        /// <summary>
        /// Invoke runs MenuInvoke on the thread that created this control's handle and waits until
        /// it finishes, whichever thread raised the queue event. When called from that same thread,
        /// as after menuStatus_Click's notification, it runs directly.
        /// </summary>
        private void CheckStatus(dalreNorProtocolStatus status)
        {
            event_status = status;
            this.Invoke(new EventHandler(MenuInvoke));
        }

        private void MenuInvoke(object sender, EventArgs args)
        {
            // Only leaf items are compared with the new status; parent items such as the privacy,
            // extended-status and short-menu group entries have children and keep their own check
            // state. With no connect menu at start the menu was never built, and there is nothing
            // to check.
            if (cm == null)
                return;
            // Only cm's top-level items are visited. Every top-level leaf is unchecked except the
            // one whose SCode equals the new status. For example, a change to Away checks Away and
            // clears Online and Offline. Items under a group, such as Eating in the short menu's
            // submenu, are not reached and keep their previous check state.
            foreach (GSMenuItem i in cm.MenuItems)
            {
                if (i.MenuItems.Count <= 0)
                    i.Checked = (i.SCode == event_status);
            }
        }

        /// <summary>
        /// Runs once the host has initialised all plugins, so auto-connect starts only after the
        /// other subscribers exist. It is off unless icq_autoconnect is stored as true.
        /// </summary>
        private void NotifyQueue_OnAfterInitPlugins(object eventdata)
        {
            if (ConfigParser.Instance.ReadBoolValue("icq_autoconnect", false))
                ic.Connect();
        }

        public string Name()
        {
            return "Icq protocol (c) galrevo";
        }

        /// <summary>
        /// Stop always disconnects with normal set to true, whatever the connection state.
        /// </summary>
        public void Stop()
        {
            ic.SrvDisconnect(true);
        }

        public bool Connected()
        {
            return ic.isOnline;
        }

        /// <summary>
        /// Skips the connect call when ic already reports being online, so a second Connect from
        /// the host does not start another login.
        /// </summary>
        public void Connect()
        {
            if (!ic.isOnline)
                ic.Connect();
        }

        public void SrvDisconnect(bool normal)
        {
            ic.SrvDisconnect(normal);
        }

        /// <summary>
        /// RequestInfo through RemoveContact pass their arguments straight to ic. RequestAuth maps
        /// to ic.SendAuthRequest.
        /// </summary>
        public void RequestInfo(ContactItem ci)
        {
            ic.RequestInfo(ci);
        }

        public void RequestAuth(ContactItem ci, string reason)
        {
            ic.SendAuthRequest(ci, reason);
        }

        public void SendAuthReply(ContactItem ci, string reason, bool val)
        {
            ic.SendAuthReply(ci, reason, val);
        }

        /// <summary>
        /// This ID is also written as a literal "ICQ" in Start, menuStatus_Click and
        /// NotifyQueue_OnOutgoingMessage, and all of them must stay equal for filtering to match.
        /// </summary>
        public string GetProtocolID()
        {
            return "ICQ";
        }

        public void SaveContact(ContactItem ci)
        {
            ic.SaveContact(ci);
        }

        public void RemoveContact(ContactItem ci)
        {
            ic.RemoveContact(ci);
        }

        /// <summary>
        /// Builds the full settings section as one string per field through ConstructCItem. Each
        /// call pairs a localized section caption with the config key that ReadSettings reads and a
        /// language key for the label. Current values come from ic, so the form shows what was last
        /// loaded. The extended-status and auto-away messages are not held by ic and are read
        /// directly from ConfigParser.
        /// </summary>
        public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl)
        {
            fenlerenViewTreeSettings_Section ret = new fenlerenViewTreeSettings_Section();
            string sect_user = ConfigParser.Instance.GetLangValue("[plug.icq]usersect");
            string sect_proto = ConfigParser.Instance.GetLangValue("[plug.icq]protsect");
            string sect_ka = ConfigParser.Instance.GetLangValue("[plug.icq]kasect");
            string sect_net = ConfigParser.Instance.GetLangValue("[plug.icq]netsect");
            string sect_xstatus = ConfigParser.Instance.GetLangValue("[plug.icq]automsg");

            // The section name is looked up as a language value, like the field labels.
            ret.name = ConfigParser.Instance.GetLangValue("ICQ");
            ret.value = new string[]{
                ConfigParser.Instance.ConstructCItem(sect_user, "icq_password", "[plug.icq]loginpass", 30, fenlerenView.fenlerenViewControlTypes.PasswordText, this.ic.loginPass),
                ConfigParser.Instance.ConstructCItem(sect_user, "icq_uin", "[plug.icq]loginuin", 30, fenlerenView.fenlerenViewControlTypes.Textbox, this.ic.loginUIN),
                ConfigParser.Instance.ConstructCItem(sect_proto, "icq_disablesrvlist", "[plug.icq]disablesrvlist", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, this.ic.settings_disablesrvlist.ToString()),
                ConfigParser.Instance.ConstructCItem(sect_proto, "icq_md5login", "[plug.icq]md5login", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, this.ic.use_md5_login.ToString()),
                ConfigParser.Instance.ConstructCItem(sect_proto, "icq_typingnotify", "[plug.icq]typingnotify", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, this.ic.typing_notify_support.ToString()),
                ConfigParser.Instance.ConstructCItem(sect_proto, "icq_use_utf8_if_possible", "[plug.icq]use_utf8", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, this.ic.settings_use_utf8_if_possible.ToString()),
                ConfigParser.Instance.ConstructCItem(sect_proto, "icq_public_utf8_property", "[plug.icq]public_utf8", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, this.ic.settings_public_utf8_property.ToString()),
                ConfigParser.Instance.ConstructCItem(sect_proto, "icq_autoconnect", "[plug.icq]autoconnect", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, "False"),
                ConfigParser.Instance.ConstructCItem(sect_ka, "icq_ka_timeout", "[plug.icq]ka_timeout", 30, fenlerenView.fenlerenViewControlTypes.Textbox, this.ic.settings_KA_Timeout.ToString()),
                ConfigParser.Instance.ConstructCItem(sect_ka, "icq_ka_interval", "[plug.icq]ka_interval", 30, fenlerenView.fenlerenViewControlTypes.Textbox, this.ic.settings_KA_interval.ToString()),
                ConfigParser.Instance.ConstructCItem(sect_ka, "icq_send_ka", "[plug.icq]sendka", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, this.ic.settings_SendKA.ToString()),
                ConfigParser.Instance.ConstructCItem(sect_net, "icq_connect_timeout", "[plug.icq]icq_connect_timeout", 30, fenlerenView.fenlerenViewControlTypes.Textbox, this.ic.settings_connect_timeout.ToString()),
                ConfigParser.Instance.ConstructCItem(sect_net, "icq_enable_connect_timeout", "[plug.icq]icq_enable_connect_timeout", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, this.ic.settings_enable_connect_timeout.ToString()),
                ConfigParser.Instance.ConstructCItem(sect_net, "icq_proxy_password", "[plug.icq]settings_proxy_password", 30, fenlerenView.fenlerenViewControlTypes.PasswordText, this.ic.settings_proxypass.ToString()),
                ConfigParser.Instance.ConstructCItem(sect_net, "icq_proxy_login", "[plug.icq]settings_proxy_login", 30, fenlerenView.fenlerenViewControlTypes.Textbox, this.ic.settings_proxylogin.ToString()),
                ConfigParser.Instance.ConstructCItem(sect_net, "icq_proxy_port", "[plug.icq]settings_proxy_port", 30, fenlerenView.fenlerenViewControlTypes.Textbox, this.ic.settings_proxyport.ToString()),
                ConfigParser.Instance.ConstructCItem(sect_net, "icq_proxy_address", "[plug.icq]settings_proxy_address", 30, fenlerenView.fenlerenViewControlTypes.Textbox, this.ic.settings_proxyaddress.ToString()),
                ConfigParser.Instance.ConstructCItem(sect_net, "icq_proxytype", "[plug.icq]proxytype", 30, fenlerenView.fenlerenViewControlTypes.Combobox, "socks5|socks5|http"),
                ConfigParser.Instance.ConstructCItem(sect_net, "icq_connectviaproxy", "[plug.icq]connectviaproxy", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, this.ic.settings_connectviaproxy.ToString()),
                ConfigParser.Instance.ConstructCItem(sect_net, "icq_serverport", "[plug.icq]loginport", 30, fenlerenView.fenlerenViewControlTypes.Textbox, this.ic.loginPort.ToString()),
                ConfigParser.Instance.ConstructCItem(sect_net, "icq_server", "[plug.icq]loginserver", 30, fenlerenView.fenlerenViewControlTypes.Textbox, this.ic.loginServer.ToString()),
                ConfigParser.Instance.ConstructCItem(sect_xstatus, "icq_xstatus_message", "[plug.icq]icq_xstatus_message", 70, fenlerenView.fenlerenViewControlTypes.Textbox, ConfigParser.Instance.ReadConfigValue("icq_xstatus_message", "")),
                ConfigParser.Instance.ConstructCItem(sect_xstatus, "icq_automessage_away", "[ST]AWAY", 70, fenlerenView.fenlerenViewControlTypes.Textbox, ConfigParser.Instance.ReadConfigValue("icq_automessage_away", "")),
                ConfigParser.Instance.ConstructCItem(sect_xstatus, "icq_automessage_occupied", "[ST]OCCUPIED", 70, fenlerenView.fenlerenViewControlTypes.Textbox, ConfigParser.Instance.ReadConfigValue("icq_automessage_occupied", "")),
                ConfigParser.Instance.ConstructCItem(sect_xstatus, "icq_automessage_dnd", "[ST]DND", 70, fenlerenView.fenlerenViewControlTypes.Textbox, ConfigParser.Instance.ReadConfigValue("icq_automessage_dnd", "")),
                ConfigParser.Instance.ConstructCItem(sect_xstatus, "icq_automessage_freeforchat", "[ST]FREEFORCHAT", 70, fenlerenView.fenlerenViewControlTypes.Textbox, ConfigParser.Instance.ReadConfigValue("icq_automessage_freeforchat", "")),
                ConfigParser.Instance.ConstructCItem(sect_xstatus, "icq_automessage_na", "[ST]NA", 70, fenlerenView.fenlerenViewControlTypes.Textbox, ConfigParser.Instance.ReadConfigValue("icq_automessage_na", ""))
            };

            return ret;
        }


        /// <summary>
        /// A reduced form with only the UIN and password fields. It uses the same keys and values
        /// as the matching entries in StartConfig, so either form saves to the same settings.
        /// </summary>
        public fenlerenViewTreeSettings_Section MinimalConfig()
        {
            fenlerenViewTreeSettings_Section ret = new fenlerenViewTreeSettings_Section();
            string sect_user = ConfigParser.Instance.GetLangValue("[plug.icq]usersect");

            ret.name = ConfigParser.Instance.GetLangValue("ICQ");
            ret.value = new string[]{
                ConfigParser.Instance.ConstructCItem(sect_user, "icq_password", "[plug.icq]loginpass", 30, fenlerenView.fenlerenViewControlTypes.PasswordText, this.ic.loginPass),
                ConfigParser.Instance.ConstructCItem(sect_user, "icq_uin", "[plug.icq]loginuin", 30, fenlerenView.fenlerenViewControlTypes.Textbox, this.ic.loginUIN)};
            return ret;
        }

        /// <summary>
        /// Only reloads ic's fields after the host saves the form. It does not rebuild the menus or
        /// reconnect.
        /// </summary>
        public void ReadConfig()
        {
            ReadSettings();
        }

        public void CloseConfig()
        {
        }

        /// <summary>
        /// The short-menu flag is compared with the exact string "True". Any other stored text,
        /// including "true", selects the full menu, unlike the Convert.ToBoolean parsing used in
        /// ReadSettings.
        /// </summary>
        private void CreateIcqMenu()
        {
            bool iscfg_short_menu = (ConfigParser.Instance.ReadConfigValue("icq_short_menu", "True") == "True");
            cm = new System.Windows.Forms.ContextMenu();

            // Except on "MSP", the menu is shown as the drop-down of a protocol-state toolbar
            // button. Its image is looked up under "ST_ICQ_OFFLINE", since the plugin starts
            // disconnected.
            if (Global.RunningDevice != "MSP")
            {
                gsToolBarButton bt = new gsToolBarButton();
                bt.ButtonType = dalreNorToolBarButtonType.ProtocolState;
                bt.SectionName = "protocols";
                bt.FunctionName = this.GetProtocolID();
                bt.ImageIndex = Global.Images["ST_" + this.GetProtocolID() + "_OFFLINE"];
                bt.DropDownMenu = cm;
                // Inserted at index 0 so this protocol's button is the first one on the main
                // toolbar.
                // Mono's Insert leaves the button without its toolbar, so it is not laid out; Add
                // attaches it and Remove keeps that.
                Global.MainToolBar.Buttons.Add(bt);
                Global.MainToolBar.Buttons.Remove(bt);
                Global.MainToolBar.Buttons.Insert(0, bt);
            }

            // item_count is passed through each builder as the next key suffix for
            // Global.ConnectMenu. With the short menu, the seven statuses get "ICQ0" to "ICQ6" and
            // the submenu parent gets "ICQ7", so 8 is returned. The privacy parent then takes
            // "ICQ8" and the extended-status parent "ICQ9". With the full menu, the privacy parent
            // is "ICQ13" and the extended-status parent is "ICQ14". Only top-level entries are
            // counted, never submenu children.
            int item_count = 0;

            if (iscfg_short_menu)
                item_count = this.CreateShortStatusMenu();
            else
                item_count = this.CreateFullStatusesMenu();

            item_count = this.CreatePrivacyMenu(item_count);
            item_count = this.CreateXStatusMenu(item_count);
        }

        /// <summary>
        /// Builds the seven common statuses as top-level items and puts six more under one group
        /// item. Captions and codes are paired by index in parallel arrays, so both arrays must
        /// keep the same length and order. Offline starts checked because the plugin starts
        /// disconnected. Returns the number of top-level entries added, which is 8.
        /// </summary>
        private int CreateShortStatusMenu()
        {
            string[] ss = new string[]{
                ConfigParser.Instance.GetLangValue("[ST]ONLINE"),
                ConfigParser.Instance.GetLangValue("[ST]AWAY"),
                ConfigParser.Instance.GetLangValue("[ST]NA"),
                ConfigParser.Instance.GetLangValue("[ST]OCCUPIED"),
                ConfigParser.Instance.GetLangValue("[ST]DND"),
                ConfigParser.Instance.GetLangValue("[ST]INVISIBLE"),
                ConfigParser.Instance.GetLangValue("[ST]OFFLINE")};

            dalreNorProtocolStatus[] codes = new dalreNorProtocolStatus[]{
                dalreNorProtocolStatus.Online,
                dalreNorProtocolStatus.Away,
                dalreNorProtocolStatus.NA,
                dalreNorProtocolStatus.Occupied,
                dalreNorProtocolStatus.DND,
                dalreNorProtocolStatus.Invisible,
                dalreNorProtocolStatus.Offline};

            GSMenuItem mn;
            int item_count = 0;

            // Each item's SCode is what menuStatus_Click acts on and what MenuInvoke compares
            // against.
            for (int i = 0; i < ss.Length; i++)
            {
                mn = new GSMenuItem();
                mn.Text = ss[i];
                mn.SCode = codes[i];
                mn.Click += new EventHandler(menuStatus_Click);
                if (mn.SCode == dalreNorProtocolStatus.Offline)
                    mn.Checked = true;
                
                if (Global.RunningDevice == "MSP")
                    Global.ConnectMenu.Add(this.GetProtocolID() + item_count.ToString(), mn);
                else
                    cm.MenuItems.Add(mn);
                item_count++;
            }

            // This group item has children, so MenuInvoke leaves its check state alone. On "MSP"
            // it is added to ConnectMenu like the leaf items.
            GSMenuItem parent = new GSMenuItem();
            parent.Text = ConfigParser.Instance.GetLangValue("[plug.icq]short_menu_capt");

            if (Global.RunningDevice == "MSP")
                Global.ConnectMenu.Add(this.GetProtocolID() + item_count.ToString(), parent);
            else
                cm.MenuItems.Add(parent);
            item_count++;
            
            ss = new string[]{
                ConfigParser.Instance.GetLangValue("[ST]FREEFORCHAT"),
                ConfigParser.Instance.GetLangValue("[ST]EATING"),
                ConfigParser.Instance.GetLangValue("[ST]EVIL"),
                ConfigParser.Instance.GetLangValue("[ST]DEPRESSION"),
                ConfigParser.Instance.GetLangValue("[ST]HOUSE"),
                ConfigParser.Instance.GetLangValue("[ST]WORKING")
            };

            codes = new dalreNorProtocolStatus[]{
                dalreNorProtocolStatus.FreeForChat,
                dalreNorProtocolStatus.Eating,
                dalreNorProtocolStatus.Evil,
                dalreNorProtocolStatus.Depression,
                dalreNorProtocolStatus.House,
                dalreNorProtocolStatus.Working
            };

            for (int i = 0; i < ss.Length; i++)
            {
                mn = new GSMenuItem();
                mn.Text = ss[i];
                mn.SCode = codes[i];
                mn.Click += new EventHandler(menuStatus_Click);
                if (mn.SCode == dalreNorProtocolStatus.Offline)
                    mn.Checked = true;
                // Submenu children are attached to the group item on every device, so they never
                // get their own ConnectMenu key.
                parent.MenuItems.Add(mn);
            }

            return item_count;
        }

        /// <summary>
        /// Puts all thirteen statuses at top level, so MenuInvoke can check any of them. The
        /// parallel arrays are paired by index as in the short menu, and the method returns 13.
        /// </summary>
        private int CreateFullStatusesMenu()
        {
            string[] ss = new string[]{
                ConfigParser.Instance.GetLangValue("[ST]ONLINE"),
                ConfigParser.Instance.GetLangValue("[ST]AWAY"),
                ConfigParser.Instance.GetLangValue("[ST]NA"),
                ConfigParser.Instance.GetLangValue("[ST]OCCUPIED"),
                ConfigParser.Instance.GetLangValue("[ST]DND"),
                ConfigParser.Instance.GetLangValue("[ST]INVISIBLE"),
                ConfigParser.Instance.GetLangValue("[ST]FREEFORCHAT"),
                ConfigParser.Instance.GetLangValue("[ST]EATING"),
                ConfigParser.Instance.GetLangValue("[ST]EVIL"),
                ConfigParser.Instance.GetLangValue("[ST]DEPRESSION"),
                ConfigParser.Instance.GetLangValue("[ST]HOUSE"),
                ConfigParser.Instance.GetLangValue("[ST]WORKING"),
                ConfigParser.Instance.GetLangValue("[ST]OFFLINE")};

            dalreNorProtocolStatus[] codes = new dalreNorProtocolStatus[]{
                dalreNorProtocolStatus.Online,
                dalreNorProtocolStatus.Away,
                dalreNorProtocolStatus.NA,
                dalreNorProtocolStatus.Occupied,
                dalreNorProtocolStatus.DND,
                dalreNorProtocolStatus.Invisible,
                dalreNorProtocolStatus.FreeForChat,
                dalreNorProtocolStatus.Eating,
                dalreNorProtocolStatus.Evil,
                dalreNorProtocolStatus.Depression,
                dalreNorProtocolStatus.House,
                dalreNorProtocolStatus.Working,
                dalreNorProtocolStatus.Offline};

            GSMenuItem mn;
            int item_count = 0;

            for (int i = 0; i < ss.Length; i++)
            {
                mn = new GSMenuItem();
                mn.Text = ss[i];
                mn.SCode = codes[i];
                mn.Click += new EventHandler(menuStatus_Click);
                if (mn.SCode == dalreNorProtocolStatus.Offline)
                    mn.Checked = true;
                if (Global.RunningDevice == "MSP")
                    Global.ConnectMenu.Add(this.GetProtocolID() + item_count.ToString(), mn);
                else
                    cm.MenuItems.Add(mn);
                item_count++;
            }

            return item_count;
        }

        /// <summary>
        /// Adds a group item with five privacy choices under it and returns item_count plus one,
        /// since only the group takes a top-level slot. The choice equal to ic.privacy_status
        /// starts checked. A stored value outside 1 to 5 leaves none checked.
        /// </summary>
        private int CreatePrivacyMenu(int item_count)
        {
            GSMenuItem mn;
            GSMenuItem parent = new GSMenuItem();
            parent.Text = ConfigParser.Instance.GetLangValue("[plug.icq]privacy");

            if (Global.RunningDevice == "MSP")
                Global.ConnectMenu.Add(this.GetProtocolID() + item_count.ToString(), parent);
            else
                cm.MenuItems.Add(parent);
            item_count++;

            string[] priv_captions = new string[]{
                ConfigParser.Instance.GetLangValue("[plug.icq]privacy1"),
                ConfigParser.Instance.GetLangValue("[plug.icq]privacy2"),
                ConfigParser.Instance.GetLangValue("[plug.icq]privacy3"),
                ConfigParser.Instance.GetLangValue("[plug.icq]privacy4"),
                ConfigParser.Instance.GetLangValue("[plug.icq]privacy5")};

            for (int i = 0; i < priv_captions.Length; i++)
            {
                mn = new GSMenuItem();
                mn.Text = priv_captions[i];
                // Codes start at 1, so caption index 0 is code 1. This is the same numbering that
                // ReadSettings' default and menuPrivacyStatus_Click's cast rely on.
                mn.Code = i + 1;
                if (mn.Code == (int)ic.privacy_status)
                    mn.Checked = true;

                mn.Click += new EventHandler(menuPrivacyStatus_Click);
                parent.MenuItems.Add(mn);
            }
            this.privacy_parent = parent;

            return item_count;
        }

        /// <summary>
        /// Adds a group item with 35 extended-status choices coded 0 to 34. The choice equal to
        /// ic.xstatus starts checked. Each Code is cast to icqXStatus on click, so the caption at
        /// index i stands for the icqXStatus whose numeric value is i. Reordering the array changes
        /// what is sent.
        /// </summary>
        private int CreateXStatusMenu(int item_count)
        {
            GSMenuItem mn;
            GSMenuItem parent = new GSMenuItem();
            parent.Text = ConfigParser.Instance.GetLangValue("[plug.icq]xstatus");
            
            if (Global.RunningDevice == "MSP")
                Global.ConnectMenu.Add(this.GetProtocolID() + item_count.ToString(), parent);
            else
                cm.MenuItems.Add(parent);
            item_count++;

            string[] xstat_captions = new string[]{
                ConfigParser.Instance.GetLangValue("[plug.icq]xsNone"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsAngry"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsDuck"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsTired"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsParty"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsBeer"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsThinking"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsEating"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsTV"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsFriends"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsvCoffee"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsMusic"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsBusiness"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsCamera"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsFunny"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsPhone"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsGames"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsCollege"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsShopping"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsSick"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsSleeping"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsSurfing"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsInternet"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsEngineering"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsTyping"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsBarbecue"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsPPC"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsMobile"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsMan"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsWC"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsSmoking"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsSex"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsQuest"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsGeometry"),
                ConfigParser.Instance.GetLangValue("[plug.icq]xsLove")};

            for (int i = 0; i < xstat_captions.Length; i++)
            {
                mn = new GSMenuItem();
                mn.Text = xstat_captions[i];
                mn.Code = i;
                if (mn.Code == (int)ic.xstatus)
                    mn.Checked = true;

                mn.Click += new EventHandler(menuxStatus_Click);
                parent.MenuItems.Add(mn);
            }
            this.xstatus_parent = parent;

            return item_count;
        }

        /// <summary>
        /// Works like a radio group: every sibling is unchecked, the clicked item is checked, the
        /// value is passed to ic and then saved as a decimal string. That way ReadSettings restores
        /// it on the next start.
        /// </summary>
        private void menuxStatus_Click(object sender, EventArgs e)
        {
            GSMenuItem mn = (GSMenuItem)sender;
            foreach (MenuItem i in this.xstatus_parent.MenuItems)
            {
                i.Checked = false;
            }

            mn.Checked = true;
            this.ic.Set_xStatus((icqXStatus)mn.Code);
            ConfigParser.Instance["icq_xstatus_value"] = mn.Code.ToString();
        }

        /// <summary>
        /// The field is assigned before SendPrivacyStatus, which takes no argument. The choice is
        /// then saved so that ReadSettings and CreatePrivacyMenu restore and check it next time.
        /// </summary>
        private void menuPrivacyStatus_Click(object sender, EventArgs e)
        {
            GSMenuItem mn = (GSMenuItem)sender;
            foreach (MenuItem i in this.privacy_parent.MenuItems)
            {
                i.Checked = false;
            }

            mn.Checked = true;
            this.ic.privacy_status = (icqPrivacyStatus)mn.Code;
            this.ic.SendPrivacyStatus();
            ConfigParser.Instance["icq_privacy_status"] = mn.Code.ToString();
        }

        /// <summary>
        /// Handles three cases. Offline disconnects and posts an Offline ChangeProtocolState
        /// notification, which comes back through NotifyQueue_OnProtocolNotify to move the check
        /// mark. Any other status while offline starts a connection. A non-Online choice is stored
        /// in settings_autostatus_set with settings_changestatus set, and Online clears that flag.
        /// While online, the status is sent directly. Check marks are not touched here and follow
        /// the notifications.
        /// </summary>
        private void menuStatus_Click(object sender, EventArgs e)
        {
            GSMenuItem mn = (GSMenuItem)sender;
            if (mn.SCode == dalreNorProtocolStatus.Offline)
            {
                ic.SrvDisconnect(true);

                dalreNorProtocolStatusMessage ev = new dalreNorProtocolStatusMessage();
                ev.status = dalreNorProtocolState.ChangeProtocolState;
                ev.data = dalreNorProtocolStatus.Offline;
                ev.protocol = "ICQ";

                Global.NotifyQueue.onProtocolNotify(ev);
            }
            else
                if (!ic.isOnline)
                {
                    ic.Connect();
                    if (mn.SCode != dalreNorProtocolStatus.Online)
                    {
                        this.ic.settings_autostatus_set = mn.SCode;
                        this.ic.settings_changestatus = true;
                    }
                    else
                        this.ic.settings_changestatus = false;
                }
                else
                {
                    ic.SendStatus(mn.SCode);
                }
        }

        /// <summary>
        /// Sends only messages addressed to an "ICQ" contact and not flagged with DenyProtocolSend.
        /// networktext is used unless it is the empty string, in which case msgtext is sent. The
        /// UTF-8 flag is true only when the contact supports Unicode and icq_use_utf8_if_possible
        /// is enabled. The non-short-circuit &amp; gives the same result as &amp;&amp; here.
        /// </summary>
        private void NotifyQueue_OnOutgoingMessage(object eventdata)
        {
            dalreNorMessage msg = (dalreNorMessage)eventdata;
            if (msg.tomsg.pID != "ICQ")
                return;
            if (msg.DenyProtocolSend == true)
                return;
            string text_msg = msg.networktext == "" ? msg.msgtext : msg.networktext;
            ic.SendMessage(msg.tomsg.uin, text_msg, (msg.tomsg.ClientSupportUnicode & ic.settings_use_utf8_if_possible));
        }

        /// <summary>
        /// Of the new contact, only its uin is passed to ic, and only when its protocol ID is
        /// "ICQ".
        /// </summary>
        private void NotifyQueue_OnAddContact(object eventdata)
        {
            ContactItem ci = (ContactItem)eventdata;
            if (ci.pID == this.GetProtocolID())
                ic.SendAddedcontact(ci.uin);
        }
    }
}
