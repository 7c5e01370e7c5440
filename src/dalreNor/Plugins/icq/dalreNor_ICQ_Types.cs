/*
 * ICQ-specific enumerations: message class codes, privacy levels, extended status icons and packet
 * types, plus delegates for plain events and for packet events. Message and privacy codes carry
 * explicit numbers that are exchanged as numeric codes. icqXStatus relies on declaration order, so
 * its members must not be reordered.
 */
using Microsoft.Win32;
using dalreNor;
using dalreNor.Core;
using dalreNor.Plugins.icq;

namespace dalreNor.Plugins.icq
{
	#region Enumirations
	/// <summary>
	/// The numbering has gaps (5, 10, 11, 15 to 18 and others), so a received code that is cast to
	/// this enum may have no named member; Enum.IsDefined returns false for such codes.
	/// </summary>
	public enum icqMessageTypes
	{
		// Message classes - ICQ Lite
		MTYPE_PLAIN				= 1,  // Plain old message
		MTYPE_CHAT				= 2,  // Chat Request message
		MTYPE_FILEREQ			= 3,  // File Request/File OK message
		MTYPE_URL				= 4,  // URL message (sent by Miranda)
		MTYPE_AUTHREQ			= 6,  // Someone want to add you to his/her contact list
		MTYPE_AUTHDENY			= 7,  // Someone refuses to add you in his/her contact list
		MTYPE_AUTHOK			= 8,  // Someone accepts you in his/her contact list
		MTYPE_SERVER			= 9,  // Uncategorized "page" from server (i.e. "Your message blah-blah-blah")
		MTYPE_ADDED				= 12, // Someone added you to his/her contact list
		MTYPE_WWP				= 13, // ICQ Web Page Message
		MTYPE_EEXPRESS			= 14, // Stock ICQ2K "Email Express" message
		MTYPE_CONTACTS			= 19, // Contacts
		MTYPE_PLUGIN			= 26, // Plugin message

		/// <summary>
		/// The auto-reply classes form a separate range, 232 to 236, apart from the ordinary
		/// message classes.
		/// </summary>
		MTYPE_AUTOAWAY			= 232, // Auto "I am away" message (sets the i don't see active windows message flag)
		MTYPE_AUTOBUSY			= 233, // Auto "I am busy" message (sets the i don't see active windows message flag)
		MTYPE_AUTONA			= 234, // Auto "I am N/A" message (sets the i don't see active windows message flag)
		MTYPE_AUTODND			= 235, // Auto "I am DND" message
		MTYPE_AUTOFFC			= 236, // Auto "I am free for chat" message (reverse invisibility)
	}
	public enum icqPrivacyStatus
	{
		None = 0,
		AllowAllSeeYou = 1,
		DenyAllSeeYou = 2,
		AllowPermitListSeeYou = 3,
		DenyUsersInBlockList = 4,
		AllowOnlyBuddyList = 5
	}
	/// <summary>
	/// The values are implicit, so None is 0, Angry is 1 and Love is 34; each icon's number depends
	/// on its position in this list.
	/// </summary>
	public enum icqXStatus
	{
		None,
		Angry,
		Duck,
		Tired,
		Party,
		Beer,
		Thinking,
		Eating,
		TV,
		Friends,
		Coffee,
		Music,
		Business,
		Camera,
		Funny,
		Phone,
		Games,
		College,
		Shopping,
		Sick,
		Sleeping,
		Surfing,
		Internet,
		Engineering,
		Typing,
		Barbecue,
		PPC,
		Mobile,
		Man,
		WC,
		Smoking,
		Sex,
		Quest,
		Geometry, 
		Love
	}
	/// <summary>
	/// Values are grouped by purpose: 1 to 6 for session and status, 16 for network errors, 32 for
	/// messages, 48 for info and 64 to 65 for the contact list.
	/// </summary>
	public enum fenlerenPacketType
	{
		None = 0,
		OpenSession = 1,
		SessionError = 2,
		StartSession = 3,
		ChangeStatus = 5,
		ContactStatus = 6,
		
		NetworkError = 16,

		/// <summary>
		/// SendMessage and RecvMessage are both 32, so a packet type value alone cannot show which
		/// way a message went, and ToString yields one name for both.
		/// </summary>
		SendMessage = 32,
		RecvMessage = 32,

		RequestInfo = 48,
		ContactList = 64,
		AddContact = 65,
	}
	#endregion

	#region Delegates
	public delegate void fenlerenICQEvent(object Sender, object args);
	/// <summary>
	/// Unlike fenlerenICQEvent, this delegate passes a typed fenlerenPacket, so handlers get the
	/// packet without casting.
	/// </summary>
	public delegate void fenlerenICQEventPacket(object Sender, fenlerenPacket packet);
	#endregion
}
