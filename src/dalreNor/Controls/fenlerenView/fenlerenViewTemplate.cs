/*
 * Base class for display templates. It owns a default font and a 1x1 bitmap with a Graphics on it,
 * which gives subclasses a drawing surface not tied to any control, plus a shared width and
 * colors. Subclasses must override CalcModule, which here only throws.
 */
using System;
using System.Drawing;

namespace dalreNor.Controls.fenlerenView
{
    public class fenlerenViewTemplate : IDisposable, ImgsViewTemplate
    {
        protected Font _basefont;
        // The font made by the constructor, the only one the template owns.
        private Font _ownfont;
        protected Bitmap bmp;
        protected Graphics g;
        protected int _width;


        public Color ForeColor
        {
            get { return _forecolor; }
            set { _forecolor = value; }
        }

        public Color BackColor
        {
            get { return _backcolor; }
            set { _backcolor = value; }
        }

        protected int DefaultFontID = -1;
        protected Color _forecolor = Color.Black;
        protected Color _backcolor = Color.White;

        public fenlerenViewTemplate()
        {
            _basefont = new Font("Verdana", 8, FontStyle.Regular);
            _ownfont = _basefont;
            bmp = new Bitmap(1, 1);
            g = Graphics.FromImage(bmp);
        }

        public int Width
        {
            get { return _width; }
            // Width and GetWidth/SetWidth read and write the same field.
            set { _width = value; }
        }

        

        #region IDisposable Members

        /// <summary>
        /// Disposes the template's own font, not one assigned to DefaultFont, which stays with the
        /// font collection or whoever passed it.
        /// </summary>
        public void Dispose()
        {
            _ownfont.Dispose();
            bmp.Dispose();
            g.Dispose();
        }

        #endregion


        #region ImgsViewTemplate Members

        public virtual ImgsViewBlockCollection CalcModule(object[] values,   ref ImgsViewBlockCollection coll,  ref fenlerenViewTemplateCollection templ,  ref fenlerenViewFontCollection fonts)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public virtual void SetColors(Color ForeColor, Color BackColor)
        {
            // Stores the colors for subclasses; the ForeColor and BackColor properties read the
            // same fields.
            _backcolor = BackColor;
            _forecolor = ForeColor;
        }

        #endregion

        public int GetWidth()
        {
            return _width;
        }

        public void SetWidth(int value)
        {
            this._width = value;
        }
        
        public Font DefaultFont
        {
            get { return _basefont; }
            // The replaced font is not disposed here.
            set { _basefont = value; }
        }
    }
}
