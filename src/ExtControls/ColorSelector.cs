/*
 * Shows a dialog form in which the user picks one of fourteen named base colors and a "Gamma"
 * offset from -200 to 200 in steps of 20, with a rectangle painted in the resulting color. Execute
 * first preselects the base color and offset nearest to the given color, then shows the form
 * modally. The Ok and Cancel menu items set the form's DialogResult, which closes it. The result
 * is the base color with the offset added to each channel and clamped to 0–255.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ExtControls
{
	/// <summary>
	/// This object is used to select the colors for tuning.
	/// </summary>
	public class ColorSelector
	{
		private Rectangle rectResult;
		private Form form = new Form();
		private ComboBox cbxBaseColor = new ComboBox();
		private Label lblGamma = new Label();
		private Label lblColor = new Label();
		private Label lblExample = new Label();
		private ComboBox cbxGamma = new ComboBox();
		private MenuItem miOk = new MenuItem();
		private MenuItem miCancel = new MenuItem();

		/// <summary>
		/// Names and Colors alternate: the name at index 2k is combo item k, and its Color is at
		/// 2k+1.
		/// </summary>
		private object[] colors = new object[]
		{
			"Blue",		Color.Blue,
			"Green",	Color.Green,
			"Red",		Color.Red,
			"Brown",	Color.Brown,
			"Yellow",	Color.Yellow,
			"Aqua",		Color.Aqua,
			"Orange",	Color.Orange,
			"Lime",		Color.Lime,
			"Pink",		Color.Pink,
			"Violet",	Color.Violet,
			"SeaGreen", Color.MediumSeaGreen,
			"Gray",		Color.Gray,
			"Black",	Color.Black,
			"White",	Color.White,
		};

		/// <summary>
		/// Basic constructor with initialization
		/// </summary>
		public ColorSelector()
		{
			// Layout unit: dy is the height of one text line plus one pixel, and dx, a third of
			// dy, is used for margins and spacing.
			int dy = (int)(form.CreateGraphics().MeasureString("#",form.Font).Height+1);
			int dx = dy/3;

			int cur_y= dx;
			
			form.Text = "Select color";
			form.Paint += new PaintEventHandler(form_Paint);

			//`base_color' label
			lblColor.Font = form.Font;
			lblColor.Text = "Base color:";
			lblColor.Top = cur_y;
			lblColor.Left= dx;
			lblColor.Width = form.Width-2*dx;
			lblColor.Height = dy+2;
			lblColor.Parent = form;
			cur_y += lblColor.Height;

			// Base color combo box
			cbxBaseColor.Left = dx;
			cbxBaseColor.Top = cur_y;
			cbxBaseColor.Height = 4*dy/3;
			cbxBaseColor.Width = form.Width-2*dx;
			cbxBaseColor.Parent = form;
			// Only the names, at even indices, become items, so SelectedIndex k maps back to
			// colors[2k+1].
			for(int i = 0; i < colors.Length; i+=2)
				cbxBaseColor.Items.Add(colors[i]);
					
			cur_y += cbxBaseColor.Height + dx;

			// `Gamma' label
			lblGamma.Text = "Gamma:";
			lblGamma.Top = cur_y;
			lblGamma.Left = dx;
			lblGamma.Width = form.Width-2*dx;
			lblGamma.Height = dy+2;
			lblGamma.Parent = form;
			cur_y += lblGamma.Height;

			// Gamma combo box
			cbxGamma.Top= cur_y;
			cbxGamma.Left= dx;
			cbxGamma.Width = 3*dy;
			cbxGamma.Height = dy;
			cbxGamma.Parent = form;
			cbxGamma.TabStop = true;
			// Adds 21 items, "-200" through "200".
			for(int i = -200; i <= 200; i+=20)
				cbxGamma.Items.Add(Convert.ToString(i));
			cur_y += cbxGamma.Height + dx;

			// `Result' label
			lblExample.Top = cur_y;
			lblExample.Text = "Result:";
			lblExample.Left = dx;
			lblExample.Width = form.Width-2*dx;
			lblExample.Height = dy;
			lblExample.Parent = form;
			cur_y += lblExample.Height;

			// Color sample
			rectResult = new Rectangle(dx,cur_y,form.Width-2*dx,2*dy);

			// MenuItems
			miOk.Click += new EventHandler(MenuItemClick);
			miCancel.Click += new EventHandler(MenuItemClick);
			form.Menu = new MainMenu();
			miOk.Text = "Ok";
			miCancel.Text = "Cancel";
			form.Menu.MenuItems.Add(miOk);
			form.Menu.MenuItems.Add(miCancel);

			cbxGamma.SelectedIndexChanged += new EventHandler(GammaChanged);
			cbxBaseColor.SelectedIndexChanged += new EventHandler(GammaChanged);
		}

		static private void ColorToYUV(Color color, out int Y, out int U, out int V)
		{
			int r = color.R;
			int g = color.G;
			int b = color.B;

			// Integer BT.601 RGB-to-YUV conversion with studio-range offsets; white (255,255,255)
			// gives Y 235, U 128 and V 128.
			Y =  16 + ((  66*r + 129*g +  25*b + 128) >> 8);
			U = 128 + (( -38*r -  74*g + 112*b + 128) >> 8);
			V = 128 + ((  112*r -  94*g -  18*b + 128) >> 8);
		}

		private void TuneColor(Color color)
		{
			int Y,U,V;
			Color closestColor = Color.White;

			ColorToYUV(color,out Y,out U,out V);

			int minDist = Int32.MaxValue;
			int best = -1;
			for(int i = 0; i < colors.Length; i+= 2)
			{
				Color cur_color = (Color)colors[i+1];
				int local_Y, local_U, local_V;
				ColorToYUV(cur_color,out local_Y, out local_U, out local_V);
				// The luma difference is divided by 16, so the match depends mostly on the U and V
				// differences and only weakly on brightness.
				int dist = (U-local_U)*(U-local_U) + (V-local_V)*(V-local_V) + (Y-local_Y)*(Y-local_Y)/16;
			
				if(dist < minDist)
				{
					minDist = dist;
					best = i/2;
					closestColor = cur_color;
				}
			}

			if(best != -1)
				cbxBaseColor.SelectedIndex = best;

			int R = color.R;
			int G = color.G;
			int B = color.B;

			minDist = Int32.MaxValue;
			best = -1;

			// With the base color fixed, tries every offset item and keeps the one whose adjusted
			// color is nearest to the input by plain RGB distance.
			for(int i = 0; i < cbxGamma.Items.Count; i++)
			{
				int gamma = Convert.ToInt32(cbxGamma.Items[i]);
				Color local_color = ColorFromColorAndGamma(closestColor,gamma);
				
				int dist = (R-local_color.R)*(R-local_color.R) + (G-local_color.G)*(G-local_color.G) + (B-local_color.B)*(B-local_color.B);
				if(dist < minDist)
				{
					minDist = dist;
					best = i;
				}
			}

			cbxGamma.SelectedIndex = best;
		}

		private void form_Paint(object sender, PaintEventArgs e)
		{
			e.Graphics.FillRectangle(new SolidBrush(GetColor()),rectResult);
			e.Graphics.DrawRectangle(ExtGraphics.blackPen,rectResult);
		}

		private void GammaChanged(object sender, EventArgs e)
		{
			if(sender == cbxBaseColor)
				cbxGamma.Text = "0";

			form.Invalidate(rectResult);
		}

		private static Color ColorFromColorAndGamma(Color color, int gamma)
		{
			int r = color.R+gamma;
			int g = color.G+gamma;
			int b = color.B+gamma;

			if(r < 0) r = 0;
			if(g < 0) g = 0;
			if(b < 0) b = 0;
			if(r > 255) r = 255;
			if(g > 255) g = 255;
			if(b > 255) b = 255;

			return Color.FromArgb(r,g,b);
		}

		private Color GetColor()
		{
			// Until both combos have a selection, the sample and the result are White.
			if(cbxBaseColor.SelectedIndex == -1 || cbxGamma.SelectedIndex == -1)
				return Color.White;

			Color base_color = (Color)colors[2*cbxBaseColor.SelectedIndex+1];

			// The offset is parsed from the combo's text, not from its selected item; a text that
			// is no number counts as 0.
			int gamma;
			if(!Int32.TryParse(cbxGamma.Text, out gamma))
				gamma = 0;
			return ColorFromColorAndGamma(base_color,gamma);
		}

		private void MenuItemClick(object sender, EventArgs e)
		{
			// Setting DialogResult on the modal form closes it and returns control to ShowDialog
			// in Execute.
			form.DialogResult = (sender == miOk)?
				DialogResult.OK:
				DialogResult.Cancel;
		}
		/// <summary>
		/// Execute color selector and returns selected color
		/// </summary>
		/// <param name="color">orginal color</param>
		/// <returns>tuned color</returns>
		public bool Execute(ref Color color)
		{
			TuneColor(color);

			form.ShowDialog();

			// Only Cancel leaves color unchanged; any other result gives color the previewed
			// value.
			if(form.DialogResult == DialogResult.Cancel)
				return false;

			color = GetColor();

			return true;
		}
	}
}
