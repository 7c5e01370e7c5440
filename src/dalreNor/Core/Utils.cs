/*
 * Colours are kept in the config as decimal "R,G,B"; alpha is not stored, so a colour read back is
 * opaque.
 */
using System.Drawing;

namespace dalreNor.Core
{
	public static class Utils
	{
		public static Color ColorFromString(string s)
		{
			string[] rgb = s.Split(',');
			return Color.FromArgb(int.Parse(rgb[0]), int.Parse(rgb[1]), int.Parse(rgb[2]));
		}

		public static string ColorToString(Color c)
		{
			return c.R + "," + c.G + "," + c.B;
		}
	}
}
