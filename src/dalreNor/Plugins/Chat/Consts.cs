/*
 * Names of the configuration keys the chat plugin reads and writes, plus a few plugin-level
 * strings. NewChatDialog.ConfigureChat looks up the font size, delimiter, selection mode and
 * colour settings in ConfigParser under these names. Changing a value therefore changes which
 * stored setting is read, and values saved under the old name are no longer found.
 */
namespace dalreNor.Plugins.Chat
{
	internal class Consts
	{
		public const string optFontSize        = "newchat_font_size";
		public const string optUseSmiles       = "newchat_use_smiles";
        public const string optConcatMess = "newchat_concat_mess";
		/// <summary>
		/// Colour keys end in "2"; the dialog reads them with ReadColorValue.
		/// </summary>
		public const string optTextColor       = "newchat_text_color2";
		public const string optSelColor        = "newchat_sel_color2";
		/// <summary>
		/// Read as a boolean, where true selects whole messages and false selects single words.
		/// </summary>
		public const string optSelMess         = "newchat_sel_message";
		public const string optIncTextColor    = "newchat_inc_text_color2";
		public const string optIncBackColor    = "newchat_inc_back_color2";
		public const string optIncTimeColor    = "newchat_inc_time_color2";
		public const string optIncHistBackColor = "newchat_inc_hback_color2";

		public const string optOutTextColor     = "newchat_out_text_color2";
		public const string optOutBackColor     = "newchat_out_back_color2";
		public const string optOutTimeColor     = "newchat_out_time_color2";
		public const string optOutHistBackColor = "newchat_out_hback_color2";
		public const string optShowNick         = "newchat_show_nick";
		public const string optInfoColor        = "newchat_info_color2";
		public const string optSysReqColor      = "newchat_sys_req_color2";

		/// <summary>
		/// Boolean switch for the message delimiter; its colour is stored under optDelimColor.
		/// </summary>
		public const string optUseDelim   = "newchat_use_delim";
		public const string optDelimColor = "newchat_delim_color2";


		public const string PluginName        = "New Chat";
		public const string histProtocol      = "history";
		/// <summary>
		/// Kept as the string "9"; the dialog reads the font size with ReadIntValue and falls back
		/// to the control's current size, not to this value.
		/// </summary>
		public const string defaultFontSize   = "9";
		
	}
}
