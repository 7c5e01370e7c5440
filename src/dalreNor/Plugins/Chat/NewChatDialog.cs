/*
 * Adapts a ChatControl to the ImgsChatDialogControl interface the host uses for chat windows.
 * Incoming messages are mapped from their direction and type to a ChatMessageType and appended
 * while painting is locked, then the view scrolls to the newest one. ConfigureChat pulls the font
 * size, delimiter, selection mode and colours from ConfigParser inside a
 * StartChangeProperties/StopChangeProperties pair. InitControl sets the bounds and applies this
 * configuration. Clear and ScrollToMessage do nothing.
 */
using System.Drawing;
using System.Windows.Forms;

using dalreNor.Core;
using ExtControls;

namespace dalreNor.Plugins.Chat
{
	internal class NewChatDialog: ImgsChatDialogControl
	{
		/// <summary>
		/// The wrapped control; getControl hands it to the host.
		/// </summary>
		ChatControl control;
		ChatSmilesData smiles;

		public NewChatDialog(ChatSmilesData smiles)
		{
			control = new ChatControl();

			this.smiles = smiles;
		}

		#region Members of ImgsChatDialogControl

		public string SelectedText
        {
			get { return control.GetSelectedText(); }
			// The setter is ignored, so selected text can only be read.
			set {}
		}

		public void AddMessage(dalreNorMessage msg)
		{
			if (msg.DenyInterfaceShow) return;
			// UnlockPaint gets false for history messages and true for live ones.
			bool hist = (msg.direction == dalreNorMessageDirection.HistIncoming) ||
						(msg.direction == dalreNorMessageDirection.HistOutgoing);

			ChatMessageType type;
			// An authorisation request maps to AuthReq whatever its direction; otherwise the
			// direction decides, and any direction not listed becomes Incoming.
			if (msg.type == dalreNorMessageType.AuthRequest)
				type = ChatMessageType.AuthReq;
			else
			{
				switch (msg.direction)
				{
					case dalreNorMessageDirection.HistIncoming:
						type = ChatMessageType.HistIncoming;
						break;
					case dalreNorMessageDirection.Outgoing:
						type = ChatMessageType.Outgoing;
						break;
					case dalreNorMessageDirection.HistOutgoing:
						type = ChatMessageType.HistOutgoing;
						break;
					default:
						type = ChatMessageType.Incoming;
						break;
				}
			}

			string nick = null;
			// Uses the sender's nickname, falling back to the recipient's; it stays null when
			// nicknames are off or neither party is set.
			if (ChatPlugin.optShowNick)
			{
				if (msg.frommsg != null)
					nick = msg.frommsg.nickname;
				else
					if (msg.tomsg != null)
					nick = msg.tomsg.nickname;
			}


			// Painting stays locked while the message is appended, made current and scrolled into
			// view.
			control.LockPaint();
			control.AddMessage(type, msg.msgtime, nick, msg.msgtext, ChatPlugin.optUseSmiles, ChatPlugin.optConcatMess);
			control.CurrentIndex = control.Count-1;
			control.ScrollToBottom();
			control.UnlockPaint(!hist);
		}

		public void AddMessage(string msg, dalreNorMessageType type)
		{
			// Any type other than AuthRequest ends up as SysInfo. System lines carry no time or
			// nick and skip smiles and concatenation.
			ChatMessageType tp = ChatMessageType.SysInfo;
			switch (type)
            {
				case dalreNorMessageType.AuthRequest:
					tp = ChatMessageType.AuthReq;
					break;
				case dalreNorMessageType.InfoReply:
					tp = ChatMessageType.SysInfo;
					break;
			}

			control.LockPaint();
			control.AddMessage(tp, null, null, msg, false, false);
			control.CurrentIndex = control.Count-1;
			control.ScrollToBottom();
			control.UnlockPaint(true);
		}

		public void Clear() {}

		public System.Windows.Forms.Control getControl()
        {
			return control;
		}

		public void InitControl(Rectangle rect)
		{
			control.Bounds = rect;
			ConfigureChat(false);
		}

		public void ScrollToMessage(int msg) {}

		/// <summary>
		/// Each setting is read with the control's current value as its default, so a missing key
		/// leaves that property unchanged. When reformat_text is true, existing text is re-laid
		/// using the current smiles setting; InitControl passes false.
		/// </summary>
		public void ConfigureChat(bool reformat_text)
		{
			control.StartChangeProperties();
			control.Smiles = smiles;
			control.FontSize = ConfigParser.Instance.ReadIntValue(Consts.optFontSize, control.FontSize);
			control.UseDelim = ConfigParser.Instance.ReadBoolValue(Consts.optUseDelim, control.UseDelim);
			// Defaults to word selection when the key is absent.
			control.SelectionType = ConfigParser.Instance.ReadBoolValue(Consts.optSelMess, false) ? ChatSelectType.Message : ChatSelectType.Word;

			control.ColorValues[ChatColorType.DefaultText] = ConfigParser.Instance.ReadColorValue(Consts.optTextColor, control.ColorValues[ChatColorType.DefaultText]) ;
			control.ColorValues[ChatColorType.Delim] = ConfigParser.Instance.ReadColorValue(Consts.optDelimColor, control.ColorValues[ChatColorType.Delim]);
			control.ColorValues[ChatColorType.HistInc] = ConfigParser.Instance.ReadColorValue(Consts.optIncHistBackColor, control.ColorValues[ChatColorType.HistInc]);
			control.ColorValues[ChatColorType.HistOutg] = ConfigParser.Instance.ReadColorValue(Consts.optOutHistBackColor, control.ColorValues[ChatColorType.HistOutg]);
			control.ColorValues[ChatColorType.IncomingBack] = ConfigParser.Instance.ReadColorValue(Consts.optIncBackColor, control.ColorValues[ChatColorType.IncomingBack]);
			control.ColorValues[ChatColorType.IncomingHeader] = ConfigParser.Instance.ReadColorValue(Consts.optIncTimeColor, control.ColorValues[ChatColorType.IncomingHeader]);
			control.ColorValues[ChatColorType.OutgoingBack]	= ConfigParser.Instance.ReadColorValue(Consts.optOutBackColor, control.ColorValues[ChatColorType.OutgoingBack]);
			control.ColorValues[ChatColorType.OutgoingHeader] = ConfigParser.Instance.ReadColorValue(Consts.optOutTimeColor, control.ColorValues[ChatColorType.OutgoingHeader]);
			control.ColorValues[ChatColorType.SysInfoBack] = ConfigParser.Instance.ReadColorValue(Consts.optInfoColor, control.ColorValues[ChatColorType.SysInfoBack]);
			control.ColorValues[ChatColorType.IncomingText] = ConfigParser.Instance.ReadColorValue(Consts.optIncTextColor, control.ColorValues[ChatColorType.IncomingText]);
			control.ColorValues[ChatColorType.OutgoingText] = ConfigParser.Instance.ReadColorValue(Consts.optOutTextColor, control.ColorValues[ChatColorType.OutgoingText]);
			control.ColorValues[ChatColorType.AuthReq] = ConfigParser.Instance.ReadColorValue(Consts.optSysReqColor, control.ColorValues[ChatColorType.AuthReq]);
			control.ColorValues[ChatColorType.Selection] = ConfigParser.Instance.ReadColorValue(Consts.optSelColor, control.ColorValues[ChatColorType.Selection]);
            if (reformat_text)
			    control.ReformatText(ChatPlugin.optUseSmiles);	
			control.StopChangeProperties();
		}

		public void ScrollView(fenlerenChatDialogScrollDirection dir)
		{
			// Backward scrolls by -1 and Forward by +1; any other direction does nothing.
			switch(dir)
            {
				case fenlerenChatDialogScrollDirection.Backward:
					control.Scroll(-1);
					break;
				case fenlerenChatDialogScrollDirection.Forward:
					control.Scroll(1);
					break;
			}
		}

		#endregion
	}
}
