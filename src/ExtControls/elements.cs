/*
 * Lays out and draws one chat message as a flat list of elements: text pieces and fixed-size
 * smiley images. An element whose CrLf flag is set ends a visual line. Text enters through
 * ParseAndAddText, which cuts out links, then AddText, which splits on newlines, and finally
 * smiley matching and word wrapping against the available width. RefillText rebuilds the list from
 * its own text when width or fonts change. Paint, CalcSelData and GetHeight all walk the list with
 * one line model, in which a line is as tall as its tallest element up to and including its CrLf
 * element. Selections are message, element-index and character-position triples, read by Paint and
 * by GetText.
 */
using System;
using System.Drawing;
using System.Text;
using System.Collections.Generic;
using dalreNor.Core;

namespace ExtControls
{
    /// <summary>
    /// Message representation structure (e.g. line with smiles)
    /// </summary>
    internal class Message
    {
        /// <summary>
        /// Message kind; it selects fonts and brushes through the graphics data and, through
        /// IsNormalMessage, whether RefillText parses smileys.
        /// </summary>
        private readonly ChatMessageType type;
        /// <summary>
        /// Elements in display order. An element with CrLf set closes its line, and Position ClRf
        /// marks a break that came from the text itself rather than from wrapping.
        /// </summary>
        private readonly List<Element> elements = new List<Element>();
        /// <summary>
        /// Cached result of GetHeight; -1 means not computed, and the methods that change the
        /// elements reset it to -1.
        /// </summary>
        private int stored_height = -1;

        public Message(ChatMessageType type)
        {
            this.type = type;
        }

        public ChatMessageType Type
        {
            get { return this.type; }
        }

        /// <summary>
        /// Only incoming and outgoing chat lines, live or from history, count as normal; system
        /// info, auth requests and any other kind return false.
        /// </summary>
        private bool IsNormalMessage()
        {
            switch (this.type)
            {
                case ChatMessageType.Incoming:
                    return true;
                case ChatMessageType.Outgoing:
                    return true;
                case ChatMessageType.HistIncoming:
                    return true;
                case ChatMessageType.HistOutgoing:
                    return true;
                case ChatMessageType.SysInfo:
                    return false;
                case ChatMessageType.AuthReq:
                    return false;
                default: 
                    return false;
            }
        }

        /// <summary>
        /// Used for changing internals of the message.
        /// </summary>
        /// <param name="g">Graphics interface.</param>
        /// <param name="textFont">Font of the message text.</param>
        /// <param name="headerFont">Font of the message header.</param>
        /// <param name="width">Message width.</param>
        /// <param name="gr_data">Graphics data used to draw the message.</param>
        /// <param name="smiles_enabled">True if smiles must be parsed.</param>
        public void RefillText(Graphics g, Font textFont, Font headerFont, int width, 
            ChatGrData gr_data, bool smiles_enabled)
        {
            // Copy first: the loop reads the old elements while ParseAndAddText refills
            // this.elements.
            List<Element> old_elems = new List<Element>(this.elements);
            bool normal = this.IsNormalMessage();
            this.elements.Clear();

            StringBuilder block = new StringBuilder();
            bool crlf = false;

            bool prev_is_header = false;
            // Adjacent elements are merged back into text blocks, and a block is flushed whenever
            // the run switches between header and non-header elements, so each block is laid out
            // with one font. Links and images fall into the non-header run and rejoin the plain
            // text (an image yields its smiley text), so they are detected again.
            foreach (Element elem in old_elems)
            {
                bool curr_is_header = elem.Type == Element.ElType.Header;

                if (prev_is_header != curr_is_header && block.Length != 0)
                {
                    Element.ElType elTyp = prev_is_header ? Element.ElType.Header : 
                        Element.ElType.Other;
                    this.ParseAndAddText(block.ToString(), g, width, gr_data, elTyp, 
                        gr_data.GetElemFont(this.type, elTyp), 
                        normal ? smiles_enabled : false);
                    block.Remove(0, block.Length);
                }
                // Soft wraps add nothing here, so words split by wrapping join up again.
                block.Append(elem.GetText(-1, -1));

                crlf = elem.Position == Element.Pos.ClRf;
                // Only hard breaks become \r\n, which AddText turns back into ClRf breaks; a
                // header "12:00 nick" ending with ClRf followed by body "hi" gives the blocks
                // "12:00 nick\r\n" and "hi".
                if (crlf)                
                {
                    block.Append("\r\n");
                }
                prev_is_header = curr_is_header;
            }

            // The loop only flushes on a header/non-header switch, so the last block is flushed
            // here.
            if (block.Length != 0)
            {
                Element.ElType elTyp = prev_is_header ? Element.ElType.Header : 
                    Element.ElType.Other;
                this.ParseAndAddText(block.ToString(), g, width, gr_data, elTyp, 
                    gr_data.GetElemFont(this.type, elTyp), 
                    normal ? smiles_enabled : false);
            }
            // Width or fonts may have changed, so the cached height is dropped.
            this.stored_height = -1;
        }

        /// <summary>
        /// Hit-tests a point given relative to the message's top-left corner, using the same line
        /// layout as Paint. On a match it stores the element index and that element's CoordToPos
        /// result in selData and returns true; if nothing matches, for example below the last line,
        /// it returns false. Besides a direct hit, a point on a line's row matches that line's CrLf
        /// element, which catches anything right of the line end, and matches the first element
        /// when x lies left of it.
        /// </summary>
        public bool CalcSelData(Graphics g, int x, int y, ChatGrData grData, ref SelectionData selData)
        {
            int top_line_x = 0;
            int top_line_y = 0;
            bool top_calc = true;
            int line_max_height = -1;
            int message_el_idx = 0;

            foreach (Element elem in this.elements)
            {
                // calculate line height
                if (line_max_height == -1)
                {
                    // Looks ahead from the current element to the first CrLf element inclusive.
                    // The value is kept for every element of the line until the -1 reset at the
                    // line's end.
                    int el_count = this.elements.Count;
                    line_max_height = 0;
                    for (int idx = message_el_idx; idx < el_count; idx++)
                    {
                        Element tmp = this.elements[idx];
                        int tmp_height = tmp.GetHeight(g, grData, this.type);
                        if (tmp_height > line_max_height)
                        {
                            line_max_height = tmp_height;
                        }
                        if (tmp.CrLf)
                        {
                            break;
                        }
                    }
                }

                int elem_width = elem.GetWidth(g, grData, this.type);

                // element coordinates
                int elem_x_1, elem_y_1, elem_x_2, elem_y_2;
                elem_x_1 = top_line_x;
                elem_x_2 = top_line_x + elem_width;
                elem_y_1 = top_line_y;
                elem_y_2 = top_line_y + line_max_height;

                // Element cells are half-open: a point on the right or bottom edge belongs to the
                // next cell.
                bool hit = (elem_x_1 <= x && x < elem_x_2 && elem_y_1 <= y && y < elem_y_2);
                if (elem_y_1 <= y && y < elem_y_2)
                {
                    // it is element's line
                    if (elem.CrLf)
                    {
                        hit = true;
                    }
                    // top_calc is true only for a line's first element, whose left edge is 0, so
                    // this matches negative x.
                    if (top_calc && x < elem_x_1)
                    {
                        hit = true;
                    }
                }

                if (hit)
                {
                    selData.elem = message_el_idx;
                    // x is made element-relative before conversion to a character position.
                    selData.pos = elem.CoordToPos(g, grData, x - elem_x_1, this.type);
                    return true;
                }

                top_calc = false;
                // A CrLf element moves layout to the start of the next line and forces a new
                // height look-ahead.
                if (elem.CrLf)
                {
                    top_line_y += line_max_height;
                    top_line_x = 0;
                    line_max_height = -1;
                    top_calc = true;
                }
                else
                {
                    top_line_x += elem_width;
                }

                ++message_el_idx;
            }
            return false;
        }

        /// <summary>
        /// Renders the message to the graphics interface.
        /// </summary>
        /// <param name="g">Graphics interface.</param>
        /// <param name="x">Left rendering border.</param>
        /// <param name="y">Top rendering border.</param>
        /// <param name="gr_data">Graphics data used to draw the message.</param>
        /// <param name="selection">Selection description</param>
        /// <param name="clip_rect">Area to render.</param>
        /// <param name="mess_index">Message index.</param>
        public void Paint(Graphics g, int x, int y, 
            ChatGrData gr_data, ref Selection selection, Rectangle clip_rect, int mess_index)
        {
            int cur_x = x;
            int cur_y = y;
            int line_max_height = -1;
            int message_el_idx = 0;

            foreach (Element elem in this.elements)
            {
                // calculate line height
                if (line_max_height == -1)
                {
                    // Same look-ahead as in CalcSelData: the height of the tallest element from
                    // here to the line's CrLf element.
                    int el_count = this.elements.Count;
                    line_max_height = 0;
                    for (int idx = message_el_idx; idx < el_count; idx++)
                    {
                        Element tmp = this.elements[idx];
                        int tmp_height = tmp.GetHeight(g, gr_data, this.type);
                        if (tmp_height > line_max_height)
                        {
                            line_max_height = tmp_height;
                        }
                        if (tmp.CrLf)
                        {
                            break;
                        }
                    }
                }

                bool repaint_selection = false;
                int tmp_begin_pos = -1;
                int tmp_end_pos = -1;
                // An element is selected when it lies at or after the begin triple and at or
                // before the end triple, compared first by message index, then by element index.
                // Begin must not come after end, or no element passes both tests. tmp_begin_pos
                // and tmp_end_pos stay -1 unless this element holds the begin or end point.
                if (selection.used)
                {
                    bool begin_repaint = false;

                    if (selection.begin.message < mess_index)
                    {
                        begin_repaint = true;
                    }
                    else if (selection.begin.message == mess_index)
                    {
                        if (selection.begin.elem <= message_el_idx)
                        {
                            begin_repaint = true;
                        }
                        if (selection.begin.elem == message_el_idx)
                        {
                            tmp_begin_pos = selection.begin.pos;
                        }
                    }

                    bool end_repaint = false;
                    if (selection.end.message > mess_index)
                    {
                        end_repaint = true;
                    }
                    else if (selection.end.message == mess_index)
                    {
                        if (selection.end.elem >= message_el_idx)
                        {
                            end_repaint = true;
                        }
                        if (selection.end.elem == message_el_idx)
                        {
                            tmp_end_pos = selection.end.pos;
                        }
                    }

                    repaint_selection = begin_repaint && end_repaint;
                }

                int elem_height = elem.GetHeight(g, gr_data, this.type);
                int elem_width = elem.GetWidth(g, gr_data, this.type);

                // Culling is vertical only. A line wholly above or below clip_rect is not drawn,
                // but positions still advance so that later lines land correctly.
                bool invisible = cur_y + line_max_height < clip_rect.Top || 
                    cur_y > clip_rect.Bottom;

                if (!invisible)
                {
                    if (repaint_selection)
                    {
                        // A fully covered element gets its whole cell at line height. A partly
                        // covered one gets the span between PosToCoord of its begin and end
                        // positions; with begin at 14 px and no end position in a 50 px element,
                        // x+14 to x+50 is filled.
                        if(tmp_begin_pos == -1 && tmp_end_pos == -1)
                        {
                            g.FillRectangle(gr_data.GetSelectionBrush(), cur_x, cur_y, 
                                elem_width, line_max_height);
                        }
                        else
                        {
                            int b_pos;
                            if (tmp_begin_pos != -1)
                            {
                                b_pos = cur_x + elem.PosToCoord(g, gr_data, tmp_begin_pos, 
                                    this.type);
                            }
                            else
                            {
                                b_pos = cur_x;
                            }

                            int e_pos;
                            if (tmp_end_pos != -1)
                            {
                                e_pos = cur_x + elem.PosToCoord(g, gr_data, tmp_end_pos, 
                                    this.type);
                            }
                            else
                            {
                                e_pos = cur_x + elem_width;
                            }
                            g.FillRectangle(gr_data.GetSelectionBrush(), b_pos, 
                                cur_y, e_pos - b_pos, line_max_height);
                        }
                    }
                    // Drawn after the selection fill so the text stays visible. The element is
                    // centred vertically, so a 14 px text in a 20 px line is drawn 3 px lower.
                    elem.Paint(g, cur_x, cur_y + (line_max_height - elem_height) / 2, 
                        gr_data, this.type);
                }

                if (elem.CrLf)
                {
                    cur_y += line_max_height;
                    cur_x = x;
                    line_max_height = -1;
                }
                else
                {
                    cur_x += elem.GetWidth(g, gr_data, this.type);
                }

                ++message_el_idx;
            }
        }

        /// <summary>
        /// Adds up the tallest element of each line. The last line counts even without a closing
        /// CrLf element, and an empty message is 0. Lines whose tallest elements are 16 and 20 px
        /// give 36.
        /// </summary>
        public int GetHeight(Graphics g, ChatGrData gr_data)
        {
            if (this.stored_height != -1)
            {
                return this.stored_height;
            }

            int total_height = 0;
            int line_max_height = 0;
            foreach (Element elem in this.elements)
            {
                int elem_height = elem.GetHeight(g, gr_data, this.type);
                if (elem_height > line_max_height)
                {
                    line_max_height = elem_height;
                }
                if (elem.CrLf)
                {
                    total_height += line_max_height;
                    line_max_height = 0;
                }
            }
            this.stored_height = total_height + line_max_height;
            return this.stored_height;
        }

        /// <summary>
        /// Places a smiley image. If its width is not smaller than the room left on the current
        /// line, the previous element is first marked as a soft line end. The element is typed
        /// Other, and its text, the matched smiley text, doubles as its alternate text.
        /// </summary>
        private void AddImageInternal(string text, int index, int img_width, 
            int img_height, Graphics g, int width, ChatGrData gr_data, Element.ElType elem_type)
        {
            int cur_width = this.GetLastLineWidth(width, g, gr_data);
            // does image fit line?
            if (img_width >= cur_width)
            {
                this.AddLF(false);
            }
            // add image element
            ImageElement img = new ImageElement(text, false, 
                Element.Pos.Normal, Element.ElType.Other, img_width, img_height, index);
            this.elements.Add(img);
            this.stored_height = -1;
        }

        /// <summary>
        /// Room left on the last line is width minus the widths of elements after the last CrLf
        /// element. With width 300 and elements of 100 and 50 px on that line the result is 150; an
        /// over-full line gives a negative value.
        /// </summary>
        private int GetLastLineWidth(int width, Graphics g, ChatGrData gr_data)
        {
            if (this.elements.Count == 0)
            {
                return width;
            }
            
            int cur_width = width;
            foreach (Element elem in this.elements)
            {
                cur_width -= elem.GetWidth(g, gr_data, this.type);
                if (elem.CrLf)
                {
                    cur_width = width;
                }
            }
            return cur_width;
        }

        /// <summary>
        /// Word-wraps one newline-free run onto the current line. It notes word starts (a non-space
        /// after a space), and at each space and at the last character it measures the block from
        /// block_start. When the block no longer fits, it breaks before the latest word start,
        /// moves the whole block to a fresh line, or, if the block has no word start and already
        /// starts a line, cuts it character by character. Pieces that end a line get CrLf; the
        /// final piece does not.
        /// </summary>
        private void AddTextInternal(string text, string alt_text, Graphics g, 
            int width, ChatGrData gr_data, Element.ElType elem_type, Font font)
        {
            int total_width = this.GetLastLineWidth(width, g, gr_data);
            char last_ch = (char)0;

            // checks if word is too long and does split
            int total_len = text.Length;
            // Index of the latest word start inside the current block, or -1 if there is none.
            int last_space_idx = -1;
            int block_start = 0;
            int idx = 0;
            while (idx < total_len)
            {
                bool is_last = idx == total_len - 1;
                char cur_ch = text[idx];

                if (last_ch == ' ' && cur_ch != ' ')
                {
                    last_space_idx = idx;
                }
                last_ch = cur_ch;
                if (cur_ch == ' ' || is_last)
                {
                    // inc for easier substring calculation
                    if (is_last)
                    {
                        ++idx;
                    }
                    string curr_text = text.Substring(block_start, idx - block_start);
                    SizeF measured = g.MeasureString(curr_text, font);

                    // Rounded to the nearest pixel, the same way TextElement rounds its cached
                    // width.
                    int curr_width = (int)(measured.Width + 0.5);
                    if (curr_width > total_width)
                    {
                        // Break before the latest word start. With width 80, 30 px words and 5 px
                        // spaces, "aaa bbb ccc" measures 100 at its end, so "aaa bbb " (trailing
                        // space kept) becomes a finished line and scanning resumes at "ccc" with
                        // the full width.
                        if (last_space_idx != -1)
                        {
                            string new_block = text.Substring(block_start, 
                                last_space_idx - block_start);
                            TextElement elem = new TextElement(new_block, alt_text, 
                                true, Element.Pos.Normal, elem_type);
                            this.elements.Add(elem);
                            block_start = last_space_idx;
                            // idx returns to the word start and last_ch is cleared, so that
                            // character is not taken as a new word start.
                            idx = last_space_idx;
                            last_space_idx = -1;
                            total_width = width;
                            last_ch = (char)0;
                        }
                        else
                        {
                            // There is no word start in the block, but the line already holds
                            // elements: end the line at the previous element and retry the same
                            // block on an empty line.
                            if (total_width != width)
                            {
                                // add cr/lf and recalc
                                idx = block_start;
                                this.AddLF(false);
                                total_width = width;
                                last_ch = (char)0;
                                continue;
                            }

                            // we could not find the end; do desperate search ;(
                            while (idx >= block_start)
                            {                                
                                // Shrinks the prefix one character at a time until it fits, then
                                // emits it as a Concat piece that ends the line, and the rest
                                // continues from idx. total_width equals width on this path, so
                                // the next piece also gets a full-width line.
                                string new_block = text.Substring(block_start, idx - block_start);
                                int back_width = (int)(g.MeasureString(
                                    new_block, font).Width + 0.5);
                                if (back_width <= total_width)
                                {
                                    TextElement elem = new TextElement(
                                        new_block, alt_text, true, Element.Pos.Concat, elem_type);
                                    this.elements.Add(elem);
                                    block_start = idx;
                                    last_ch = (char)0;
                                    break;
                                }
                                --idx;
                            }
                        }
                        // Skips the ++idx below so scanning resumes exactly at the reset position.
                        continue;
                    }
                } // space or is_last
                ++idx;
            } // while

            // Whatever follows the last break stays on the current line without CrLf; an empty
            // text adds one empty element.
            string last_block = text.Substring(block_start, text.Length - block_start);
            this.elements.Add(new TextElement(last_block, alt_text, false, 
                Element.Pos.Normal, elem_type));
            this.stored_height = -1;
        }

        /// <summary>
        /// Marks the last element as a line end. true records a break from the text (ClRf, which
        /// GetText turns into \r\n) and false a soft wrap (Normal). With no elements nothing is
        /// marked, so a break before any content is dropped.
        /// </summary>
        public void AddLF(bool true_value)
        {
            int count = this.elements.Count;
            if (count == 0)
            {
                return;
            }

            Element lastElem = this.elements[count - 1];
            lastElem.Position = true_value ? Element.Pos.ClRf : Element.Pos.Normal;
            lastElem.CrLf = true;
            this.stored_height = -1;
        }


        /// <summary>
        /// Splits a run at smiley matches: text before each match is wrapped as text, the match
        /// becomes an ImageElement, and scanning resumes after the matched text. Without smiles
        /// data the whole run is laid out as plain text.
        /// </summary>
        private void AddTextWithSmiles(string text, string alt_text, Graphics g, 
            int width, ChatGrData gr_data, Element.ElType elem_type, Font font)
        {
            ChatSmilesData smiles = gr_data.GetSmiles();
            if (smiles == null)
            {
                this.AddTextInternal(text, null, g, width, gr_data, elem_type, font);
                return;
            }

            int img_idx;
            int found_idx;
            string smiley_text;
            int index = 0;
            while (index < text.Length)
            {
                bool fs = smiles.FindSmile(text, index, out img_idx, 
                    out found_idx, out smiley_text);
                if (!fs)
                {
                    break;
                }

                // we've found the smile
                if (found_idx != index)
                {
                    string to_add = text.Substring(index, found_idx - index);
                    this.AddTextInternal(to_add, alt_text, 
                        g, width, gr_data, elem_type, font);
                }
                // add smile
                this.AddImageInternal(smiley_text, img_idx, smiles.Width, 
                    smiles.Height, g, width, gr_data, elem_type);
                // Resume just past the matched smiley text.
                index = found_idx + smiley_text.Length;
            }

            if (index < text.Length)
            {
                string tail = text.Substring(index, text.Length - index);
                this.AddTextInternal(tail, alt_text, g, width, gr_data, elem_type, font);
            }
        }

        /// <summary>
        /// True for characters above space whose high byte is zero, so codes 0x21 to 0xFF. 'a'
        /// passes, while a space or a Cyrillic letter (above 0xFF) ends a link.
        /// </summary>
        private static bool IsURLChar(char test)
        {
            return ((test & 0xff00) == 0 && test > ' ');
        }

        private static void FindLinkWithProt(string text, string prot, int start_idx, 
            out int begin, out int end)
        {
            end = -1;
            begin = text.IndexOf(prot, start_idx);
            if (begin == -1)
            {
                return;
            }

            int text_len = text.Length;
            end = begin + prot.Length;
            while (end < text_len)
            {
                if (!IsURLChar(text[end]))
                {
                    return;
                }
                ++end;
            }
        }

        private static void FindMailLink(string text, int start_idx, out int begin, out int end)
        {
            begin = end = -1;
            int at_idx = text.IndexOf('@', start_idx);
            if (at_idx == -1)
            {
                return;
            }

            int len = text.Length;
            int b_test_idx = at_idx - 1;
            int e_test_idx = at_idx + 1;

            // Walks left over URL characters; the increment after the loop steps back onto the
            // first one, so b_test_idx equals at_idx when nothing precedes the '@'.
            for (; b_test_idx >= 0; --b_test_idx)
            {
                if (!IsURLChar(text[b_test_idx]))
                {
                    break;
                }
            }
            ++b_test_idx;

            char last_ch = (char)0;
            bool has_domain = false;
            char test;
            for (; e_test_idx < len; ++e_test_idx)
            {
                test = text[e_test_idx];
                if (!IsURLChar(test))
                {
                    break;
                }
                // A dot counts only once another URL character follows it.
                if (last_ch == '.')
                {
                    has_domain = true;
                }
                last_ch = test;
            }

            if (has_domain && b_test_idx != at_idx)
            {
                begin = b_test_idx;
                end = e_test_idx;
            }
            else
            {
                // Not a mail address: a later '@' may still start one.
                FindMailLink(text, at_idx + 1, out begin, out end);
            }
        }

        public void ParseAndAddText(string text, Graphics g, int width, ChatGrData gr_data,
            Element.ElType elem_type, Font font, bool smiles_enabled)
        {
            if (elem_type != Element.ElType.Other)
            {
                this.AddText(text, null, g, width, gr_data, elem_type, font, smiles_enabled);
                return;
            }

            string lc_text = text.ToLower();

            int text_len = text.Length;
            int[] begin_lnk = new int[4];
            int[] end_lnk = new int[4];
            int idx = 0;
            while (idx < text_len)
            {
                FindLinkWithProt(lc_text, "http://", idx, out begin_lnk[0], out end_lnk[0]);
                FindLinkWithProt(lc_text, "https://", idx, out begin_lnk[1], out end_lnk[1]);
                FindLinkWithProt(lc_text, "mailto:", idx, out begin_lnk[2], out end_lnk[2]);
                FindMailLink(lc_text, idx, out begin_lnk[3], out end_lnk[3]);

                bool nothing = true;
                for (int num = 0; num < 4; ++num)
                {
                    if (begin_lnk[num] != -1)
                    {
                        nothing = false;
                    }
                }
                if (nothing)
                {
                    break;
                }

                // find nearest link
                int nearest_idx = 1000000;
                int nearest_num = -1;
                for (int num = 0; num < 4; ++num)
                {
                    int tmp = begin_lnk[num];
                    if (tmp == -1)
                    {
                        continue;
                    }

                    if (tmp < nearest_idx)
                    {
                        nearest_idx = tmp;
                        nearest_num = num;
                    }
                }

                int nearest_begin = begin_lnk[nearest_num];
                int nearest_end = end_lnk[nearest_num];

                // if previous part of string before the link exists, add it
                if (nearest_begin != idx)
                {
                    this.AddText(text.Substring(idx, nearest_begin - idx), null, g, width, 
                        gr_data, elem_type, font, smiles_enabled);
                }

                // add link
                string raw_link = text.Substring(nearest_begin, nearest_end - nearest_begin);
                // The link is laid out with the caller's font but typed Link, which selects link
                // font and brush when the element is measured and painted.
                this.AddText(raw_link, raw_link, g, width, gr_data,
                    Element.ElType.Link, font, false);
                
                // setup new start point for search
                idx = nearest_end;
            }

            // add tail
            this.AddText(text.Substring(idx, text.Length - idx), null, g, width, 
                gr_data, elem_type, font, smiles_enabled);
        }

        /// <summary>
        /// Splits text into lines and lays out each one, smiley-aware when smiles_enabled. Every
        /// '\r' ends its line with a ClRf break through AddLF(true), and null text adds nothing.
        /// </summary>
        protected void AddText(string text, string alt_text, Graphics g, int width, 
            ChatGrData gr_data, Element.ElType elem_type, Font font, bool smiles_enabled)
        {
            if (text == null)
            {
                return;
            }

            // \r\n, \r and \n all become one \r. "a\r\n\r\nb" becomes "a\r\rb", which on the plain
            // path yields "a", an empty element and "b", the first two ending with ClRf.
            text = text.Replace("\r\n", "\r");
            text = text.Replace('\n', '\r');

            int index = 0;
            while (true)
            {
                // A trailing newline ends the loop here without adding an empty segment.
                if (index == text.Length)
                {
                    break;
                }

                // must search manually because newlines in the lines seems to be eaten
                int crlf_pos = text.IndexOf('\r', index);
                int end_idx = (crlf_pos == -1 ? text.Length : crlf_pos);
                int cnt = end_idx - index;
                string block_text = text.Substring(index, cnt);
                
                if (smiles_enabled)
                {
                    this.AddTextWithSmiles(block_text, alt_text, g, width, 
                        gr_data, elem_type, font);
                }
                else
                {
                    this.AddTextInternal(block_text, alt_text, g, width, 
                        gr_data, elem_type, font);
                }

                if (crlf_pos == -1)
                {
                    break;
                }

                this.AddLF(true);
                index = crlf_pos + 1; // inc to omit '\r'
            }
        }

        /// <summary>
        /// Returns the whole message as plain text: element texts in order, with \r\n only after
        /// ClRf elements, so soft wraps disappear.
        /// </summary>
        public string GetText()
        {
            bool crlf = false;
            StringBuilder result = new StringBuilder();
            foreach (Element elem in this.elements)
            {
                result.Append(elem.GetText(-1, -1));
                crlf = elem.Position == Element.Pos.ClRf;
                if (crlf)
                {
                    result.Append("\r\n");
                }
            }
            // crlf always added, remove it
            if (crlf)
            {
                result.Remove(result.Length - 2, 2);
            }
            return result.ToString();
        }

        /// <summary>
        /// Appends the selected part of this message to result, using the same inclusion test as
        /// Paint. The begin and end elements give only the characters between their positions, with
        /// -1 standing for the element's start or end. The trailing \r\n is removed only when the
        /// last selected element ends with ClRf.
        /// </summary>
        public void GetText(Selection selection, StringBuilder result, int mess_idx)
        {
            bool crlf = false;
            int el_idx = 0;
            foreach (Element elem in this.elements)
            {
                int start_idx = -1;
                int end_idx = -1;
                
                bool start_draw = false;
                if (selection.begin.message < mess_idx)
                {
                    start_draw = true;
                }
                else if (selection.begin.message == mess_idx)
                {
                    if (selection.begin.elem <= el_idx)
                    {
                        start_draw = true;
                    }
                    if (selection.begin.elem == el_idx)
                    {
                        start_idx = selection.begin.pos;
                    }
                }

                bool stop_draw = false;
                if (selection.end.message > mess_idx)
                {
                    stop_draw = true;
                }
                else if (selection.end.message == mess_idx)
                {
                    if (selection.end.elem >= el_idx)
                    {
                        stop_draw = true;
                    }
                    if (selection.end.elem == el_idx)
                    {
                        end_idx = selection.end.pos;
                    }
                }

                if (start_draw && stop_draw)
                {
                    result.Append(elem.GetText(start_idx, end_idx));
                    crlf = elem.Position == Element.Pos.ClRf;
                    if (crlf)
                    {
                        result.Append("\r\n");
                    }
                }

                ++el_idx;
            }
            // crlf always added, remove it
            if (crlf)
            {
                result.Remove(result.Length - 2, 2);
            }
        }
    }


    /// <summary>
    /// Element is used to render message.
    /// </summary>
    public abstract class Element
    {
        /// <summary>
        /// Text a click or a copy uses in place of the displayed text: the raw link for links and
        /// the smiley text for images. It is null for plain text.
        /// </summary>
        protected readonly string alt_text;
        /// <summary>
        /// Set when this element ends a visual line, whether by wrapping or by a break in the text.
        /// </summary>
        private bool crlf;
        /// <summary>
        /// Normal for ordinary pieces and soft line ends, ClRf for breaks from the text, Concat for
        /// pieces cut out of one over-long word.
        /// </summary>
        private Pos position;
        private readonly ElType type;

        public enum ElType
        {
            None,
            Header,
            Other,
            Link
        }
        public enum Pos
        {
            Normal,
            ClRf,
            Concat
        }

        public abstract int GetHeight(Graphics g, ChatGrData gr_data, ChatMessageType mess_type);
        public abstract int GetWidth(Graphics g, ChatGrData gr_data, ChatMessageType mess_type);
        public abstract void Paint(Graphics g, int x, int y, ChatGrData gr_data, 
            ChatMessageType mess_type);
        /// <summary>
        /// Returns the text from begin_idx to end_idx, where -1 on either side stands for the
        /// element's start or end.
        /// </summary>
        public abstract string GetText(int begin_idx, int end_idx);
        /// <summary>
        /// CoordToPos maps an element-relative x to a character position and PosToCoord maps a
        /// position back to x; Message uses them for hit-testing and for selection fills.
        /// </summary>
        public abstract int CoordToPos(Graphics g, ChatGrData gr_data, int x_crd,
            ChatMessageType mess_type);
        public abstract int PosToCoord(Graphics g, ChatGrData gr_data, int pos,
            ChatMessageType mess_type);

        protected Element(bool crLf, Pos position, ElType type, string alt_text)
        {
            this.crlf = crLf;
            this.position = position;
            this.type = type;
            this.alt_text = alt_text;
        }

        public bool CrLf
        {
            get { return this.crlf; }
            set { this.crlf = value; }
        }

        public Pos Position
        {
            get { return this.position; }
            set { this.position = value; }
        }

        public string AlternateText
        {
            get { return this.alt_text; }
        }

        public ElType Type
        {
            get { return this.type; }
        }
    }


    /// <summary>
    /// Text element of message.
    /// </summary>
    internal class TextElement : Element
    {
        /// <summary>
        /// Text of this element.
        /// </summary>
        private readonly string text;
        
        /// <summary>
        /// Cached dimentions
        /// </summary>
        private int width;
        /// <summary>
        /// -1 until first measured. Width and height are measured together with the font that the
        /// message type and element type select, and they are not measured again; RefillText
        /// replaces the elements, which brings fresh measurements.
        /// </summary>
        private int height;

        public TextElement(string text, string alt_text, bool clrf, Pos position, ElType type) : 
            base(clrf, position, type, alt_text)
        {
            this.text = text;
            this.width = this.height = -1;
        }

        /// <summary>
        /// Measures the dimentions with measuring context.
        /// </summary>
        private void CalcDimentions(Graphics g, ChatGrData gr_data, ChatMessageType mess_type)
        {
            // Both sizes are rounded to the nearest pixel.
            SizeF size = g.MeasureString(this.text, gr_data.GetElemFont(mess_type, this.Type));
            this.width = (int)(size.Width + 0.5);
            this.height = (int)(size.Height + 0.5);
        }

        /// <summary>
        /// For "hello", (1, -1) gives "ello" and (-1, 3) gives "hel".
        /// </summary>
        public override string GetText(int begin_idx, int end_idx)
        {
            if (begin_idx == -1 && end_idx == -1)
            {
                return this.text;
            }
            if (begin_idx == -1)
            {
                begin_idx = 0;
            }
            if (end_idx == -1)
            {
                end_idx = this.text.Length;
            }
            return this.text.Substring(begin_idx, end_idx - begin_idx);
        }

        // Element
        public override int GetHeight(Graphics g, ChatGrData gr_data, ChatMessageType mess_type)
        {
            if (this.height == -1)
            {
                this.CalcDimentions(g, gr_data, mess_type);
            }
            return this.height;
        }

        public override int GetWidth(Graphics g, ChatGrData gr_data, ChatMessageType mess_type)
        {
            if (this.width == -1)
            {
                this.CalcDimentions(g, gr_data, mess_type);
            }
            return this.width;
        }

        /// <summary>
        /// Link elements also register their current screen rectangle, the raw link text and the
        /// link-click handler each time they are painted.
        /// </summary>
        public override void Paint(Graphics g, int x, int y, ChatGrData gr_data,
            ChatMessageType mess_type)
        {
            g.DrawString(text, gr_data.GetElemFont(mess_type, this.Type), 
                gr_data.GetTextBrush(mess_type, this.Type), x, y);

            if (this.Type == ElType.Link)
            {
                gr_data.AddVisibleObject(x, y, x + this.GetWidth(g, gr_data, mess_type), 
                    y + this.GetHeight(g, gr_data, mess_type), this.alt_text, 
                    new ChatControlObj.OnClickD(gr_data.OnLinkHit));
            }
        }

        /// <summary>
        /// Returns the shortest prefix length whose measured width reaches x_crd, or the full
        /// length if none does. For "abc" with 7 px letters and x_crd 10, "a" measures 7 and "ab"
        /// 14, so the result is 2; an x_crd at or below the first letter's width gives 1.
        /// </summary>
        public override int CoordToPos(Graphics g, ChatGrData gr_data, int x_crd,
            ChatMessageType mess_type)
        {
            int len = this.text.Length;
            for (int idx = 1; idx <= len; ++idx)
            {
                string measure_str = this.text.Substring(0, idx);
                int curr_crd = (int)(g.MeasureString(measure_str, 
                    gr_data.GetElemFont(mess_type, this.Type)).Width + 0.5);
                if (curr_crd >= x_crd)
                {
                    return idx;
                }
            }
            return len;
        }

        /// <summary>
        /// Width of the first pos characters; pos must lie between 0 and the text length.
        /// </summary>
        public override int PosToCoord(Graphics g, ChatGrData gr_data, int pos,
            ChatMessageType mess_type)
        {
            string measure_str = this.text.Substring(0, pos);
            return (int)(g.MeasureString(measure_str, 
                gr_data.GetElemFont(mess_type, this.Type)).Width + 0.5);
        }
    }


    /// <summary>
    /// Fixed-size smiley image. GetText returns its whole alternate text whatever the range, so a
    /// selection touching it copies the full smiley text.
    /// </summary>
    internal class ImageElement : Element
    {
        private readonly int width;
        private readonly int height;
        /// <summary>
        /// Image index handed to the smiles painter.
        /// </summary>
        private readonly int index;

        public ImageElement(string text, bool clrf, Pos position, ElType type, 
            int width, int height, int index) : 
            base(clrf, position, type, text)
        {
            this.width = width;
            this.height = height;
            this.index = index;
        }

        // Element
        public override int GetHeight(Graphics g, ChatGrData gr_data, ChatMessageType mess_type)
        {
            return this.height;
        }

        public override int GetWidth(Graphics g, ChatGrData gr_data, ChatMessageType mess_type)
        {
            return this.width;
        }

        /// <summary>
        /// When alternate text exists, the image rectangle is registered so a click on it shows
        /// that text.
        /// </summary>
        public override void Paint(Graphics g, int x, int y, ChatGrData gr_data, 
            ChatMessageType mess_type)
        {
            gr_data.GetSmiles().OnPaintImage(g, this.index, x, y);
            if (this.alt_text != null)
            {
                gr_data.AddVisibleObject(x, y, x + this.width, y + this.height, this.alt_text, 
                    new ChatControlObj.OnClickD(gr_data.OnShowText));
            }
        }

        public override string GetText(int begin_idx, int end_idx)
        {
            return this.alt_text;
        }

        /// <summary>
        /// Every click position inside the image maps to 0.
        /// </summary>
        public override int CoordToPos(Graphics g, ChatGrData gr_data, int x_crd, ChatMessageType mess_type)
        {
            return 0;
        }

        /// <summary>
        /// Every position maps to the image's right edge.
        /// </summary>
        public override int PosToCoord(Graphics g, ChatGrData gr_data, int pos, ChatMessageType mess_type)
        {
            return this.width;
        }
    }
}
