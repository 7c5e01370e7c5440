/*
 * Shows every emoticon from one horizontal strip bitmap in a grid sized to the main window's
 * width, and appends the matching text code to the contact's message box when a cell is tapped.
 * The constructor reads the strip and a space-separated list of code/cell pairs from the shared
 * configuration. ReCalculateSizes derives the column, row and left-offset layout that painting,
 * hit-testing and the Resize handler all share. It is rerun before each paint and height query, so
 * the layout follows the main window's width.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Windows.Forms;

using dalreNor.Core;

namespace dalreNor.Plugins.Smiles
{
	/// <summary>
	/// Summary description for SmilesForm.
	/// </summary>
	public class SmilesForm : System.Windows.Forms.Form
	{
	    private System.ComponentModel.Container components;


        private Bitmap _bmpSmiles;
        private int _scLeft;
        private int _scTop;
        private int _scRight ;
        private int _scBottom;
        private int _scWidth;
        private int _scHeight;
        private int _cols;
        /// <summary>
        /// Each emoticon is a square whose side is the strip's height.
        /// </summary>
        private int _smWH ; // height of image 
        private int _rows;

        public ContactItem ci;

        /// <summary>
        /// Holds alternating entries: even indices are text codes and odd indices are cell numbers
        /// in the strip.
        /// </summary>
        string[] smileys_def;
        int smileys_count;

	    private ImageAttributes attr;

        public SmilesForm()
		{
			InitializeComponent();
           _bmpSmiles = ConfigParser.Instance.smileys;
           smileys_def = ConfigParser.Instance.settings_smileys.Split(' ');
           // Only the even entries, the codes, get underscores turned into spaces, because a space
           // inside a code would otherwise break the pairing made by the split.
           for (int i = 0; i < smileys_def.Length; i += 2)
           {
               smileys_def[i] = smileys_def[i].Replace('_', ' ');
           }
            _smWH = _bmpSmiles.Height;
            // With a 15-pixel-high strip 450 pixels wide, this gives 30 emoticons.
            smileys_count = _bmpSmiles.Width / _smWH;
            
            attr = new ImageAttributes();
            // The strip's top-left pixel colour is made transparent when cells are drawn.
            Color col = ConfigParser.Instance.smileys.GetPixel(0, 0);
            attr.SetColorKey(col, col);

            this.Resize += new EventHandler(SmilesForm_Resize);
		}

		#region Code related to handle Dispose properly, shouldn't change in most cases

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion			

		#region Override methods

        private void ReCalculateSizes()
        {
            
            _scLeft = 2;
            _scTop = 1;
            _scRight = Global.MainForm.ClientRectangle.Width - 2;
            _scBottom = Global.MainForm.ClientRectangle.Bottom - 1;
            
            _scWidth = _scRight - _scLeft;
            _scHeight = _scBottom - _scTop;
            // Example: a width of 240 gives _scWidth 236, and with _smWH 15 that is 236/16 = 14
            // columns. The 12 pixels left over move _scLeft to 2 + 6 = 8, centring the grid.
            _cols = _scWidth / (_smWH + 1);
            _scLeft += (_scWidth - (_cols * (_smWH + 1))) / 2;

            // Rounds up, so 30 emoticons in 14 columns need 3 rows.
            _rows = smileys_count / _cols;
            if ((_rows * _cols) < smileys_count)
            {
                _rows++;
            }

        }

        public int ActualHeight
        {
            get
            {
                ReCalculateSizes();
                // The extra 2 pixels leave room for the one-pixel border drawn in OnPaint.
                return  _rows * _smWH + 2; 
            }
        }

		protected override void OnPaint(PaintEventArgs e)
		{
            // The grid is drawn into an offscreen bitmap and then copied to the screen in one
            // call.
            Bitmap bmp = new Bitmap(this.Width, this.Height);
            Graphics gr = Graphics.FromImage(bmp);
            gr.Clear(Color.LightGray);
            Pen pn = new Pen(Color.Black);
            gr.DrawRectangle(pn, 0, 0, this.Width - 1, this.Height - 1);


            ReCalculateSizes();
            
            Rectangle dstrect = new Rectangle(0, 0, 0, 0);
            for (int r = 0; r < _rows; r++)
            {
                for (int c = 0; c < _cols; c++)
                {
                    int dstX = _scLeft + c * _smWH + 1;
                    int dstY = _scTop + r * _smWH;
                    int dstW = _smWH;
                    int dstH = _smWH;
            
                    dstrect = new Rectangle(dstX, dstY, dstW, dstH);
                    // The cell index times the side length picks the source square from the strip.
                    gr.DrawImage(_bmpSmiles, dstrect, (r * _cols + c) * _smWH, 0, _smWH, _smWH,
                                                  GraphicsUnit.Pixel, attr);
                }
            }

            e.Graphics.DrawImage(bmp, 0, 0);
            bmp.Dispose();
            gr.Dispose();
            pn.Dispose();

			base.OnPaint (e);
		}

		#endregion

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            
            Close();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            
            // Maps the tap back through the same offsets OnPaint used. With _scLeft 8 and _smWH
            // 15, a tap at (40, 20) gives x 31, so c is 2 and r is 1, which is cell 1 × 14 + 2 =
            // 16.
            int x = e.X - _scLeft - 1;
            if (x < 0)
            {
                base.OnMouseUp(e);
                return;
            }
            int c = x / _smWH;

            if (c >= _cols)
            {
                base.OnMouseUp(e);
                return;
            }
    
    
            int r = (e.Y - 1) / _smWH;


            int cell = r * _cols + c;

            // Steps through the cell numbers only. The bound keeps i - 1 within the array.
            for (int i = 1; i <= smileys_def.Length-1; i+=2)
            {
                  int cellid = Convert.ToInt32(smileys_def[i]);
                if (cellid == cell)
                {
                    try
                    {
                        ci.iface.stb.Text += " " + smileys_def[i - 1] + " ";
                        
                      
                        // Moves the caret to the end and scrolls, so the inserted code is visible.
                        ci.iface.stb.SelectionStart = ci.iface.stb.Text.Length;

                        ci.iface.stb.ScrollToCaret();

                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show(ex.Message);
                    }
                    break;
                }
            }
            base.OnMouseUp(e);
        }

        private void SmilesForm_Resize(object sender, EventArgs e)
        {
            // Keeps the width but forces the height to fit the grid.
            this.Size = new Size(this.Width, ActualHeight);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.Size = new System.Drawing.Size(300,300);
            this.Text = "SmilesForm";

            this.Menu = new System.Windows.Forms.MainMenu();


        }
	}
}
