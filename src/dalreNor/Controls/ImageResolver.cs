/*
 * Maps smiley codes to image indexes using settings_smileys, a space-separated list of code and
 * number pairs. Both lookups return -1 when smileys are disabled or the input is empty.
 */
using System;

using dalreNor.Core;

namespace dalreNor.Controls
{
	// резолвит смайлики
	public class ImageResolver
	{
		/// <summary>
		/// In wlist, underscores in the codes become spaces; wlist1 keeps the codes unchanged. With
		/// "big_smile 5", wlist[0] is "big smile" and wlist1[0] is "big_smile".
		/// </summary>
		public ImageResolver()
		{
			string cstr		= ConfigParser.Instance.settings_smileys;
			wlist			= cstr.Split(' ');
			wlist1			= cstr.Split(' ');
			for (int i=0;i<wlist.Length;i+=2)
				wlist[i] = wlist[i].Replace("_"," ");
		}

		private string[] wlist;
		private string[] wlist1;

		/// <summary>
		/// Needs an exact match on the unchanged code and returns the number that follows it.
		/// </summary>
		public int CheckWord(string word)
		{
			if (!ConfigParser.Instance.settings_smileys_enabled)
				return -1;

			if (word == string.Empty)
				return -1;

			for (int i = 0;i<wlist1.Length;i+=2)
			{
				if (word == wlist1[i])
					return Convert.ToInt32(wlist1[i+1]);
			}
			return -1;
		}

		/// <summary>
		/// Codes are tried in list order from pos onward. The code found earliest in the text wins;
		/// of codes found at the same place, the one listed first.
		/// </summary>
		public int CheckEmbWord(string word,ref int pos,ref int slen,ref int wpos)
		{
			// поиск во внутренней строке
			if (!ConfigParser.Instance.settings_smileys_enabled)
				return -1;

			if (word == string.Empty)
				return -1;

			int tpos;
			int first	= -1;
			int res		= -1;
				
			for (int i = 0;i<wlist.Length;i+=2)
			{
				tpos = word.IndexOf(wlist[i],pos);
				if (tpos >= 0 && (first == -1 || tpos < first))
				{
					first	= tpos;
					slen	= wlist[i].Length;
					wpos	= i;
					res		= Convert.ToInt32(wlist[i+1]);
				}
			}
			if (first != -1)
				pos = first;
			return res;
		}

		/// <summary>
		/// Every spaced code found is replaced throughout the text by its underscore form, so "a
		/// big smile" becomes "a big_smile". The search then moves past the match.
		/// </summary>
		public string ReplaceSmileys(string txt)
		{
			string txt1 = txt;

			int pos	= 0;
			int slen= 0;
			int wpos= 0;

			int ind	= CheckEmbWord(txt1,ref pos,ref slen,ref wpos);
			while (ind != -1)
			{
				txt1 = txt1.Replace(wlist[wpos],wlist1[wpos]);
				pos += slen;
				ind	 = CheckEmbWord(txt1,ref pos,ref slen,ref wpos);
			}

			return txt1;
		}
	}
}
