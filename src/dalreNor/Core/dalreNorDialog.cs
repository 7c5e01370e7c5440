/*
 * Holds the open chat dialogs keyed by contact uin and the named factories that build dialog
 * controls. It also defines plain data carriers for messages, contact details, protocol status and
 * network errors. A dialog is looked up by its ContactItem, whose uin is the key, and removing a
 * dialog also disposes its control. CreateDialog picks a registered factory by name, or the one
 * registered as "default" when the name is unknown.
 */
using System;
using System.Windows.Forms;
using System.Collections;

using dalreNor.Controls.fenlerenView;
using dalreNor.Plugins;
using dalreNor.Controls;

namespace dalreNor.Core
{
	public class dalreNorDialogCollection
	{
		Hashtable _elems = new Hashtable();
		public dalreNorDialogCollection()
		{}

		public int Count
		{
			get
			{
				return _elems.Count;
			}
		}
		
		/// <summary>
		/// Lookup uses only index.uin, and a uin with no dialog returns null.
		/// </summary>
		public dalreNorDialog this[ContactItem index]
		{
			get
			{
				object ret = _elems[index.uin];
				if (ret != null)
					return (dalreNorDialog)ret;
				return null;
			}
		}
		
		/// <summary>
		/// Returns the live table, so changes a caller makes to it act on this collection directly.
		/// </summary>
		public Hashtable Values
		{
			get
			{
				return this._elems;
			}
		}

		public int Add(dalreNorDialog elem)
		{
            // Hashtable.Add throws ArgumentException when a dialog for this uin is already
            // present.
            _elems.Add(elem.contact.uin, elem);
			// Returns the new count minus one, because the table itself keeps no order.
			return _elems.Count - 1;
		}
			
		public void Remove(dalreNorDialog elem)
		{
            _elems.Remove(elem.contact.uin);
			// The dialog's control is disposed as it leaves the table, so a removed dialog must
			// not be shown again.
			elem.messagelog.getControl().Dispose();
		}
	}
	public class dalreNorRegisteredDialogCollection
	{
		Hashtable _elems = new Hashtable();
		public dalreNorRegisteredDialogCollection()
		{}
		public Hashtable Values
		{
			get
			{
				return _elems;
			}
		}
		public int Count
		{
			get
			{
				return this._elems.Count;
			}
		}
		public void Add(string name, fenlerenDialogCreate OnNewDialogCreate)
		{
			// Removing first lets a later registration under the same name replace an earlier one
			// instead of throwing.
			this._elems.Remove(name);
			this._elems.Add(name, OnNewDialogCreate);
		}

		public ImgsChatDialogControl CreateDialog(string name)
		{
			// An unknown name yields null from the Hashtable, which triggers the "default"
			// fallback. If neither is registered, an exception is thrown.
			fenlerenDialogCreate callback = (fenlerenDialogCreate)this._elems[name];
			if (callback == null)
			{
				callback = (fenlerenDialogCreate)this._elems["default"];
			}
			if (callback == null)
				throw new Exception();
			// The factory is invoked on every call.
			return callback();
		}
	}
	public class dalreNorDialog
	{
		public ImgsChatDialogControl messagelog;
		public ContactItem contact;

		public dalreNorDialog()
		{}
	}
	public class dalreNorStatus
	{
		public int status;
		public string protocol;

		public dalreNorStatus()
		{}
	}
	public class dalreNorMessage
	{
		public dalreNorContactInfo info;
		public string msgtext = String.Empty;
		public string networktext = String.Empty;
		public ContactItem frommsg;
		public ContactItem tomsg;
		public string msgtime;
		/// <summary>
		/// A message starts as incoming with standard notification until the sender changes these
		/// fields.
		/// </summary>
		public dalreNorMessageDirection direction = dalreNorMessageDirection.Incoming;
		public dalreNorMessageType type;

		public uint RequestID;

		public bool InterfaceShow, DenyInterfaceShow;
		public dalreNorMessageNotificationType InterfaceNotification =
			dalreNorMessageNotificationType.Standart;

		public bool MessageSend, DenyProtocolSend;

		public bool DenyWriteToHistory;

		public bool DropMessage;

		public dalreNorMessage()
		{}
	}
	public class dalreNorContactInfo
	{
		public string nickname;
		public string first;
		public string last;
		public string email;
		public string city;
		public string state;
		public string phone;
		public string fax;
		public string street;
		public string cellular;
		public string zip;
		public ContactItem ci;
		public string other = "";

		public dalreNorContactInfo()
		{}
	}
	public class dalreNorProtocolStatusMessage
	{
		public dalreNorProtocolStatus data;
		/// <summary>
		/// Always four integers, allocated with the message.
		/// </summary>
		public int[] idata = new int[4];

		public string protocol;
		public string message;
		public dalreNorProtocolState status;

		public dalreNorProtocolStatusMessage()
		{}
	}
	public class dalreNorNetworkErrorMessage
	{
		public int ErrorCode;
		public bool FatalError;
		public string ErrorString;
		public string message;
		public string protocol;
		public dalreNorNetworkStatus status;

		public dalreNorNetworkErrorMessage()
		{}
	}
}
