/*
 * Lays out one chat line, given either as a plain string or as a message built from time, nickname
 * and text, as positioned text blocks appended to a shared block collection. TagProcess first pads
 * the bold, italic, underline and strikeout tags with spaces, so that splitting on spaces makes
 * each tag its own word. CalcModule then walks the words and measures a growing trial string. It
 * emits a block when a tag switches font, when a word overflows the width, or when a line break
 * ends a line. Fonts live in the shared font collection and are referred to by id, and blocks on
 * one line are resized to the tallest piece that joins them.
 */
namespace dalreNor.Controls.fenlerenView
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;

    public class fenlerenViewTemplateString : fenlerenViewTemplate
    {
        /// <summary>
        /// Appends a text block in the template's colors and current DefaultFontID, placed at the
        /// given position with the remaining line width and line height, and returns its index in
        /// coll; HOffset starts as the line height and callers set it to 0 for a block that does
        /// not end its line.
        /// </summary>
        private int AddBlock(ImgsViewBlockCollection coll, string lb, int modleft, int modtop, int maxh, int width)
        {
            fenlerenViewBlock block = new fenlerenViewBlock();
            block.BackColor = this.BackColor;
            block.ForeColor = this.ForeColor;
            block.ClientRectangle = new Rectangle(modleft, modtop, width, maxh);
            block.Text = lb;
            block.Type = fenlerenViewBlockType.Text;
            block.HOffset = maxh;
            block.Font = this.DefaultFontID;
            coll.Add(block);
            return (coll.Count - 1);
        }

        /// <summary>
        /// Padding each tag makes Split(' ') in CalcModule yield it as a separate word even when it
        /// touches text, so "a&lt;b&gt;b" becomes "a &lt;b&gt; b"; the last Replace makes a single
        /// pass, so a run of three or more spaces still leaves empty words, which CalcModule skips.
        /// </summary>
        protected string TagProcess(string param)
        {
            string str = param.Replace("<b>", " <b> ");
            str = str.Replace("</b>", " </b> ");
            str = str.Replace("<i>", " <i> ");
            str = str.Replace("</i>", " </i> ");
            str = str.Replace("<u>", " <u> ");
            str = str.Replace("</u>", " </u> ");
            str = str.Replace("<s>", " <s> ");
            str = str.Replace("</s>", " </s> ");
            return str.Replace("  ", " ");
        }

        /// <summary>
        /// Returns a font id for a tag word, or -1 for any other word; an opening tag adds its
        /// style to the base font only if the base lacks it, and a closing tag removes it only if
        /// the base has it, otherwise -1 comes back. Each result comes from _basefont alone, so
        /// "&lt;b&gt;" then "&lt;i&gt;" on a regular base gives italic without bold.
        /// </summary>
        protected int CheckTag(string word, ref fenlerenViewFontCollection fonts)
        {
            int fontID = -1;
            if (word == "<b>")
            {
                if ((this._basefont.Style & FontStyle.Bold) != FontStyle.Bold)
                {
                    // XOR sets only the bold bit, which is clear here, keeping any other base
                    // style bits.
                    fontID = fonts.Add(this._basefont.Name, this._basefont.Size, this._basefont.Style ^ FontStyle.Bold);
                }
                return fontID;
            }
            if (word == "</b>")
            {
                if ((this._basefont.Style & FontStyle.Bold) == FontStyle.Bold)
                {
                    fontID = fonts.Add(this._basefont.Name, this._basefont.Size, this._basefont.Style ^ FontStyle.Bold);
                }
                return fontID;
            }
            if (word == "<i>")
            {
                if ((this._basefont.Style & FontStyle.Italic) != FontStyle.Italic)
                {
                    fontID = fonts.Add(this._basefont.Name, this._basefont.Size, this._basefont.Style ^ FontStyle.Italic);
                }
                return fontID;
            }
            if (word == "</i>")
            {
                if ((this._basefont.Style & FontStyle.Italic) == FontStyle.Italic)
                {
                    fontID = fonts.Add(this._basefont.Name, this._basefont.Size, this._basefont.Style ^ FontStyle.Italic);
                }
                return fontID;
            }
            if (word == "<u>")
            {
                if ((this._basefont.Style & FontStyle.Underline) != FontStyle.Underline)
                {
                    fontID = fonts.Add(this._basefont.Name, this._basefont.Size, this._basefont.Style ^ FontStyle.Underline);
                }
                return fontID;
            }
            if (word == "</u>")
            {
                if ((this._basefont.Style & FontStyle.Underline) == FontStyle.Underline)
                {
                    fontID = fonts.Add(this._basefont.Name, this._basefont.Size, this._basefont.Style ^ FontStyle.Underline);
                }
                return fontID;
            }
            if (word == "<s>")
            {
                if ((this._basefont.Style & FontStyle.Strikeout) != FontStyle.Strikeout)
                {
                    fontID = fonts.Add(this._basefont.Name, this._basefont.Size, this._basefont.Style ^ FontStyle.Strikeout);
                }
                return fontID;
            }
            if (word == "</s>")
            {
                if ((this._basefont.Style & FontStyle.Strikeout) == FontStyle.Strikeout)
                {
                    fontID = fonts.Add(this._basefont.Name, this._basefont.Size, this._basefont.Style ^ FontStyle.Strikeout);
                }
                return fontID;
            }
            return fontID;
        }

        /// <summary>
        /// Appends the blocks for values[0] to res and returns res; values[0] must be non-null
        /// since GetType is called on it, and any type other than string or dalreNorMessage leaves
        /// str empty, which adds no block. DefaultFont is first reset to the regular style of its
        /// own name and size, dropping any tag font left by an earlier call.
        /// </summary>
        public override ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection res, ref fenlerenViewTemplateCollection templ, ref fenlerenViewFontCollection fonts)
        {
            this.DefaultFontID = fonts.Add(this.DefaultFont.Name, this.DefaultFont.Size, FontStyle.Regular);
            this.DefaultFont = fonts[this.DefaultFontID];
            if (values.Length == 0)
            {
                return res;
            }
            string str = string.Empty;
            if (values[0].GetType() == typeof(string))
            {
                str = this.TagProcess((string) values[0]);
            }
            if (values[0].GetType() == typeof(dalreNor.Core.dalreNorMessage))
            {
                dalreNor.Core.dalreNorMessage message = (dalreNor.Core.dalreNorMessage) values[0];
                // Incoming messages show the sender's nickname and others the recipient's, joined
                // as msgtime, a space, the nickname, " > " and msgtext.
                str = message.msgtime + " ";
                if (message.direction == dalreNor.Core.dalreNorMessageDirection.Incoming)
                {
                    str = str + message.frommsg.nickname + " > " + message.msgtext;
                }
                else
                {
                    str = str + message.tomsg.nickname + " > " + message.msgtext;
                }
                str = this.TagProcess(str);
            }
            // Index of the first block on the current line; when a taller piece arrives, every
            // block from here to the end of res gets the new height so the line shares one height.
            int lastblockid = res.Count;
            string[] words = str.Split(new char[] { ' ' });
            int i = 0;
            // Line state: fitted is text known to fit, trial is fitted plus the word being tried,
            // maxh the tallest height on the line, top its y, left the x where the next block
            // starts and w the width left from there.
            string trial = string.Empty;
            string fitted = string.Empty;
            int usedWidth = 0;
            SizeF size = new SizeF(0f, 0f);
            int maxh = 0;
            int top = 0;
            int leftMargin = 1;
            int left = leftMargin;
            int w = this._width;
            while (i < words.Length)
            {
                // CR LF is stripped only for measuring; the raw words[i] is still searched below
                // to find where the line must break.
                string lb = words[i].Replace("\r\n", "");
                if (lb != string.Empty)
                {
                    int tagFont = this.CheckTag(lb, ref fonts);
                    if (tagFont != -1)
                    {
                        // Text gathered before the tag becomes its own block on the same line with
                        // HOffset 0, and left moves past its width; size still measures fitted
                        // here, because fitted was last set equal to the trial that size measured.
                        if (fitted != string.Empty)
                        {
                            if (size.Height > maxh)
                            {
                                maxh = (int) size.Height;
                            }
                            int blockid = this.AddBlock(res, fitted, left, top, maxh, this._width - left);
                            res[blockid].HOffset = 0;
                            left += (int) size.Width;
                            w = this._width - left;
                            usedWidth = left;
                            fitted = string.Empty;
                            trial = string.Empty;
                        }
                        this.DefaultFontID = tagFont;
                        this.DefaultFont = fonts[tagFont];
                        i++;
                        continue;
                    }
                    int breakAt = words[i].IndexOf("\r\n");
                    if ((breakAt != -1) && (breakAt + 2 < words[i].Length))
                    {
                        // Text after the break becomes a word of its own right after this one, so
                        // one word holds at most one line's worth and the next word keeps the space
                        // before it.
                        string[] newWords = new string[words.Length + 1];
                        Array.Copy(words, newWords, i + 1);
                        Array.Copy(words, i + 1, newWords, i + 2, words.Length - i - 1);
                        newWords[i + 1] = words[i].Substring(breakAt + 2);
                        words = newWords;
                        words[i] = words[i].Substring(0, breakAt) + "\r\n";
                        lb = words[i].Replace("\r\n", "");
                    }
                    trial = trial + lb + " ";
                    size = this.g.MeasureString(trial, this._basefont);
                    if (size.Width > w)
                    {
                        // Earlier words fit but this one overflows, so they are emitted and the
                        // line ends; continue without i++ retries the same word on a fresh line.
                        if (fitted != string.Empty)
                        {
                            if (size.Height > maxh)
                            {
                                maxh = (int) size.Height;
                            }
                            this.AddBlock(res, fitted, left, top, maxh, this._width - left);
                            left = leftMargin;
                            w = this._width;
                            usedWidth = leftMargin;
                            top += maxh;
                            fitted = string.Empty;
                            trial = string.Empty;
                            continue;
                        }
                        // Nothing is pending but the line already holds tag-flushed blocks, so the
                        // line ends with its last block given HOffset maxh, and the word is
                        // retried from the left margin.
                        if (left > leftMargin)
                        {
                            top += maxh;
                            left = leftMargin;
                            w = this._width;
                            trial = string.Empty;
                            fitted = string.Empty;
                            res[res.Count - 1].HOffset = maxh;
                            lastblockid = res.Count;
                            maxh = 0;
                            continue;
                        }
                        // The word alone is wider than a line, so it is cut: characters join piece
                        // until its width reaches w or the word runs out, and the character that
                        // reaches w is kept, so each pass takes at least one. If each character
                        // measured 30 px and w were 100, prefixes would measure 30, 60, 90 and
                        // 120, so 4 characters are taken and the rest stays in words[i] for the
                        // next pass.
                        w = this._width - usedWidth;
                        trial = fitted;
                        string piece = lb[0].ToString();
                        int startIndex = 1;
                        SizeF pieceSize;
                        for (pieceSize = this.g.MeasureString(piece, this._basefont); (pieceSize.Width < w) & (startIndex < lb.Length); pieceSize = this.g.MeasureString(piece, this._basefont))
                        {
                            piece = piece + lb[startIndex];
                            startIndex++;
                        }
                        fitted = fitted + lb.Substring(0, startIndex);
                        words[i] = lb.Substring(startIndex);
                        if (pieceSize.Height > maxh)
                        {
                            maxh = (int) pieceSize.Height;
                            for (int j = lastblockid; j < res.Count; j++)
                            {
                                res[j].ClientRectangle.Height = maxh;
                            }
                        }
                        this.AddBlock(res, fitted, left, top, maxh, this._width - left);
                        lastblockid = res.Count;
                        left = leftMargin;
                        w = this._width;
                        top += maxh;
                        fitted = string.Empty;
                        trial = string.Empty;
                        maxh = 0;
                        continue;
                    }
                    // After the split above, words[i] ends with its only CR LF, so index equals
                    // lb.Length: all of lb joins fitted, the block ends the line, and words[i]
                    // becomes empty so i++ moves on.
                    int index = words[i].IndexOf("\r\n");
                    if (index != -1)
                    {
                        if (size.Height > maxh)
                        {
                            maxh = (int) size.Height;
                            for (int k = lastblockid; k < res.Count; k++)
                            {
                                res[k].ClientRectangle.Height = maxh;
                            }
                        }
                        words[i] = lb.Substring(index);
                        fitted = fitted + lb.Substring(0, index);
                        this.AddBlock(res, fitted, left, top, maxh, this._width - left);
                        lastblockid = res.Count;
                        left = leftMargin;
                        w = this._width;
                        top += maxh;
                        fitted = string.Empty;
                        trial = string.Empty;
                        maxh = 0;
                        if (words[i] == string.Empty)
                        {
                            i++;
                        }
                        continue;
                    }
                    // The word fits, so trial becomes the new fitted text.
                    usedWidth = (int) size.Width;
                    fitted = trial;
                }
                i++;
            }
            // Pending text becomes the last block, after the line's earlier blocks are raised to
            // the final height.
            if (trial != string.Empty)
            {
                if (size.Height > maxh)
                {
                    maxh = (int) size.Height;
                    for (int m = lastblockid; m < res.Count; m++)
                    {
                        res[m].ClientRectangle.Height = maxh;
                    }
                }
                this.AddBlock(res, trial, left, top, maxh, this._width - left);
                trial = string.Empty;
            }
            // The last block carries the final line's height, replacing the 0 set on a block
            // flushed before a closing tag.
            if (maxh > 0)
            {
                res[res.Count - 1].HOffset = maxh;
            }
            top += maxh;
            return res;
        }
    }
}
