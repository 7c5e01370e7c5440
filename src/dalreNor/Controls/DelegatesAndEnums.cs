/*
 * Declares a selection callback and the view's click callback, plus enumerations for the kinds of
 * embedded controls, block content and block border style used by the view.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using OpenNETCF.Win32;

using dalreNor;
using dalreNor.Controls;

namespace dalreNor.Controls
{
	#region Delegates
	public delegate void SelectedHandler(object sender, System.EventArgs e);
	#endregion
}

namespace dalreNor.Controls.fenlerenView
{
	#region Delegates
	/// <summary>
	/// The click data arrives as a typed fenlerenViewClickData rather than EventArgs, so handlers
	/// read it directly without casting.
	/// </summary>
	public delegate void fenlerenViewOnClick(object sender, fenlerenViewClickData eventdata);
	#endregion
	
	#region Enumirations
	public enum fenlerenViewControlTypes
	{
		None = 0,
		Checkbox = 1,
		Textbox = 2,
		Combobox = 3,
		Color = 4,
		PasswordText = 5,
		Label = 6,
	}
	/// <summary>
	/// The explicit numbers keep stored or compared values stable if members are reordered.
	/// </summary>
	public enum fenlerenViewBlockType
	{
		None = 0,
		Text = 1,
		Image = 2,
		Custom = 3,
	}
	public enum fenlerenViewBlockStyle
	{
		None = 0,
		Bordered = 1,
	}
	#endregion
}
