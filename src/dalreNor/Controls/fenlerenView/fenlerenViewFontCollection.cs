using System.Collections;
using System.Drawing;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// Fonts of a view by id. Add hands out ids 0, 1, 2 in order and gives the same id again for
    /// the same name, size and style, since templates add their fonts on every layout pass.
    /// </summary>
    public class fenlerenViewFontCollection
    {
        private ArrayList _fonts = new ArrayList();
        private Hashtable _ids = new Hashtable();

        public int Add(string name, float size, FontStyle style)
        {
            string key = name + "|" + size + "|" + style;
            object id = _ids[key];
            if (id != null)
                return (int)id;
            _fonts.Add(new Font(name, size, style));
            _ids[key] = _fonts.Count - 1;
            return _fonts.Count - 1;
        }

        public Font this[int id]
        {
            get { return (Font)_fonts[id]; }
        }

        public void Clear()
        {
            _fonts.Clear();
            _ids.Clear();
        }
    }
}
