/*
 * Holds where a click landed, as X and Y, with a block identifier and a reference to an
 * fenlerenViewBlock.
 */
namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// Summary description for fenlerenViewClickData.
    /// </summary>
    /// 
    public class fenlerenViewClickData
    {
        public fenlerenViewClickData()
        {
        }
        public int X;
        public int Y;
        public int BlockID;
        public fenlerenViewBlock block;
    }
}
