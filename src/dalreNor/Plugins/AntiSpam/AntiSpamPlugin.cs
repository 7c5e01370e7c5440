/*
 * Holds back the first message from a newly auto-added contact, sends that sender a challenge, and
 * then releases or discards the held message depending on the sender's next message. It hooks the
 * incoming stage of the shared notify queue, so it runs before receive handlers and can set
 * DropMessage to stop delivery. Held messages wait in a table keyed by sender uin until the sender
 * replies. The challenge texts and the on/off switch come from configuration, which Start reads
 * and StartConfig shows as editable items.
 */
using System;
using System.Collections.Generic;
using dalreNor.Core;
using System.Collections;
using dalreNor.Controls;

namespace dalreNor.Plugins.AntiSpam
{
    public class AntiSpamPlugin : dalreNorPlugin, dalreNorConfigControlPlugin
    {
        bool _enable_antispam = false;
        string _authrequest = "Please, type 'antispam' to pass through my anti-spam filter";
        string _authreply = "antispam";
        string _authpassed = "Thanks, your messages will be delivered.";
        string _authfail = "Spamers - must die! :)";
        /// <summary>
        /// Maps a sender uin to the one message held back from that sender. The entry is removed as
        /// soon as that sender's next message arrives, whatever it says.
        /// </summary>
        Hashtable _waitmessages = new Hashtable();

        public AntiSpamPlugin()
        {
        }

        public void Start()
        {
            Global.NotifyQueue.OnIncomingMessage += new dalreNorEvent(NotifyQueue_OnIncomingMessage);
            // Config is read after subscribing, and _enable_antispam starts false, so filtering
            // stays off until this read turns it on.
            ReadConfig();
            

        }

        public string Name()
        {
            return "AntiSpam 0.3";
        }

        public void Stop()
        {
            Global.NotifyQueue.OnIncomingMessage -= new dalreNorEvent(NotifyQueue_OnIncomingMessage);
        }

        public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl)
        {
            fenlerenViewTreeSettings_Section clist = new fenlerenViewTreeSettings_Section();
            clist.name = ConfigParser.Instance.GetLangValue("[plug.antispam]antispamtab");

            // Each text setting is a pair: an editable text box under the config key, then a label
            // whose caption comes from the language key. The checkbox value is the bool's
            // ToString, so it is "True" or "False".
            string[] ls = new string[]{
                ConfigParser.Instance.ConstructCItem(clist.name, "plug_antispam_authfail", "", 99, Controls.fenlerenView.fenlerenViewControlTypes.Textbox, _authfail),
                ConfigParser.Instance.ConstructCItem(clist.name, "", "[plug.antispam]authfail", 1, Controls.fenlerenView.fenlerenViewControlTypes.None, ""),
                ConfigParser.Instance.ConstructCItem(clist.name, "plug_antispam_authpassed", "", 99, Controls.fenlerenView.fenlerenViewControlTypes.Textbox, _authpassed),
                ConfigParser.Instance.ConstructCItem(clist.name, "", "[plug.antispam]authpassed", 1, Controls.fenlerenView.fenlerenViewControlTypes.None, ""),
                ConfigParser.Instance.ConstructCItem(clist.name, "plug_antispam_authreply", "", 99, Controls.fenlerenView.fenlerenViewControlTypes.Textbox, _authreply),
                ConfigParser.Instance.ConstructCItem(clist.name, "", "[plug.antispam]reply", 1, Controls.fenlerenView.fenlerenViewControlTypes.None, ""),
                ConfigParser.Instance.ConstructCItem(clist.name, "plug_antispam_authrequest", "", 99, Controls.fenlerenView.fenlerenViewControlTypes.Textbox, _authrequest),
                ConfigParser.Instance.ConstructCItem(clist.name, "", "[plug.antispam]request", 1, Controls.fenlerenView.fenlerenViewControlTypes.None, ""),
                ConfigParser.Instance.ConstructCItem(clist.name, "plug_antispam_enable", "[plug.antispam]enable", 10, Controls.fenlerenView.fenlerenViewControlTypes.Checkbox, _enable_antispam.ToString())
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
            _authrequest = ConfigParser.Instance.ReadConfigValue("plug_antispam_authrequest", _authrequest);
            _authreply = ConfigParser.Instance.ReadConfigValue("plug_antispam_authreply", _authreply);
            _authpassed = ConfigParser.Instance.ReadConfigValue("plug_antispam_authpassed", _authpassed);
            _authfail = ConfigParser.Instance.ReadConfigValue("plug_antispam_authfail", _authfail);
            _enable_antispam = ConfigParser.Instance.ReadBoolValue("plug_antispam_enable", false);
        }

        public void CloseConfig()
        {
            
        }


        void SendMessage(ContactItem to, string text)
        {
            dalreNorMessage msg = new dalreNorMessage();
            msg.DenyWriteToHistory = true;
            msg.DenyInterfaceShow = true;
            msg.direction = dalreNorMessageDirection.Outgoing;
            msg.tomsg = to;
            msg.msgtext = text;
            // Goes straight to onOutgoingMessage, so OnSendingMessage handlers and the empty-text
            // check are skipped. The two Deny flags keep the text out of history and the chat
            // window.
            Global.NotifyQueue.onOutgoingMessage(msg);

        }


        void NotifyQueue_OnIncomingMessage(object eventdata)
        {
            if (!_enable_antispam) return;
            dalreNorMessage msg = (dalreNorMessage)eventdata;

            if (msg.type == dalreNorMessageType.InfoReply) return;

            if (msg.frommsg.AutoAdded)
            {
                // Clearing AutoAdded first sends this sender's next message to the reply check
                // below instead of holding it again. A sender removed while a message was still held
                // is added again on its next message, which then takes the old one's place.
                msg.frommsg.AutoAdded = false;
                _waitmessages[msg.frommsg.uin] = msg;
                msg.DropMessage = true;

                SendMessage(msg.frommsg, _authrequest);
                return;
            }


            // Only senders with a held message are checked; everyone else's messages pass
            // unchanged.
            dalreNorMessage tmsg = (dalreNorMessage)_waitmessages[msg.frommsg.uin];
            if (tmsg == null) return;
            _waitmessages.Remove(msg.frommsg.uin);

            // This is a case-sensitive substring match, so with the default reply "ok antispam"
            // passes. On success the held message goes to the receive handlers from inside this
            // handler. It therefore reaches them before the reply, which is not dropped and
            // continues through the queue.
            if (msg.msgtext.IndexOf(_authreply) != -1)
            {
                SendMessage(msg.frommsg, _authpassed);

                Global.NotifyQueue.onReceiveMessage(tmsg);
            }
            else
            {
                // On failure the reply is dropped, the held message is discarded and the sender is
                // removed from the contact list.
                SendMessage(msg.frommsg, _authfail);
                msg.DropMessage = true;
                ConfigParser.Instance.cList.Remove(msg.frommsg.uin);
            }

        }

    }
}
