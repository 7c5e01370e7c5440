/*
 * Declares a native window-handle contract and two enumerations of Win32 numeric constants: system
 * metric indices and window style bits. There is no logic here. The values only mean something
 * once they are passed to native window calls elsewhere. SM is internal, so only this assembly can
 * use it, while IWin32Window, WS and WS_EX are public.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace OpenNETCF.Windows.Forms
{
	/// <summary>
	/// Exposes the handle of a native window
	/// </summary>
	public interface IWin32Window
	{
		/// <summary>
		/// The raw native window handle, carried as IntPtr so that the same code works on 32-bit
		/// and 64-bit pointer sizes.
		/// </summary>
		IntPtr Handle { get; }
	}

	/// <summary>
	/// Defines system metrics parameters
	/// </summary>
	internal enum SM
	{
		/// <summary>
		/// The members carry the same numbers as the Win32 SM_ system metric indices, and each is a
		/// selector for one metric rather than a bit flag; the gaps in the numbering are indices
		/// that have no member here.
		/// </summary>
		CXSCREEN =              0,
		CYSCREEN =              1,
		CXVSCROLL  =            2,
		CYHSCROLL =             3,
		CYCAPTION =             4,
		CXBORDER =              5,
		CYBORDER =              6,
		CXDLGFRAME =            7,
		CYDLGFRAME =            8,
		CXICON =               11,
		CYICON =               12,
		CXCURSOR =             13,
		CYCURSOR =             14,
		CYMENU =               15,
		CXFULLSCREEN =         16,
		CYFULLSCREEN =         17,
		MOUSEPRESENT =         19,
		CYVSCROLL =            20,
		CXHSCROLL =            21,
		DEBUG =                22,
		CXDOUBLECLK =          36,
		CYDOUBLECLK =          37,
		CXICONSPACING =        38,
		CYICONSPACING =        39,
		CXEDGE =               45,
		CYEDGE =               46,
		CXSMICON =             49,
		CYSMICON =             50,
		XVIRTUALSCREEN =       76,		// Multi-Monitor
		YVIRTUALSCREEN =       77,		// Multi-Monitor
		CXVIRTUALSCREEN =      78,		// Multi-Monitor
		CYVIRTUALSCREEN =      79,		// Multi-Monitor
		CMONITORS =            80,		// Multi-Monitor
		SAMEDISPLAYFORMAT	=  81,		// Multi-Monitor
	}
}

namespace OpenNETCF.Win32
{
	/// <summary>
	/// Defines Window Styles available for use with the Win32 API
	/// </summary>
	[Flags]
	public enum WS :int
	{
		/// <summary>
		/// Several names share one value (CAPTION, OVERLAPPED, OVERLAPPEDWINDOW and TILED are all
		/// 0x00C00000), so Enum.ToString and Enum.IsDefined cannot tell them apart, and a combined
		/// value prints under whichever name the runtime picks.
		/// </summary>
		BORDER              = 0x00800000,
		CAPTION             = 0x00C00000,
		CHILD               = 0x40000000,
		CHILDWINDOW         = 0x40000000,
		CLIPSIBLINGS        = 0x04000000,
		DISABLED            = 0x08000000,
		DLGFRAME            = 0x00400000,
		GROUP               = 0x00020000,
		HSCROLL             = 0x00100000,
		ICONIC			= 0x20000000,
		MAXIMIZE            = 0x01000000,
		MAXIMIZEBOX         = 0x00020000,
		MINIMIZE            = 0x20000000,
		MINIMIZEBOX         = 0x00010000,
		OVERLAPPED          = 0x00C00000,
		OVERLAPPEDWINDOW    = 0x00C00000,
		/// <summary>
		/// 0x80000000 does not fit a positive int, so unchecked reinterprets it as the negative int
		/// with the same bit pattern, which keeps the sign bit as the flag.
		/// </summary>
		POPUP               = unchecked((int)0x80000000),
		POPUPWINDOW         = unchecked((int)0x80880000),
		SIZEBOX             = 0x00040000,
		SYSMENU             = 0x00080000,
		TABSTOP             = 0x00010000,
		THICKFRAME          = 0x00040000,
		TILED               = 0x00C00000,
		TILEDWINDOW         = 0x00C80000,
		VISIBLE             = 0x10000000,
		VSCROLL             = 0x00200000
	}

	/// <summary>
	/// Defines Extended Window Styles available for use with the Win32 API
	/// </summary>
	[Flags]
	public enum WS_EX
	{
		ACCEPTFILES			= 0x00000010,
		APPWINDOW           = 0x00040000,
		CLIENTEDGE			= 0x00000200,
		DLGMODALFRAME		= 0x00000001,
		/// <summary>
		/// LEFT, LTRREADING, RIGHTSCROLLBAR and NONE are zero, the default layout, so OR-ing them
		/// into a style changes nothing and a test with HasFlag always reports them as set.
		/// </summary>
		LEFT                = 0x00000000,
		LEFTSCROLLBAR       = 0x00004000,
		LTRREADING          = 0x00000000,
		MDICHILD            = 0x00000040,
		NOACTIVATE          = 0x08000000,
		NOANIMATION         = 0x04000000,
		NOPARENTNOTIFY      = 0x00000004,
		OVERLAPPEDWINDOW    = 0x00000300,
		PALETTEWINDOW       = 0x00000188,
		RIGHT               = 0x00001000,
		RIGHTSCROLLBAR      = 0x00000000,
		RTLREADING          = 0x00002000,
		STATICEDGE          = 0x00020000,
		TOOLWINDOW          = 0x00000080,
		TOPMOST             = 0x00000008,
		TRANSPARENT         = 0x00000020,
		WINDOWEDGE          = 0x00000100,
		NONE                = 0x00000000,
	}
}
