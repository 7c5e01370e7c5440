namespace ExtControls
{
	/// <summary>
	/// Kind of a chat message; chooses its colours and header.
	/// </summary>
	public enum ChatMessageType
	{
		Incoming,
		Outgoing,
		HistIncoming,
		HistOutgoing,
		SysInfo,
		AuthReq
	}

	/// <summary>
	/// Selection mode: whole messages or text. Word is the older name of Text.
	/// </summary>
	public enum ChatSelectType
	{
		Message,
		Text,
		Word = Text
	}

	/// <summary>
	/// Index into ChatColors (13 entries).
	/// </summary>
	public enum ChatColorType
	{
		DefaultText,
		IncomingText,
		OutgoingText,
		Delim,
		IncomingHeader,
		OutgoingHeader,
		IncomingBack,
		OutgoingBack,
		HistInc,
		HistOutg,
		SysInfoBack,
		AuthReq,
		Selection
	}

	public delegate void ChatColorChangedD();
}
