namespace ExtControls
{
	/// <summary>
	/// Text selection in the chat: from begin to end, valid only when used.
	/// </summary>
	internal struct Selection
	{
		public bool used;
		public SelectionData begin;
		public SelectionData end;
	}
}
