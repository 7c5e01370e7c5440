/*
 * Clipboard text access: the getter returns Unicode text, or an empty string when there is none;
 * the setter stores the given value.
 */
using System.Data;
using System.Windows.Forms;

using dalreNor.Core;
using dalreNor.Interface;

namespace dalreNor.Core
{
	internal class fenlerenClipboard
	{
		public static string Text
		{
			get
			{
				IDataObject obj = Clipboard.GetDataObject();
				if (obj != null)
				{
					if (obj.GetDataPresent(DataFormats.UnicodeText))
					{
						return (string)obj.GetData(DataFormats.UnicodeText);
					}
				}
				return string.Empty;
			}
			set
			{
				Clipboard.SetDataObject(value);
			}
		}
	}
}
