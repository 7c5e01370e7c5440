/*
 * Vibrates the device with a configurable pattern whenever a message reaches the receive stage of
 * the notify queue. Because it listens to OnReceiveMessage, messages dropped during the incoming
 * stage never vibrate. Messages released later by another handler calling onReceiveMessage do
 * vibrate.
 */
using System.Windows.Forms;
using dalreNor.Core;
using dalreNor.Controls;

namespace dalreNor.Plugins.Vibration
{
    public class PluginVibrate : dalreNorPlugin, dalreNorConfigControlPlugin
    {
        TextBox tbox;
        Vibration vbr = new Vibration();
        string _vibratestring = "v200 p200 v200 p200 v200";

        public PluginVibrate()
        {
        }

        public void Start()
        {
            Global.NotifyQueue.OnReceiveMessage += new dalreNorEvent(NotifyQueue_OnReceiveMessage);
            // The pattern string is passed unchanged to Vibration.Vibrate and is edited as free
            // text in StartConfig.
            _vibratestring = ConfigParser.Instance.ReadConfigValue("vibration_config", _vibratestring);
        }

        public string Name()
        {
            return "Vibrate on inc. msg";
        }

        public void Stop()
        {
            Global.NotifyQueue.OnReceiveMessage -= new dalreNorEvent(NotifyQueue_OnReceiveMessage);
        }

        public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl)
        {
            fenlerenViewTreeSettings_Section clist = new fenlerenViewTreeSettings_Section();
            clist.name = ConfigParser.Instance.GetLangValue("[plug.vibrate]Vibrate");

            string[] ls = new string[]{
                ConfigParser.Instance.ConstructCItem(clist.name, "vibration_config", "", 99, Controls.fenlerenView.fenlerenViewControlTypes.Textbox, _vibratestring),
                ConfigParser.Instance.ConstructCItem(clist.name, "", "[plug.vibrate]paramstring", 1, Controls.fenlerenView.fenlerenViewControlTypes.None, "")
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
            // Unlike Start, this reads through the indexer with no default argument.
            _vibratestring = ConfigParser.Instance["vibration_config"];
        }

        public void CloseConfig()
        {
            if (tbox != null) tbox.Dispose();
        }

        void NotifyQueue_OnReceiveMessage(object eventdata)
        {
            // The enabled flag is read on every message, so a change takes effect without a
            // restart. When the setting is unset it counts as on.
            if (!ConfigParser.Instance.ReadBoolValue("vibration_enabled", true)) return;
            dalreNorMessage msg = (dalreNorMessage)eventdata;

            if (msg.InterfaceNotification == dalreNorMessageNotificationType.Silent) return;

            vbr.Vibrate(_vibratestring);
        }
    }
}
