/*
 * Paints a grid of 24-pixel icons cut from an embedded GIF strip, scaled to square cells that fill
 * the control's width. OnPaint reruns ReCalculateSizes on every paint, so the grid follows the
 * current size. It then draws into an offscreen bitmap and copies that to the screen in one call.
 */
namespace dalreNor.Plugins.Smiles
{
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Reflection;
    using System.Windows.Forms;
    
    public class SmilesWindow : Control
    {

        private Bitmap _bmpSmiles;

        private int _scLeft;
        private int _scTop;
        private int _scRight;
        private int _scBottom;

        private int _scWidth;
        private int _scHeight;

        private int _cols;

        private int _smWidth;
        private int _smHeight;

        private int _rows;

        public SmilesWindow()
            : base()
        {

            System.Reflection.Assembly thisAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            this._bmpSmiles = new System.Drawing.Bitmap(thisAssembly.GetManifestResourceStream("dalreNor.Plugins.SelectSmileys.smiles_toolbar.gif"));
        }

        /// <summary>
        /// Insets a 1-pixel border, fits as many 24-pixel columns as the inner width allows and
        /// spreads the spare width over them. For Width 70 the inner width is 68, giving 2 columns
        /// and 20 spare pixels, so cells are 24 + 10 = 34 pixels square. A Width below 26 gives
        /// zero columns, and the division then throws DivideByZeroException.
        /// </summary>
        private void ReCalculateSizes()
        {
            
            this._scLeft = 1;
            this._scTop = 1;
            this._scRight = this.Width - 1;
            this._scBottom = this.Height - 1;
                        
            this._scWidth = this._scRight - this._scLeft;
            this._scHeight = this._scBottom - this._scTop;

            this._cols = this._scWidth / 24;

            this._smWidth = 24 + (this._scWidth - this._cols * 24) / this._cols;
            this._smHeight = this._smWidth;
                        
            // The strip is read as 28 icons of 24 pixels; rows round up, so a partial last row is
            // drawn too.
            this._rows = (28 + this._cols - 1) / this._cols;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Bitmap bmp = new Bitmap(this.Width, this.Height);
            Graphics g = Graphics.FromImage(bmp);
            g.Clear(Color.LightGray);            
            Pen p = new Pen(Color.Black);
            g.DrawRectangle(p, 0,0, Width-1, Height-1);
            
            ImageAttributes imgattr = new ImageAttributes();
            // Pure white pixels of the strip are drawn transparent, so the light gray background
            // shows through.
            imgattr.SetColorKey(Color.FromArgb(255, 255, 255), Color.FromArgb(255, 255, 255));

            this.ReCalculateSizes();

            Rectangle r = new Rectangle(0, 0, 0, 0);
            for (int i = 0; i < this._rows; i++)
            {
                for (int j = 0; j < this._cols; j++)
                {
                    int x = this._scLeft + j * this._smWidth;
                    int y = this._scTop + i * this._smHeight;
                    int w = this._smWidth;
                    int h = this._smHeight;
                    r = new Rectangle(x, y, w, h);
                    // Cell index i * _cols + j selects the source icon at x = index * 24, which is
                    // scaled from 24 by 24 pixels to the cell size.
                    g.DrawImage(this._bmpSmiles, r, (i * this._cols + j) * 24, 0, 24, 24, GraphicsUnit.Pixel, imgattr);
                }
            }

            e.Graphics.DrawImage(bmp, 0, 0);
            bmp.Dispose();
            g.Dispose();
            p.Dispose();
            base.OnPaint(e);
        }
    }
}
