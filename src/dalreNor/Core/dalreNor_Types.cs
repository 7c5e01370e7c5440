/*
 * Shared enumerations of interface modes, protocol and network state, and message kind, direction,
 * notification and status, plus the plugin contracts that protocol and history modules implement.
 * Protocol and history plugins both extend dalreNorPlugin, so the core can start, stop and name any
 * module the same way.
 */
using Microsoft.Win32;
using dalreNor;
using dalreNor.Plugins.icq;

namespace dalreNor.Core
{
	#region Enumirations
	/// <summary>
	/// None of these enums set explicit values, so every member takes its position from zero, and
	/// inserting a member shifts every later value, including any that are stored.
	/// </summary>
	public enum dalreNorInterfaceStatus
	{
		Splash,
		Normal,
		Dialog,
		Settings,
		Plugin
	}
	public enum dalreNorProtocolStatus
	{
		Offline, // оффлайн
		Online, // доступен
		Away, // отошел
		DND, // недоступен
		NA, // отсутствует
		Occupied, // занят
		FreeForChat, // готов к общению
		Invisible, // невидимый для меня

		// дополнительно
		Eating,
		Evil,
		Depression,
		House,
		Working,
		
		/// <summary>
		/// Unknown is placed after the extra statuses, so it has the highest value, and new
		/// statuses added before it move it up.
		/// </summary>
		Unknown
	}
	public enum dalreNorProtocolState
	{
		None, // нет изменений
		ConnectingState, // изменилось состояние подключения
		ContactsChanged, // изменились параметры контактов
		ChangeProtocolState, // изменился статус(состояние) прокола
		Tick, // обновить состояние (таймер например)
		Reset // сброс всех параметров
	}
	public enum dalreNorNetworkStatus
	{
		None, // все в порядке
		NetworkError, // ошибка сети
		ProtocolError, // ошибка протокола
		ClientServerError, // ошибка клиента/сервера
	}
	public enum dalreNorMessageType
	{
		None,
		AuthRequest,
		InfoReply,
		Message,
	}
	public enum dalreNorMessageDirection
	{
		Internal,
		Incoming,
		Outgoing,
		/// <summary>
		/// The history directions are kept apart from Incoming and Outgoing, so replayed messages
		/// can be told from live ones while keeping their original direction.
		/// </summary>
		HistIncoming,
		HistOutgoing,
	}
	public enum dalreNorMessageNotificationType
	{
		Silent,
		Standart,
		Force,
	}
	public enum dalreNorMessageStatus
	{
		None,		// нет сообщения
		Cancel,		// отменить сообщение
		Show,		// сообщение можно показать
	}
	public enum dalreNorToolBarButtonType
	{
		None,
		ProtocolState,
		ContactList,
		AlwaysVisible,
		OnlyDialog,
		UserAction,
		SectionSeparator,
	}
	#endregion

	#region Interfaces
	public interface dalreNorPlugin
	{
		void Start();
		void Stop();
		string Name();
	}
	/// <summary>
	/// Count and CloseHistory take the contact but the indexer does not, so index reads work on the
	/// history of the contact last passed to OpenHistory.
	/// </summary>
	public interface dalreNorHistoryPlugin : dalreNorPlugin
	{
		void OpenHistory(ContactItem ci);
		int Count(ContactItem ci);
		dalreNorMessage this[int index] {get;}
		void CloseHistory(ContactItem ci);
	}
	public interface dalreNorProtocolPlugin : dalreNorPlugin
	{
		bool Connected();
		void Connect();
		/// <summary>
		/// The normal flag lets a plugin tell a disconnect the user asked for from one caused by an
		/// error.
		/// </summary>
		void SrvDisconnect(bool normal);
		void RequestInfo(ContactItem ci);
		void RequestAuth(ContactItem ci, string reason);
		void SendAuthReply(ContactItem ci, string reason, bool val);
		string GetProtocolID();
		void SaveContact(ContactItem ci);
		void RemoveContact(ContactItem ci);
	}
	#endregion
}
