/*
 * Default chat-history control that wraps an fenlerenView. InitControl builds the view from
 * ConfigParser settings, so it must run before getControl or any message method; until then _view
 * is null. Auth requests and info replies become single coloured text lines, and other messages
 * become view items. Every addition scrolls the view to the end.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using dalreNor.Core;
using dalreNor.Controls.fenlerenView;
using dalreNor.Controls;

namespace dalreNor.Interface
{

	//
	// Default history output control
	//

	public class fenlerenDefaultDialog: ImgsChatDialogControl
	{
		fenlerenView _view;

		public fenlerenDefaultDialog()
		{
		}

		public void InitControl(Rectangle rect)
		{
		
			// In VGA mode the factor is 2 unless QVGA is forced, so smiley images are 32 pixels
			// tall instead of 16.
			int vgafact = 1;
			if (ConfigParser.Instance.settings_vgamode & (!ConfigParser.Instance.ReadBoolValue("interface_force_qvgamode",false)))
					vgafact = 2;

			_view = new fenlerenView(rect,true);
			(_view.templates[1]as fenlerenViewTemplateStringSmileys).ImagesHeight = 16*vgafact;
			
			_view.Font	= new Font("Tahoma",ConfigParser.Instance.ReadIntValue("interface_msgfontsize",8),FontStyle.Regular);
			_view.Images = ConfigParser.Instance.smileys;
			
			_view.AnimationEnabled = ConfigParser.Instance.ReadBoolValue("interface_animate_smileys",true);
		}


		public Control getControl()
		{
			return _view;
		}

		/// <summary>
		/// Auth requests are shown as a single line made of the message time, " &gt; " and the
		/// text. Every other message type is wrapped as an item built from the whole message.
		/// </summary>
		public void AddMessage(dalreNorMessage msg)
		{
			fenlerenViewItem newitm = null;

			if (msg.type == dalreNorMessageType.AuthRequest)
			{
				newitm = _view.AddItem(msg.msgtime + " > " + msg.msgtext,0,Color.Black,Color.Red);
			}
			else
			{
				newitm = new fenlerenViewItem(msg,2);
				_view.AddItem(newitm);
			}
			
			_view.ForceScrollToEnd(true);
		}

		/// <summary>
		/// Only InfoReply is shown. Messages of any other type passed here are dropped without
		/// notice.
		/// </summary>
		public void AddMessage(string msg, dalreNorMessageType type)
		{
			// выводим сообщение
			if (type == dalreNorMessageType.InfoReply)
				this.AddMessage(msg,Color.LightSkyBlue,Color.Black);
		}

		/// <summary>
		/// The colours are passed to AddItem with background first, which is the reverse of this
		/// method's parameter order.
		/// </summary>
		private void AddMessage(string msg, System.Drawing.Color ForeColor, System.Drawing.Color BackColor)
		{
			_view.AddItem(msg,0,BackColor,ForeColor);
			_view.ForceScrollToEnd(true);
			

		}
		public void Clear()
		{
			throw new Exception("The method or operation is not implemented.");
		}


		#region properties
		public string SelectedText 
		{
			get
			{
				return _view.SelectedText;
			}
			set
			{
				_view.SelectedText = value;
			}
		}
		#endregion

		/// <summary>
		/// The index is ignored, so this always scrolls to the end.
		/// </summary>
		public void ScrollToMessage(int msg)
		{
			_view.ForceScrollToEnd(true);
		}
		public void ScrollView(fenlerenChatDialogScrollDirection dir)
		{
		}
	}
}
