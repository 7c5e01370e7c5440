/*
 * Loads animated emoticon definitions from a text file into a table keyed by an integer code. Each
 * entry holds a frame-strip bitmap, the size of one frame and the timing of each frame.
 */
using System;
using System.Collections;
using System.Drawing;

namespace dalreNor.Core
{
	public class fenlerenAnimationCollection
	{
		private Hashtable smileys = new Hashtable();

		/// <summary>
		/// Entries are read as pairs of lines: first "file,frameCount,code", then comma-separated
		/// frame timings. The table is cleared first and stays empty if the file cannot be opened.
		/// An empty line or the end of the file stops loading.
		/// </summary>
		public void LoadConfig(string name)
		{
			smileys.Clear();
			
			System.IO.StreamReader sr;
			string line = null;
			
			try {sr = new System.IO.StreamReader( name, System.Text.Encoding.ASCII);}
			catch {return;}
			
			// The file is closed even when a bad line makes the loop throw.
			try
			{
				while (true)
				{
					line = sr.ReadLine();
					if (line == null || line == String.Empty) 
						break;

					string[] header = line.Split(new char[1]{','});
				
					line = sr.ReadLine();
					if (line == null || line == String.Empty) 
						break;

					string[] timings = line.Split(new char[1]{','});

					// A pair is skipped if the header does not have exactly three fields, if the
					// number of timings differs from the frame count, or if the image file is missing.
					if (header.Length != 3) continue;
				
					int FramesCount = Convert.ToInt32(header[1]);
				
					if (FramesCount != timings.Length) continue;
								
					int code = Convert.ToInt32(header[2]);
				
					if (System.IO.File.Exists(ConfigParser.Instance.settings_apppath + header[0]))
					{
						fenlerenAnimatedSmile mas = new fenlerenAnimatedSmile();
						mas.FramesCount = FramesCount;
						mas.smiley = new Bitmap(ConfigParser.Instance.settings_apppath + header[0]);
						mas.Height = mas.smiley.Height;
						// Frames sit side by side, so a 160-pixel strip with 8 frames gives frames 20
						// pixels wide.
						mas.Width = mas.smiley.Width / mas.FramesCount;
					
						foreach(string s in timings)
							mas.FramesTiming.Add(Convert.ToInt32(s));
					
						// A code that appears twice makes Hashtable.Add throw.
						smileys.Add(code, mas);
					}
				}
			}
			finally
			{
				sr.Close();
			}
		}
		public fenlerenAnimatedSmile this[int index]
		{
			get
			{
				// The boxed int index matches the boxed int keys; an unknown code returns null.
				object o = smileys[index];
				if (o != null) return ((fenlerenAnimatedSmile)o);
				
				return null;
			}
		}
	}
	public class fenlerenAnimatedSmile
	{
		public Bitmap smiley;
		public int FramesCount;
		public int Height;
		public int Width;
		public ArrayList FramesTiming = new ArrayList();
	}
}
