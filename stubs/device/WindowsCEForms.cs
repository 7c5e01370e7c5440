/*
 * Stand-in for the device's Microsoft.WindowsCE.Forms assembly (.NET Compact Framework), which
 * exists only on Windows Mobile. InputPanel is the soft keyboard: a desktop has a hardware one, so
 * the panel takes no room. Notification is the device's balloon: here a small window showing the
 * text, with one button for each link in it; a click submits that link's href, and the balloon
 * reports when it is shown and hidden.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
	public class InputPanel : Component
	{
		private bool enabled;

		public event EventHandler EnabledChanged;

		public bool Enabled
		{
			get { return enabled; }
			// Setting Enabled only stores the flag and raises EnabledChanged when it changes;
			// unlike the device's InputPanel, no soft keyboard is shown or hidden.
			set
			{
				if (enabled == value) return;
				enabled = value;
				if (EnabledChanged != null) EnabledChanged(this, EventArgs.Empty);
			}
		}

		public Rectangle Bounds
		{
			get { return new Rectangle(0, Screen.PrimaryScreen.WorkingArea.Bottom, Screen.PrimaryScreen.WorkingArea.Width, 0); }
		}
	}

	public class BalloonChangedEventArgs : EventArgs
	{
		private bool visible;
		public BalloonChangedEventArgs(bool visible) { this.visible = visible; }
		public bool Visible { get { return visible; } }
	}

	public class ResponseSubmittedEventArgs : EventArgs
	{
		private string response;
		public ResponseSubmittedEventArgs(string response) { this.response = response; }
		public string Response { get { return response; } }
	}

	public delegate void BalloonChangedEventHandler(object sender, BalloonChangedEventArgs e);
	public delegate void ResponseSubmittedEventHandler(object sender, ResponseSubmittedEventArgs e);

	public class Notification : Component
	{
		private Form balloon;
		private Timer timer;
		private bool visible;

		public int InitialDuration;
		public string Text = "";
		public Icon Icon;

		public event ResponseSubmittedEventHandler ResponseSubmitted;
		public event BalloonChangedEventHandler BalloonChanged;

		public bool Visible
		{
			get { return visible; }
			set
			{
				if (visible == value) return;
				visible = value;
				if (visible) Show(); else Hide();
				if (BalloonChanged != null) BalloonChanged(this, new BalloonChangedEventArgs(visible));
			}
		}

		private void Show()
		{
			balloon = new Form();
			balloon.FormBorderStyle = FormBorderStyle.FixedToolWindow;
			balloon.StartPosition = FormStartPosition.Manual;
			balloon.ShowInTaskbar = false;
			balloon.TopMost = true;
			balloon.Text = "";
			if (Icon != null) balloon.Icon = Icon;
			Rectangle area = Screen.PrimaryScreen.WorkingArea;
			balloon.Bounds = new Rectangle(area.Left + 10, area.Top + 30, area.Width - 20, 110);

			FlowLayoutPanel links = new FlowLayoutPanel();
			links.Dock = DockStyle.Bottom;
			links.Height = 30;
			foreach (Match m in Regex.Matches(Text, "<a href=([^>\\s]*)>(.*?)</a>", RegexOptions.IgnoreCase))
			{
				Button b = new Button();
				b.Text = PlainText(m.Groups[2].Value);
				b.Tag = m.Groups[1].Value;
				b.AutoSize = true;
				b.Click += new EventHandler(link_Click);
				links.Controls.Add(b);
			}
			Label body = new Label();
			body.Dock = DockStyle.Fill;
			body.UseMnemonic = false;
			body.Text = PlainText(Regex.Replace(Text, "<hr>.*$", "", RegexOptions.IgnoreCase | RegexOptions.Singleline));
			balloon.Controls.Add(body);
			balloon.Controls.Add(links);
			balloon.FormClosing += new FormClosingEventHandler(balloon_FormClosing);
			balloon.Show();

			if (InitialDuration > 0)
			{
				timer = new Timer();
				timer.Interval = InitialDuration * 1000;
				timer.Tick += new EventHandler(timer_Tick);
				timer.Start();
			}
		}

		private void Hide()
		{
			if (timer != null) { timer.Dispose(); timer = null; }
			if (balloon == null) return;
			Form f = balloon;
			balloon = null;
			f.FormClosing -= new FormClosingEventHandler(balloon_FormClosing);
			f.Close();
		}

		private static string PlainText(string html)
		{
			string s = Regex.Replace(html, "<br>", "\n", RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<[^>]*>", "");
			return s.Replace("&nbsp", " ").Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&amp;", "&");
		}

		private void timer_Tick(object sender, EventArgs e)
		{
			Visible = false;
		}

		private void balloon_FormClosing(object sender, FormClosingEventArgs e)
		{
			balloon = null;
			Visible = false;
		}

		private void link_Click(object sender, EventArgs e)
		{
			if (ResponseSubmitted != null) ResponseSubmitted(this, new ResponseSubmittedEventArgs((string)((Button)sender).Tag));
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing) Hide();
			base.Dispose(disposing);
		}
	}
}
