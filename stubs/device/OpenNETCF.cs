/*
 * Stand-ins for the device parts of the OpenNETCF Smart Device Framework that the program calls.
 * The SDF wraps Windows Mobile's coredll.dll and cellcore.dll; here each member hands on to the
 * desktop framework: the scroll bar and double-click metrics and the colour dialog of Windows
 * Forms, the host's network interfaces as the connection manager's destinations, a time-zone
 * buffer that the coredll stand-in fills from the host clock, and an LED that reports its state on
 * the console (the vibrator of a phone is LED 1).
 */
using System;
using System.Collections;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace OpenNETCF.Runtime.InteropServices
{
	public static class MarshalEx
	{
		public static byte[] ReadByteArray(IntPtr baseAddr, int offset, int length)
		{
			byte[] data = new byte[length];
			Marshal.Copy(new IntPtr(baseAddr.ToInt64() + offset), data, 0, length);
			return data;
		}

		/// <summary>length is in bytes; the string ends at the first NUL.</summary>
		public static string PtrToStringUni(IntPtr baseAddr, int offset, int length)
		{
			string s = Encoding.Unicode.GetString(ReadByteArray(baseAddr, offset, length));
			int end = s.IndexOf('\0');
			return end < 0 ? s : s.Substring(0, end);
		}
	}
}

namespace OpenNETCF.Win32
{
	public enum TimeZoneState
	{
		Unknown = 0,
		Standard = 1,
		Daylight = 2,
		Invalid = -1
	}

	/// <summary>The native TIME_ZONE_INFORMATION buffer (172 bytes, Bias first).</summary>
	public class TimeZoneInformation
	{
		private byte[] data = new byte[172];

		public int Bias
		{
			get { return BitConverter.ToInt32(data, 0); }
		}

		public static implicit operator byte[](TimeZoneInformation tzi)
		{
			return tzi.data;
		}
	}

	public class SystemTime
	{
		private DateTime time;

		public static SystemTime FromDateTime(DateTime dt)
		{
			SystemTime st = new SystemTime();
			st.time = dt;
			return st;
		}

		/// <summary>The native SYSTEMTIME: eight little-endian words.</summary>
		public byte[] ToByteArray()
		{
			int[] fields = { time.Year, time.Month, (int)time.DayOfWeek, time.Day, time.Hour, time.Minute, time.Second, time.Millisecond };
			byte[] data = new byte[16];
			for (int i = 0; i < fields.Length; i++)
				BitConverter.GetBytes((ushort)fields[i]).CopyTo(data, i * 2);
			return data;
		}
	}
}

namespace OpenNETCF.Net
{
	public enum ConnectionMode
	{
		Synchronous,
		Asynchronous
	}

	public class DestinationInfoCollection : CollectionBase
	{
		public void Add(DestinationInfo di)
		{
			List.Add(di);
		}
	}

	/// <summary>
	/// The destinations are the host's network interfaces that are not down. Connecting dials
	/// nothing: it reports OnConnect when the chosen destination (or, for the default, any of
	/// them) is there, else OnConnectionFailed, from a worker thread as the device does.
	/// </summary>
	public class ConnectionManager
	{
		public event EventHandler OnConnect;
		public event EventHandler OnConnectionFailed;

		public DestinationInfoCollection EnumDestinations()
		{
			DestinationInfoCollection coll = new DestinationInfoCollection();
			MD5 md5 = MD5.Create();
			foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (ni.OperationalStatus == OperationalStatus.Down) continue;
				DestinationInfo di = new DestinationInfo();
				di.guid = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(ni.Id)));
				di.description = ni.Name;
				coll.Add(di);
			}
			return coll;
		}

		public void Connect()
		{
			Dial(Guid.Empty);
		}

		public void Connect(Guid destination, bool exclusive, ConnectionMode mode)
		{
			Dial(destination);
		}

		private void Dial(Guid destination)
		{
			ThreadPool.QueueUserWorkItem(delegate(object state)
			{
				bool found = false;
				foreach (DestinationInfo di in EnumDestinations())
					found |= destination == Guid.Empty || di.guid == destination;
				EventHandler handler = found ? OnConnect : OnConnectionFailed;
				if (handler != null) handler(this, EventArgs.Empty);
			});
		}
	}
}

namespace OpenNETCF.Windows.Forms
{
	public static class SystemInformationEx
	{
		public static int VerticalScrollBarWidth
		{
			get { return SystemInformation.VerticalScrollBarWidth; }
		}

		public static int HorizontalScrollBarHeight
		{
			get { return SystemInformation.HorizontalScrollBarHeight; }
		}

		/// <summary>In milliseconds.</summary>
		public static int DoubleClickTime
		{
			get { return SystemInformation.DoubleClickTime; }
		}
	}

	public class ColorDialog
	{
		private System.Windows.Forms.ColorDialog dialog = new System.Windows.Forms.ColorDialog();

		public Color Color
		{
			get { return dialog.Color; }
			set { dialog.Color = value; }
		}

		public DialogResult ShowDialog()
		{
			return dialog.ShowDialog();
		}
	}
}

namespace OpenNETCF.WindowsCE.Forms
{
	public class Led
	{
		public enum LedState
		{
			Off,
			On,
			Blink
		}

		public void SetLedStatus(int led, LedState state)
		{
			Console.WriteLine("LED {0}: {1}", led, state);
		}
	}
}
