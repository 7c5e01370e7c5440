namespace ExtControls
{
	/// <summary>
	/// A clickable rectangle in chat text carrying its text and click handler.
	/// </summary>
	public class ChatControlObj
	{
		public delegate void OnClickD( int left, int top, int x, int y, string text );
		public void SetParams( int left, int top, int right, int bottom, string text, OnClickD onClick )
        {
			this.left  = left;
			this.right = right;
			this.top   = top;
			this.bottom= bottom;
			this.text  = text;
			this.on_click= onClick;
        }
		/// <summary>
		/// Конструктор, инициализирует обработку кликов по 
		/// объекту
		/// </summary>
		/// <param name="left"			>координата по X левой границы объекта</param>
		/// <param name="top"			>координата по Y верхней границы объекта</param>
		/// <param name="right"			>координата по X правой границы объекта</param>
		/// <param name="bottom"		>координата по Y нижней  границы объекта</param>
		/// <param name="text"			>текст объекта</param>
		/// <param name="onClick"		>обработчик события клика</param>
		public ChatControlObj( int left, int top, int right, int bottom, string text, OnClickD onClick )
		{
			SetParams(left, top, right, bottom, text, onClick);
        }
		/// <summary>
		/// Проверка, попала ли пара (x,y) в этот объект, если попала, то вызывается 
		/// обработчик клика
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <returns></returns>
		public bool DoHit( int x, int y )
		{
			// Bounds are inclusive on all four sides.
			if ( x < left || y < top || x > right || y > bottom )
				return false;
			// The handler gets the top-left corner and the click offset inside the object.
			on_click( left, top, x-left, y-top, text );
			return true;
		}

		private int		left, right, top, bottom;
		private string	text;
		private OnClickD on_click;
	}
}
