/*
 * Registers a factory under the "default" key in Global.RegisteredDialogs. The factory returns a
 * new fenlerenDefaultDialog that has not been initialized, so the caller must still run InitControl.
 */
namespace dalreNor.Interface
{
	//
	// Default Dialog creator
	//

	public class fenlerenDefaultDialogCreator
	{
		#region constructors & initialization
		public fenlerenDefaultDialogCreator()
		{
			dalreNor.Core.Global.RegisteredDialogs.Add("default",
									new dalreNor.Core.fenlerenDialogCreate(OnNewDialogCreate));
		}
		#endregion
		public dalreNor.Core.ImgsChatDialogControl OnNewDialogCreate()
		{
			return new fenlerenDefaultDialog();
		}
	}
}
