/*
 * Main toolbar button; FunctionName tells what a click does, ButtonType what the button stands for.
 */
using System.Windows.Forms;

namespace dalreNor.Core
{
	public class gsToolBarButton : ToolBarButton
	{
		public dalreNorToolBarButtonType ButtonType { get; set; }
		public string FunctionName { get; set; }
		public string SectionName { get; set; }
	}
}
