/*
 * Menu item that carries a numeric tag and, for protocol menus, a status or a privacy/x-status
 * code.
 */
using System.Windows.Forms;

namespace dalreNor.Core
{
	public class GSMenuItem : MenuItem
	{
		public new ulong Tag { get; set; }
		public dalreNorProtocolStatus SCode { get; set; }
		public int Code { get; set; }
	}
}
