/*
 * Central event hub: plugins and the interface subscribe to its events, and producers call the
 * matching on... method to raise them. Messages pass through two stages. onIncomingMessage raises
 * OnIncomingMessage and then, unless a handler set DropMessage, passes the message to
 * onReceiveMessage; sending works the same way through onSendingMessage and onOutgoingMessage.
 * Calling a second-stage method directly skips the first stage, as the plugins do for messages
 * they create or release. Handlers run one by one on the caller's thread.
 */
using System;
using dalreNor.Interface;
using dalreNor.Core;
using System.Windows.Forms;

namespace dalreNor.Core
{
    public class dalreNorNotifyQueue
    {
        #region events
        
        public event dalreNorEvent OnIncomingMessage;
        public event dalreNorEvent OnReceiveMessage;
        public event dalreNorEvent OnSendingMessage;
        public event dalreNorEvent OnOutgoingMessage;
        public event dalreNorEvent OnNetworkError;
        public event dalreNorEvent OnProtocolNotify;
        public event dalreNorEvent OnContactChangeStatus;
        public event dalreNorEvent OnCreateContactDialog;
        public event dalreNorEvent OnAfterCreateContactDialog;
        public event dalreNorEvent OnCloseContactDialog;
        public event dalreNorEvent OnAddContact;
        public event dalreNorEvent OnReloadConfig;
        public event dalreNorEvent OnAfterInitPlugins;
        public event dalreNorEvent OnAfterLoadConfig;
        #endregion
        public dalreNorNotifyQueue()
        {
        }

        /// <summary>
        /// Invokes each handler separately, so one handler's exception is logged and the remaining
        /// handlers still run. Calling the multicast delegate directly would stop at the first
        /// exception. With no subscribers the event is null and nothing happens.
        /// </summary>
        private void PostMessage(object eventdata, dalreNorEvent target)
        {
            if (target == null) return;
            dalreNorEvent del;

            foreach (Delegate d in target.GetInvocationList())
            {
                del = (dalreNorEvent)d;
                try
                {
                    del(eventdata);
                }
                catch (Exception ex)
                {
                    ConfigParser.Instance.ALog(ex.Message);
                }
            }

        }

        public void onIncomingMessage(object eventdata)
        {
            // The cast is outside PostMessage, so non-message data throws to the caller. Messages
            // with empty text are dropped before any handler sees them.
            dalreNorMessage msg = (dalreNorMessage)eventdata;
            if (msg.msgtext == string.Empty) return;
            // DropMessage is read only after every handler has run, so any handler can stop
            // delivery, and later handlers still see the message.
            PostMessage(eventdata, OnIncomingMessage);

            // wyrzucanie wiadomosci
            if (msg.DropMessage)
            {
                return;
            }

            // wysylanie do odbiorcy - tylko jesli nie jest to obsluga "wewnetrzna"
            onReceiveMessage(msg);
        }

        public void onReceiveMessage(object eventdata)
        {
            // No filtering happens here; every receive handler sees the message.
            PostMessage(eventdata, OnReceiveMessage);
        }

        public void onSendingMessage(object eventdata)
        {
            dalreNorMessage msg = (dalreNorMessage)eventdata;
            // Same empty-text rule and drop check as the incoming path.
            if (msg.msgtext == string.Empty) return;
            PostMessage(eventdata, OnSendingMessage);

            // wyrzucanie wiadomosci
            if (msg.DropMessage)
            {
                return;
            }

            // wysylanie do odbiorcy - tylko jesli nie jest to obsluga "wewnetrzna"
            onOutgoingMessage(msg);
        }

        public void onOutgoingMessage(object eventdata)
        {
            PostMessage(eventdata, OnOutgoingMessage);
        }

        public void onNetworkError(object eventdata)
        {
            PostMessage(eventdata, OnNetworkError);
        }

        public void onProtocolNotify(object eventdata)
        {
            PostMessage(eventdata, OnProtocolNotify);
        }

        public void onContactChangeStatus(object eventdata)
        {
            PostMessage(eventdata, OnContactChangeStatus);
        }

        public void onCreateContactDialog(object eventdata)
        {
            PostMessage(eventdata, OnCreateContactDialog);
        }

        public void onAfterCreateContactDialog(object eventdata)
        {
            PostMessage(eventdata, OnAfterCreateContactDialog);
        }

        public void onCloseContactDialog(object eventdata)
        {
            PostMessage(eventdata, OnCloseContactDialog);
        }

        public void onAddContact(object eventdata)
        {
            PostMessage(eventdata, OnAddContact);
        }
        public void onReloadConfig(object eventdata)
        {
            PostMessage(eventdata, OnReloadConfig);
        }
        public void onAfterInitPlugins(object eventdata)
        {
            PostMessage(eventdata, OnAfterInitPlugins);
        }

        public void onAfterLoadConfig(object eventdata)
        {
            PostMessage(eventdata, OnAfterLoadConfig);
        }
    }
}
