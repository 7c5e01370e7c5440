/*
 * Ordered list of view blocks that also stores a height value. The collection only stores the
 * height and resets it in Clear; Add and RemoveRange leave it unchanged.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections;

namespace dalreNor.Controls.fenlerenView
{
	public class fenlerenViewBlockCollection: ImgsViewBlockCollection
	{
		public Font DefaultFont = null;
	
		private ArrayList _elems = null;
		public int _height = 0;
		
		public virtual void Clear()
		{
			_elems.Clear();
			_height = 0;
		}

		public int Height
		{
			get
			{
				return _height;
			}
			set
			{
				_height = value;
			}
		}

		public fenlerenViewBlockCollection()
		{
			_elems = new ArrayList();
		}
		/// <summary>
		/// The setter ignores an out-of-range key without error, but the getter throws for one.
		/// </summary>
		public virtual fenlerenViewBlock this[int key] 
		{
			get 
			{
				return (fenlerenViewBlock)_elems[key];
			}
			set
			{
				if (_elems.Count > key)
					_elems[key] = value;
			}
		}

		public virtual int Add(fenlerenViewBlock block) 
		{
			return _elems.Add(block);
		}

		/// <summary>
		/// A position at or beyond Count is ignored, so Insert cannot append; use Add for that.
		/// </summary>
		public void Insert(int pos, fenlerenViewBlock block)
		{
			if (pos < _elems.Count)
				_elems.Insert(pos,block);
		}

		/// <summary>
		/// Unlike Insert, an out-of-range range is not checked here, so ArrayList throws.
		/// </summary>
		public void RemoveRange(int pos, int count)
		{
			_elems.RemoveRange(pos,count);
		}
		public virtual int Count
		{
			get
			{
				return _elems.Count;
			}
		}
	} 
}
