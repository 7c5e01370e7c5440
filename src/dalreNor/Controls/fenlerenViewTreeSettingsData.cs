using dalreNor.Controls.fenlerenView;

namespace dalreNor.Controls
{
    /// <summary>
    /// One settings row: its '|'-split descriptor (0 group, 1 config key, 2 caption, 3 percent,
    /// 4 control type, 5 default, 6.. combobox items), its node, the value and the block that
    /// opens the editor.
    /// </summary>
    public class fenlerenViewTreeSettingsData
    {
        public string[] value;
        public fenlerenViewTreeNode node;
        public fenlerenViewControlTypes ControlStyle;
        /// <summary>
        /// Share of the row width, in percent, taken by the value part.
        /// </summary>
        public int percent;
        public string selected_value;
        /// <summary>
        /// Text shown for the value once edited; null until then.
        /// </summary>
        public string visible_value;
        public fenlerenViewBlock control_block;
    }
}
