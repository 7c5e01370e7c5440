/*
 * Holds user-search results as string fields, kept in a collection that can only be added to and
 * read by index.
 */
using System;
using System.Collections;
namespace dalreNor.Plugins.SearchEm
{
	public class ICQ_Search_Result:Object
	{
		public string	sUserUIN	= String.Empty;
		public string	sNickName	= String.Empty;
		public string	sFirstName	= String.Empty;
		public string	sLastName	= String.Empty;
		public string	sEMail	= String.Empty;
		public string	sAuthFlag	= String.Empty;
		public string	sOnStat	= String.Empty;
		public string	sGender	= String.Empty;
		public string	sAge	= String.Empty;
	}

	public class ICQ_Search_ResultCollection:Object
	{
		private ArrayList _elems = new ArrayList();
		public int Count
		{
			get
			{
				return _elems.Count;
			}
		}
		/// <summary>
		/// The cast always succeeds, because Add is the only way to store items and it takes only
		/// this type. An out-of-range key makes ArrayList throw.
		/// </summary>
		public ICQ_Search_Result this[int key] 
		{
			get 
			{
				return (ICQ_Search_Result)_elems[key];
			}
		}

		/// <summary>
		/// Returns the new item's index, which is the count minus one after the append; the first
		/// result gets 0.
		/// </summary>
		public int Add(ICQ_Search_Result val) 
		{
			_elems.Add(val);
			return (_elems.Count-1);
		}



	}
}
