using System;
using System.Drawing;
using dalreNor.Controls.fenlerenView;

namespace dalreNor.Controls
{
    /// <summary>
    /// Row template of the settings tree. A setting row is one line: the caption, then the value
    /// part (dt.percent of the width) ending in its control block: a checkbox image (strip cell
    /// 14 True, 15 False), the value text for text and password rows, or the value text and a
    /// drop-down button for combobox rows. Group rows are laid out as in the plain tree.
    /// </summary>
    public class fenlerenViewTemplateSettings : fenlerenViewTemplateColumn
    {
        public override ImgsViewBlockCollection CalcModule(
                     object[] values,
                     ref ImgsViewBlockCollection blocks,
                     ref fenlerenViewTemplateCollection templ,
                     ref fenlerenViewFontCollection fonts)
        {
            // Values are { node } or { indent, node }.
            fenlerenViewTreeNode node = (fenlerenViewTreeNode)values[values.Length - 1];
            fenlerenViewTreeSettingsData dt = node.Tag as fenlerenViewTreeSettingsData;
            if (dt == null)
                return base.CalcModule(values, ref blocks, ref templ, ref fonts);

            DefaultFontID = fonts.Add(DefaultFont.Name, DefaultFont.Size, FontStyle.Regular);
            DefaultFont = fonts[DefaultFontID];

            int left = values.Length > 1 ? (int)values[0] : 0;
            int h = Math.Max((int)g.MeasureString("#", DefaultFont).Height, images_height);
            int value_width = (_width - left) * dt.percent / 100;
            int caption_width = _width - left - value_width;

            ImgsViewBlockCollection res = node.blocks;
            res.Clear();
            res[AddBlock(res, node.Text, left, 0, h, caption_width)].owner = node;
            left += caption_width;

            string text = dt.visible_value;
            if (text == null)
            {
                text = dt.selected_value;
                if (dt.ControlStyle == fenlerenViewControlTypes.PasswordText)
                    text = new string('*', text.Length);
            }

            int id;
            switch (dt.ControlStyle)
            {
                case fenlerenViewControlTypes.Checkbox:
                    id = AddBlock(res, string.Empty, left, 0, h, images_height);
                    res[id].Type = fenlerenViewBlockType.Image;
                    res[id].ImageRectangle = new Rectangle(
                        images_height * (dt.selected_value == "True" ? 14 : 15), 0,
                        images_height, images_height);
                    break;
                case fenlerenViewControlTypes.Combobox:
                    id = AddValueBlock(res, text, left, h, value_width - h);
                    res[id].owner = dt;
                    id = AddValueBlock(res, "\u25BC", left + value_width - h, h, h);
                    SizeF arrow = g.MeasureString("\u25BC", DefaultFont);
                    res[id].OffsetLeft = (int)(h - arrow.Width) / 2;
                    res[id].OffsetTop = (int)(h - arrow.Height) / 2;
                    break;
                case fenlerenViewControlTypes.Textbox:
                case fenlerenViewControlTypes.PasswordText:
                    id = AddValueBlock(res, text, left, h, value_width);
                    break;
                default:
                    id = AddBlock(res, text, left, 0, h, value_width);
                    break;
            }
            res[id].owner = dt;
            dt.control_block = res[id];

            // Only the last block ends the line.
            for (int i = 0; i < res.Count - 1; i++)
                res[i].HOffset = 0;
            return res;
        }

        /// <summary>
        /// A framed value field; Custom type so that it can be tapped while empty.
        /// </summary>
        private int AddValueBlock(ImgsViewBlockCollection res, string text, int left, int h, int width)
        {
            int id = AddBlock(res, text, left, 0, h, width);
            res[id].Type = fenlerenViewBlockType.Custom;
            res[id].style = fenlerenViewBlockStyle.Bordered;
            return id;
        }
    }
}
