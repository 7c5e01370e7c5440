  namespace ExtControls
{
	/// <summary>
	/// Структура, содержит данные по выделению в Chat
	/// </summary>
	struct SelectionData
	{
		/// <summary>
		/// Номер сообщения, у первого сообщения - 0
		/// </summary>
		public int message;
		/// <summary>
		/// Номер элемента в сообщении, у первого элемента - 0
		/// </summary>
		public int elem;
		/// <summary>
		/// Позиция в элементе, 0 - перед первой буквой
		/// </summary>
		public int pos;

		/// <summary>
		/// Equals compares like ==; GetHashCode is constant.
		/// </summary>
		public override bool Equals( object obj )
		{
			return ( obj is SelectionData ) && SelectionData.IsEqualIntern( this, (SelectionData)obj );
		}
		public override int GetHashCode()
		{
			return 0;
		}
		private static bool IsEqualIntern( SelectionData v1, SelectionData v2 )
		{
			return 
				( v1.message == v2.message ) &&
				( v1.elem == v2.elem ) &&
				( v1.pos   == v2.pos );
		}
        /// <summary>
        /// Orders by message, then element, then position in the element.
        /// </summary>
        private static bool IsLessIntern(SelectionData v1, SelectionData v2)
        {
            if (v1.message<v2.message) return true;
            if (v1.message>v2.message) return false;
            if (v1.elem<v2.elem) return true;
            if (v1.elem>v2.elem) return false;
            if (v1.pos<v2.pos) return true;
            if (v1.pos>v2.pos) return false;
            return false;
        }
		public static bool operator < ( SelectionData v1, SelectionData v2 )
			{ return SelectionData.IsLessIntern(v1,v2); }
		public static bool operator > ( SelectionData v1, SelectionData v2 )
			{ return SelectionData.IsLessIntern(v2,v1); }
		public static bool operator == ( SelectionData v1, SelectionData v2 )
			{ return SelectionData.IsEqualIntern(v1,v2); }
		public static bool operator != ( SelectionData v1, SelectionData v2 )
			{ return !SelectionData.IsEqualIntern(v1,v2); }
	}
}
