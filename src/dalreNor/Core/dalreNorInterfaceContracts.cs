/*
 * Contracts between the core and its interface parts: a chat view that can scroll to its end, a
 * pluggable chat dialog control, configuration and module-info plugins, and delegates for generic
 * events and for creating dialogs. Implementations are chosen at runtime through
 * fenlerenDialogCreate.
 */
using System.Drawing;
using System.Windows.Forms;
using OpenNETCF.Windows.Forms;
using dalreNor;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using dalreNor.Plugins.icq;

namespace dalreNor.Core
{
	#region Interfaces
	public interface ImgsChatView
	{
		void ForceScrollToEnd(bool focus);
	}
	public enum fenlerenChatDialogScrollDirection
	{
		Forward,
		Backward
	}
	public interface ImgsChatDialogControl
	{
		/// <summary>
		/// Exposes the underlying Windows Forms control so the host can place it in its own layout,
		/// while InitControl supplies the bounds it should occupy.
		/// </summary>
		Control getControl();
		void InitControl(Rectangle rect);
		void AddMessage(dalreNorMessage msg);
		/// <summary>
		/// The overload that takes a string pairs the text with an dalreNorMessageType, so short
		/// system lines such as auth requests or info replies can be shown without building a full
		/// dalreNorMessage.
		/// </summary>
		void AddMessage(string msg, dalreNorMessageType type);
		string SelectedText {get; set; }
		void Clear();
		void ScrollToMessage(int msg);
		void ScrollView(fenlerenChatDialogScrollDirection dir);
	}
	public interface dalreNorConfigControlPlugin
	{
		dalreNor.Controls.fenlerenViewTreeSettings_Section StartConfig(dalreNor.Controls.fenlerenTab tabControl);
		dalreNor.Controls.fenlerenViewTreeSettings_Section MinimalConfig();
		void ReadConfig();
		void CloseConfig();
	}
	public interface dalreNorModuleInfo
	{
		string GetModuleInfo();
		bool OverrideBackground {get;}
	}

	#endregion

	#region Delegates
	public delegate void dalreNorEvent(object eventdata);
	/// <summary>
	/// A factory with no arguments: the caller gets a new dialog control and must still call
	/// InitControl with a rectangle before the control has its layout.
	/// </summary>
	public delegate ImgsChatDialogControl fenlerenDialogCreate();
	#endregion
}
