/*
 * Message input box of a contact dialog.
 */
using System.Windows.Forms;

namespace dalreNor.Core
{
	public class GSTextBox : TextBox
	{
	}
}
