/*
 * Holds the criteria for a user search: an age range, gender, an online-only flag, and text fields
 * that start empty rather than null.
 */
using System;
namespace dalreNor.Plugins.SearchEm
{
	public class ICQ_Search_Params 
	{
		public ushort	uminage;
		public ushort	umaxage;
		public byte		bytegender;
		public bool		bonlsearch;
		public string	scity	= String.Empty;
		public string	sstate	= String.Empty;
		public string	scompany	= String.Empty;
		public string	sdepartment	= String.Empty;
		public string	sposition	= String.Empty;
		public string	sfirstname	= String.Empty;
		public string	slastname	= String.Empty;
		public string	snickname	= String.Empty;
		public string	semail	= String.Empty;
	}
}
