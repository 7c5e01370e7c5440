/*
 * Redials the device's network connection when a protocol reports a network error, then reconnects
 * that protocol once the dial succeeds. The error handler adds the protocol name to a list that
 * the connect callback reads and empties later, so after several errors each protocol is reconnected.
 * The connection to dial is matched by its description, which the user picks from a combobox built
 * from the device's destinations. An empty choice dials the default connection.
 */
using System;
using dalreNor.Core;
using OpenNETCF.Net;
using dalreNor.Controls;

namespace dalreNor.Plugins.Dialer
{
    public class DialerPlugin : dalreNorPlugin, dalreNorConfigControlPlugin
    {
        System.Collections.Generic.List<string> prots = new System.Collections.Generic.List<string>();

        string _connection = string.Empty;

        ConnectionManager man = new ConnectionManager();

        public DialerPlugin()
        {
            // Connection events are hooked once in the constructor, not in Start, so they stay
            // hooked across Stop and Start.
            man.OnConnectionFailed += new EventHandler(man_OnConnectionFailed);
            man.OnConnect += new EventHandler(man_OnConnect);
        }

        public void Start()
        {
            Global.NotifyQueue.OnNetworkError += new dalreNorEvent(NotifyQueue_OnNetworkError);
            ReadConfig();
        }

        public string Name()
        {
            return "Dialer";
        }

        public void Stop()
        {
            Global.NotifyQueue.OnNetworkError -= new dalreNorEvent(NotifyQueue_OnNetworkError);
        }
        void NotifyQueue_OnNetworkError(object eventdata)
        {
            dalreNorNetworkErrorMessage msg = (dalreNorNetworkErrorMessage)eventdata;

            if (msg.status == dalreNorNetworkStatus.NetworkError)
            {
                lock (prots) { if (!prots.Contains(msg.protocol)) prots.Add(msg.protocol); }

                if (_connection == string.Empty)
                {
                    man.Connect();
                }
                else
                {
                    DestinationInfoCollection coll = man.EnumDestinations();
                    // Every destination whose description equals the setting is dialed
                    // asynchronously. If none matches, nothing is dialed.
                    foreach (DestinationInfo di in coll)
                    {
                        if (di.description == _connection)
                        {
                            man.Connect(di.guid, false, ConnectionMode.Asynchronous);
                        }
                    }
                }
            }
        }

        void man_OnConnect(object sender, EventArgs e)
        {
            // Looks up each protocol by the name saved at its error. The null check covers a name
            // that has no installed protocol.
            string[] names;
            lock (prots) { names = prots.ToArray(); prots.Clear(); }
            foreach (string prot in names)
            {
                dalreNorProtocolPlugin proto = (dalreNorProtocolPlugin)Global.InstalledProtocols[prot];
                if (proto != null)
                {
                    proto.Connect();
                }
            }
        }

        void man_OnConnectionFailed(object sender, EventArgs e)
        {

        }

        public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl)
        {
            DestinationInfoCollection coll = man.EnumDestinations();

            string vllist = string.Empty;

            foreach (DestinationInfo di in coll)
            {
                // Joins the descriptions with '|': destinations A and B give "A|B", which becomes
                // the combobox's options after the current connection (the row's default).
                if (vllist != string.Empty) vllist += "|";
                vllist += di.description;

            }

            fenlerenViewTreeSettings_Section clist = new fenlerenViewTreeSettings_Section();
            clist.name = ConfigParser.Instance.GetLangValue("[plug.dialer]sectname");

            string[] ls = new string[]{
                ConfigParser.Instance.ConstructCItem(clist.name, "dialer_connection", "[plug.dialer]connection", 30, Controls.fenlerenView.fenlerenViewControlTypes.Combobox, _connection + "|" + vllist)
                
            };

            clist.value = ls;
            return clist;
        }

        public fenlerenViewTreeSettings_Section MinimalConfig()
        {
            return new fenlerenViewTreeSettings_Section();
        }

        public void ReadConfig()
        {
            // The stored description is later compared exactly with each destination's description
            // when an error arrives.
            _connection = ConfigParser.Instance.ReadConfigValue("dialer_connection", _connection);
        }

        public void CloseConfig()
        {
            
        }
    }
}
