/*
 * Keeps a per-contact message history. Once started, it logs chat messages to a text file and an
 * index file per contact, and when a contact dialog is created it replays that contact's latest
 * records into the dialog as silent history messages. Start and ReadConfig read three settings,
 * StartConfig offers the same keys in the settings view, and Stop detaches the three handlers that
 * Start attached. Replayed messages carry DenyWriteToHistory, which both logging handlers check,
 * so replay does not write them again.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;
using dalreNor.common;
using dalreNor.Core;
using dalreNor.Controls;
using fenlerenView = dalreNor.Controls.fenlerenView;

namespace dalreNor.Plugins.History
{
    public class HistoryPlugin : dalreNor.Core.dalreNorPlugin, dalreNor.Core.dalreNorConfigControlPlugin
    {
        /// <summary>
        /// Number of latest records to replay. The initial values of these three fields are the
        /// fallbacks when the config lacks a key.
        /// </summary>
        private int _msgcount = 10;
        /// <summary>
        /// _load gates replay; _write gates file writing, while the log line in LogMess is written
        /// either way.
        /// </summary>
        private bool _load = true;
        private bool _write = true;

        public HistoryPlugin()
        {                
        }

        #region dalreNorPlugin Members

        public void Start()
        {
            Global.NotifyQueue.OnCreateContactDialog += new dalreNorEvent(NotifyQueue_OnAfterCreateContactDialog);
            Global.NotifyQueue.OnReceiveMessage += new dalreNorEvent(NotifyQueue_OnReceiveMessage);
            Global.NotifyQueue.OnOutgoingMessage += new dalreNorEvent(NotifyQueue_OnOutgoingMessage);

            _load = dalreNor.Core.ConfigParser.Instance.ReadBoolValue("history_loadlastmsg", _load);
            _write = dalreNor.Core.ConfigParser.Instance.ReadBoolValue("history_writehistory", _write);
            _msgcount = dalreNor.Core.ConfigParser.Instance.ReadIntValue("history_loadlastmsgcount", _msgcount);
        }

        public void Stop()
        {        
            // Removing freshly built delegates works because delegates with the same target and
            // method compare equal.
            Global.NotifyQueue.OnCreateContactDialog -= new dalreNorEvent(NotifyQueue_OnAfterCreateContactDialog);
            Global.NotifyQueue.OnReceiveMessage -= new dalreNorEvent(NotifyQueue_OnReceiveMessage);
            Global.NotifyQueue.OnOutgoingMessage -= new dalreNorEvent(NotifyQueue_OnOutgoingMessage);
        }

        public string Name()
        {
            return "History save/load rev. 23.11.2006";
        }

        #endregion

        #region Events handlers

        /// <summary>
        /// Replays the tail of the contact's history: with 25 records and _msgcount 10, records 15
        /// to 24 are sent, and with 4 records all of them are. Each record is split at its earliest
        /// '&lt;' or '&gt;', with the time before it and the message after it. '&gt;' marks an
        /// outgoing record, sent from a contact named by the interface_logname setting; records
        /// with neither character are skipped.
        /// </summary>
        private void NotifyQueue_OnAfterCreateContactDialog(object eventdata)
        {
            if (!_load)
                return;

            ContactItem ci = (ContactItem)eventdata;            
            History uh = new History(ci.uin);
            // Если мы когда-либо общались с этим контактом:
            ContactItem tempci = new ContactItem();
            tempci.nickname = ConfigParser.Instance.ReadConfigValue("interface_logname", "You");
            tempci.iface = ci.iface;
            int histcount = uh.Count;
            int mcount = _msgcount;
            if (histcount < mcount)
                mcount = 0;
            else
                mcount = histcount - mcount;
            for(int i = mcount; i < histcount; i++)
            {
                dalreNorMessage msg = new dalreNorMessage();
                msg.direction = dalreNorMessageDirection.HistIncoming;
                msg.frommsg = ci;
                msg.tomsg = ci;
                string s = uh[i];
                int ltpos = s.IndexOf('<');
                int gtpos = s.IndexOf('>');
                // The earliest bracket wins because LogMess writes the marker right after the
                // timestamp.
                if ((ltpos != -1) || (gtpos != -1))
                {
                    int pos = -1;
                    if ((ltpos == -1) || (gtpos == -1))
                    {
                        pos = (gtpos == -1) ? ltpos : gtpos;
                    }
                    else
                    {
                        pos = ltpos < gtpos ? ltpos : gtpos;
                    }
                    if (pos != -1)
                    {
                        msg.msgtime = s.Substring(0, pos);
                        msg.msgtext = s.Substring(pos + 1, s.Length - pos - 1);
                        bool outgoing = s[pos] == '>';
                        // DenyWriteToHistory makes this plugin's handlers skip the message, so
                        // replay does not append it to the files again.
                        msg.DenyProtocolSend = true;
                        msg.DenyWriteToHistory = true;
                        msg.InterfaceNotification = dalreNorMessageNotificationType.Silent;
                        if (outgoing)
                        {
                            msg.direction = dalreNorMessageDirection.HistOutgoing;
                            msg.frommsg = tempci;
                            Global.NotifyQueue.onOutgoingMessage(msg);
                        }
                        else
                        {
                            Global.NotifyQueue.onReceiveMessage(msg);
                        }
                    }
                }
            }

            uh.CloseHistory();
        }

        private void NotifyQueue_OnReceiveMessage(object eventdata)
        {
            dalreNorMessage msg = (dalreNorMessage)eventdata;
            if (msg.DenyWriteToHistory)
                return;
            // Only messages of type Message are logged as incoming; the outgoing handler has no
            // such check.
            if (msg.type != dalreNorMessageType.Message)
                return;
            LogMess(true, msg.frommsg, msg.msgtext);            
        }

        private void NotifyQueue_OnOutgoingMessage(object eventdata)
        {
            dalreNorMessage msg = (dalreNorMessage)eventdata;
            if (msg.DenyWriteToHistory)
                return;
            LogMess(false, msg.tomsg, msg.msgtext);
        }

        #endregion

        #region private functions

        /// <summary>
        /// incoming is true for received messages. The record goes to &lt;uin&gt;.txt, and an 8-byte
        /// entry (start offset, byte length) goes to &lt;uin&gt;.idx.
        /// </summary>
        private void LogMess(bool incoming, ContactItem ci, string msg)
        {
            // Logged through ConfigParser before _write is checked.
            if(incoming)
                ConfigParser.Instance.Log("<incoming message from " + ci.uin 
                    + ", [" + msg + "]");
            else
                ConfigParser.Instance.Log(">outgoing message to " + ci.uin 
                    + ", [" + msg + "]");

            if (!_write)
                return;

            string prefix = ">";
            if (incoming) prefix = "<";

            try
            {
                Directory.CreateDirectory(ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath));
                String FileName = ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath) 
                    + ci.uin + ".txt";
                FileStream fs = new FileStream(FileName, FileMode.Append, FileAccess.Write);
                // Append mode starts at the end, so the current length is this record's start
                // offset in the index entry.
                long startpos = fs.Length;

                prefix = DateTime.Now.ToString() + prefix;

                // The record is the timestamp, '<' or '>', the message, then CRLF, which is the
                // form the replay handler splits. Timestamp and marker are ASCII and the message
                // is converted to the configured code page, so sz counts bytes, not characters.
                Byte[] data = System.Text.Encoding.ASCII.GetBytes(prefix);
                fs.Write(data,0,data.Length);

                int sz = data.Length;
                data = System.Text.Encoding.Unicode.GetBytes(msg + "\r\n");
                Byte[] syncdata = Encoding.Convert(
                    Encoding.Unicode, Encoding.GetEncoding(ConfigParser.Instance.settings_codepage), data);
                fs.Write(syncdata, 0, syncdata.Length);
                sz += syncdata.Length;

                fs.Close();

                MemoryStream ms = new MemoryStream();
                bindata.WriteDWord(ms, startpos);
                bindata.WriteDWord(ms, sz);
                fs = new FileStream(ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath) 
                    + ci.uin + ".idx", FileMode.Append, FileAccess.Write);
                // GetBuffer can be longer than what was written, so only ms.Length bytes are
                // copied.
                fs.Write(ms.GetBuffer(), 0, (int) ms.Length);
                fs.Close();
            }
            catch(Exception ex)
            {
                // Failures are logged and not rethrown, so a history error does not break message
                // handling.
                ConfigParser.Instance.Log("! exception ["+ex.Message+"]");
            }
        }

        #endregion

        #region dalreNorConfigControlPlugin Members

        /// <summary>
        /// Builds the settings section with the same three keys that Start and ReadConfig read; its
        /// defaults match the field initializers.
        /// </summary>
        public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl)
        {
            fenlerenViewTreeSettings_Section sect = new fenlerenViewTreeSettings_Section();
            sect.name = ConfigParser.Instance.GetLangValue("[plug.hist]sect");

            sect.value = new string []{
            ConfigParser.Instance.ConstructCItem(sect.name, "history_writehistory", 
                "[plug.hist]writehistory", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, "True"),
            ConfigParser.Instance.ConstructCItem(sect.name, "history_loadlastmsg", 
                "[plug.hist]loadlastmsg", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, "True"),
            ConfigParser.Instance.ConstructCItem(sect.name, "history_loadlastmsgcount", 
                "[plug.hist]loadlastmsgcount", 10, fenlerenView.fenlerenViewControlTypes.Textbox, "10")
            };

            return sect;
        }

        public fenlerenViewTreeSettings_Section MinimalConfig()
        {            
            return new fenlerenViewTreeSettings_Section();
        }

        /// <summary>
        /// Re-reads the three settings, keeping the current values as fallbacks.
        /// </summary>
        public void ReadConfig()
        {
            _load = dalreNor.Core.ConfigParser.Instance.ReadBoolValue("history_loadlastmsg", _load);
            _write = dalreNor.Core.ConfigParser.Instance.ReadBoolValue("history_writehistory", _write);
            _msgcount = dalreNor.Core.ConfigParser.Instance.ReadIntValue("history_loadlastmsgcount", _msgcount);
        }

        public void CloseConfig()
        {
            
        }

        #endregion
        
    }
}
