/*
 * Menu item that carries a numeric tag and, for protocol menus, a status or a privacy/x-status
 * code.
 */
using System.Windows.Forms;

namespace dalreNor.Core
{
	public class GSMenuItem : MenuItem
	{
		private ulong tag;
		private dalreNorProtocolStatus scode;
		private int code;

		public new ulong Tag { get { return tag; } set { tag = value; } }
		public dalreNorProtocolStatus SCode { get { return scode; } set { scode = value; } }
		public int Code { get { return code; } set { code = value; } }
	}
}
