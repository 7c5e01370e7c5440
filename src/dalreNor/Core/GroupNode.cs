/*
 * A contact-list group: its plain caption, its tree node and its tag (the key of ContactList.glist).
 */
using dalreNor.Controls.fenlerenView;

namespace dalreNor.Core
{
	internal class GroupNode
	{
		public string Text;
		public fenlerenViewTreeNode tn;
		public ulong gtag;
	}
}
