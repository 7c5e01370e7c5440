/*
 * Record for one contact list entry, plus the UI objects attached to it.
 */
using System.Windows.Forms;

using dalreNor.Controls.fenlerenView;
using dalreNor.Controls;

namespace dalreNor.Core
{
	public class ContactItem
	{
		public string			uin				= "";
		public string			nickname		= "";
		public string			group			= "";

		public dalreNorProtocolStatus status;
		public dalreNorProtocolStatus notifystatus;
		/// <summary>
		/// The protocol ID defaults to "ICQ".
		/// </summary>
		public string			pID				="ICQ";
		public string			icoPrefix		=string.Empty;
		public ulong			grouptag;
		public ulong			ID;

		public ContactIFace		iface;
		public bool				invList;
		
		public string ClientID		= string.Empty;
		public string ClientVersion	= string.Empty;
		public bool AutoAdded;
		public int RequestID;
		public bool ClientSupportUnicode;
		public string xStatus = string.Empty;
		public string PhoneNumber = string.Empty;
		public string TypingNotify = string.Empty;
		// Users Information
		public string ExtendedInfo = string.Empty;

	}

	/// <summary>
	/// Links a contact to the UI objects made for it: its tree node, its group node, its chat
	/// dialog, a text box and a tab item. It also holds a visibility flag and a counter.
	/// </summary>
	public class ContactIFace
	{
		public fenlerenViewTreeNode node;
		public fenlerenViewTreeNode group;
		public dalreNorDialog dialog;
		public GSTextBox stb;
		public fenlerenTabItem tb;
		public bool Visible;
		public int cnt;
	}
}
