/*
 * Lays out one chat message as two blocks appended to the shared coll: a header with the time and
 * bold nickname, then the body text. It does no drawing itself; templ[0] renders the header and
 * templ[1] the body. Both run with the same coll, templ and fonts.
 */
using System.Drawing;

using dalreNor.Core;

namespace dalreNor.Controls.fenlerenView
{
    public class fenlerenViewTemplateSkypeStyle : fenlerenViewTemplate
    {
        public fenlerenViewTemplateSkypeStyle() {
        }

        public override ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection coll,
                ref fenlerenViewTemplateCollection templ, ref fenlerenViewFontCollection fonts) {
            // An empty array returns the collection unchanged; otherwise only the first element is
            // read and it must be an dalreNorMessage.
            if( values.Length == 0 )
                return coll;

            dalreNorMessage msg = (dalreNorMessage)values[0];

            // Incoming is blue on light sky blue, and outgoing is black on light gray. Any other
            // direction keeps the current colors, which after an earlier call are the white and
            // black set below.
            switch( msg.direction ) {
                case dalreNorMessageDirection.Incoming:
                    _backcolor = Color.LightSkyBlue;
                    _forecolor = Color.Blue;
                    break;
                case dalreNorMessageDirection.Outgoing:
                    _backcolor = Color.LightGray;
                    _forecolor = Color.Black;
                    break;
            }
            templ[0].SetColors(this.ForeColor, this.BackColor);
            // The header is the time, a space, then the nickname inside <b> tags, passed as a
            // single-element array.
            templ[0].CalcModule( new object[]{ msg.msgtime + " <b>" + msg.frommsg.nickname+"</b>" }, ref coll, ref templ, ref fonts );
            // This resets the colors after the header, so the body is always black on white
            // whatever the direction.
            _backcolor = Color.White;
            _forecolor = Color.Black;
            templ[1].SetColors(this.ForeColor, this.BackColor);
            templ[1].CalcModule(new object[] { msg.msgtext }, ref coll, ref templ, ref fonts);
            return coll;
        }
    }
}
