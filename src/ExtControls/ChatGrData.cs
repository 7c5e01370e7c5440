using System.Drawing;

namespace ExtControls
{
	/// <summary>
	/// What message elements ask of the chat control while laying out and drawing.
	/// </summary>
	public interface ChatGrData
	{
		Font GetElemFont( ChatMessageType mess_type, Element.ElType ext_type );
		Brush GetSelectionBrush();
		Brush GetTextBrush( ChatMessageType mess_type, Element.ElType ext_type );
		ChatSmilesData GetSmiles();
		void AddVisibleObject( int left, int top, int right, int bottom, string text, ChatControlObj.OnClickD on_click );
		void OnLinkHit( int left, int top, int x, int y, string text );
		void OnShowText( int left, int top, int x, int y, string text );
	}
}
