/*
 * Main toolbar button; FunctionName tells what a click does, ButtonType what the button stands for.
 */
using System.Windows.Forms;

namespace dalreNor.Core
{
	public class gsToolBarButton : ToolBarButton
	{
		private dalreNorToolBarButtonType buttonType;
		private string functionName;
		private string sectionName;

		public dalreNorToolBarButtonType ButtonType { get { return buttonType; } set { buttonType = value; } }
		public string FunctionName { get { return functionName; } set { functionName = value; } }
		public string SectionName { get { return sectionName; } set { sectionName = value; } }
	}
}
