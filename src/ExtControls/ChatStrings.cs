  namespace ExtControls
{
	/// <summary>
	/// Управляющие строки для чата
	/// </summary>
	class ChatStrings
	{
		public const string str_mail_to	= "mailto:";
		public const string str_http	= "http://";
		public const string str_https	= "https://";

		public ChatStrings()
		{
		}
	}
}
