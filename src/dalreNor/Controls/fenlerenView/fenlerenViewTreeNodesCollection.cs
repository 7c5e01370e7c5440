/*
 * Keeps the nodes of an fenlerenViewTree in one flat, ordered list, where each node carries its own
 * Level and IsGroup flag, so children follow their parent instead of sitting in nested lists. Add
 * places a node by sorted insertion unless DisableSorting is set, and records this collection as
 * the node's Nodes owner. Removing a node also decrements the ChildCount of the nearest preceding
 * node one level up. Add reads parent.owner, so parent must be set before the first Add.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using OpenNETCF.Net;
using OpenNETCF.Win32;
using dalreNor.Plugins;
using dalreNor.Controls;
namespace dalreNor.Controls.fenlerenView
{
	public class fenlerenViewTreeNodesCollection
	{
		private ArrayList _elems = new ArrayList();

		public bool DisableSorting;
		public fenlerenViewNodeCollection parent;

		public void Clear()
		{
			_elems.Clear();
		}

		public int Count
		{
			get
			{
				return _elems.Count;
			}
		}

		public int GetIndex(fenlerenViewTreeNode node)
		{
			return _elems.IndexOf(node);
		}

		public fenlerenViewTreeNode FindByCaption(string caption, bool isGroup)
		{
			foreach (fenlerenViewTreeNode elem in _elems)
			{
				if (elem.Text == caption && elem.IsGroup == isGroup)
					return elem;
			}
			return null;
		}

		public fenlerenViewTreeNode this[int index]
		{
			get
			{
				// An index at or past Count returns null instead of throwing, and the setter
				// ignores such an index.
				if (index >= _elems.Count)
					return null;
				return (fenlerenViewTreeNode)_elems[index];
			}
			set
			{
				if (index < _elems.Count)
					_elems[index] = value;
			}
		}
		public int Add(fenlerenViewTreeNode node)
		{
			fenlerenViewTree treeview = parent.owner;
			int i;
			// Gives the number of images in the tree's image strip: the strip width divided by the
			// first template column's image height. For example, a 160-pixel strip with 16-pixel
			// images gives 10.
			int imageHeight = (treeview.templates[0] as fenlerenViewTemplateColumn).ImagesHeight;
			node.ImageLineCount = treeview.Images.Width / imageHeight;
			node.Nodes = this;

			if (this.DisableSorting == true)
				return _elems.Add(node);

			// A group goes in front of the first visible group for which
			// CompareStringsMax(node.Text, other.Text) returns false. Hidden groups and the groups'
			// rows are passed over; if no group qualifies, the new group goes after the last group's
			// rows, in front of the first top-level row, or at the end.
			if (node.IsGroup) // first make list of groups sorted
			{
				for (i = 0; i < _elems.Count; i++)
				{
					if (this[i].IsGroup)
					{
						if (this[i].Visible)
						{
							if (!node.CompareStringsMax(node.Text, this[i].Text))
							{
								return InsertAt(i, node);
							}
						}
					}
					else if (this[i].Level == 0) break;
				}
				// no bigger visible group found
				return InsertAt(i, node);
			}

			// if this is not the group do some tricks
			for (i = 0; i < _elems.Count; i++)
			{
				// Other nodes are compared only with visible non-group nodes whose Level is not
				// deeper than their own. When no node qualifies, the loop ends with i equal to
				// Count, so the node is appended.
				if (!this[i].IsGroup)
				{
					if (this[i].Level <= node.Level)
					{
						if (this[i].Visible)
						{
							if (!node.CompareStringsMax(node.Text, this[i].Text))
							{
								// this one is bigger, just insert it
								return InsertAt(i, node);
							}
						}
					}
				}
			}
			// we didn't find any visible element -> just add this to the list
			return InsertAt(i, node);
		}
		public int InsertAt(int index, fenlerenViewTreeNode node)
		{
			_elems.Insert(index, node);
			node.Nodes = this;
			return index;
		}
		public void Remove(fenlerenViewTreeNode node)
		{
			// The backward walk relies on a parent appearing earlier in the flat list. It stops at
			// the first node exactly one level up and decrements its ChildCount.
			if (node.Level > 0)
			{
				int index = GetIndex(node);
				for (int i = index - 1; i >= 0; i--)
				{
					fenlerenViewTreeNode tn = this[i];
					if (tn.Level == node.Level - 1)
					{
						tn.ChildCount--;
						break;
					}
				}
			}
			_elems.Remove(node);
		}
		public void Remove(int index)
		{
			_elems.RemoveAt(index);
		}
	}
}
