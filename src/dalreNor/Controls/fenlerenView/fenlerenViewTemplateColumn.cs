/*
 * Lays out one row as side-by-side columns, one per value, each cut to a single line that fits its
 * width. A value may be a string or a tree node. A node supplies its FullText and its own block
 * collection, which is cleared and refilled, so each node owns the blocks of its column. A leading
 * int reserves an empty first column of that width. Words go through the inherited tag handling,
 * which switches fonts, and through CheckImage, which here also knows *OPEN*, *CLOSE* and *SPACE*.
 * In each column, any text after the first word that overflows is dropped.
 */
using System;
using System.Drawing;

namespace dalreNor.Controls.fenlerenView {
    /// <summary>
    /// Шаблон отображения значений в колонках
    /// </summary>
    public class fenlerenViewTemplateColumn : fenlerenViewTemplateStringSmileys {

        /// <summary>
        /// Расстояние между колонками
        /// </summary>
        protected int column_space = 5;

        /// <summary>
        /// Расстояние после картинки
        /// </summary>
        protected int after_image_space = 4;

        /// <summary>
        /// Конструктор
        /// </summary>
        public fenlerenViewTemplateColumn() {
        }

        /// <summary>
        /// Перегрузка метода расчета блоков
        /// </summary>
        /// <param name="values"></param>
        /// <param name="blocks"></param>
        /// <param name="templ"></param>
        /// <param name="fonts"></param>
        /// <returns></returns>
        public override ImgsViewBlockCollection CalcModule(
                     object[] values,
                     ref ImgsViewBlockCollection blocks,
                     ref fenlerenViewTemplateCollection templ,
                     ref fenlerenViewFontCollection fonts) {

            // Registers the template font in regular style in the shared font collection and reads
            // it back, so block font IDs index that collection.
            DefaultFontID = fonts.Add(DefaultFont.Name, DefaultFont.Size, System.Drawing.FontStyle.Regular);
            DefaultFont = fonts[DefaultFontID];

            // Blocks go to the passed collection until a node value switches result to that node's
            // own blocks.
            ImgsViewBlockCollection result = blocks;
            int columns = values.Length;

            if (columns == 0) {
                return result;
            }

            if (_width < 0) {
                return blocks;
            }

            // Создаем новый блок отображения
            int width = _width / columns - column_space;

            int start = 0;
            int first_column_width = 0;
            // A leading int is a fixed first column width, and the rest of the width is split over
            // the other values. Example: _width 200 with values {16, a, b} gives (200-16)/2-5 = 87
            // per column; two values without the int give 200/2-5 = 95.
            if (values[0].GetType() == typeof(int)) { // Если первым значением должен идти объект
                first_column_width = (int)values[0];
                width = (_width - first_column_width) / (columns - 1) - column_space;
                start = 1;
            }

            int modleft = 0;
            int ModWidth = width;
            // sub_count marks the first block of the current row, so that blocks already added can
            // be raised when a taller item appears.
            int sub_count = result.Count;
            SizeF s = new SizeF(0, 0);
            string last_line = string.Empty;
            // maxh is not reset between columns, so the row height only grows with each column.
            int maxh = 0;

            // колонки
            for (int i = start; i < columns; i++) {

                // Нода - значение для колонки
                fenlerenViewTreeNode node = null;
                // A value that is neither a string nor a node gives empty text.
                string text = "";
                if (values[i].GetType() == typeof(string))
                    text = (string)values[i];
                if (values[i].GetType() == typeof(fenlerenViewTreeNode)) {
                    fenlerenViewTreeNode nd = (fenlerenViewTreeNode)values[i];
                    text = text + nd.FullText;
                    result = nd.blocks;
                    node = nd;
                    // Clearing here makes each recalculation replace the node's previous blocks
                    // instead of appending to them, and sub_count is reset to match.
                    result.Clear();

                    // Для сброса индекса
                    sub_count = 0;
                }

                // Обработка тегов
                text = TagProcess(text);

                // Разбор элементов колонок
                string[] parts = text.Split(new char[] { ' ' });
                int ic = 0;

                // Позиционируем колонку
                modleft = (i - start) * (width + column_space);
                // Column k after the int starts at k*(width+column_space); only the first column
                // is moved right by first_column_width.
                if (i == start)
                    modleft += first_column_width;

                ModWidth = width;
                // The last column takes everything up to the right edge, which absorbs rounding:
                // with _width 200 and two values, column 1 starts at 100 and gets 100 instead of
                // 95.
                if (i == columns - 1) {
                    ModWidth = _width - modleft;
                } else {
                    ModWidth = width;
                }

                last_line = string.Empty;

                while (ic < parts.Length) {

                    // проверка
                    string w = parts[ic].Replace("\r\n", "");

                    // Проверка на тег. Если тег - запоминаем установки по этому тегу
                    int normaltag = CheckTag(w, ref fonts);
                    // A tag word first flushes the pending text as a block in the old font, then
                    // changes DefaultFontID, so each block keeps a single font.
                    if (normaltag != -1) {

                        // Печатаем сохраненный текст
                        if (last_line != string.Empty) {

                            if (s.Height > maxh) {
                                maxh = (int)s.Height;
                            }
                            int sub = AddBlock(result, last_line, modleft, 0, maxh, (int)s.Width);
                            result[sub].HOffset = 0;
                            result[sub].owner = node;

                            // Переводим состояния в начальные
                            modleft += (int)s.Width;
                            ModWidth -= (int)s.Width;
                            last_line = string.Empty;
                        }

                        DefaultFontID = normaltag;
                        DefaultFont = fonts[normaltag];
                        ic++;

                        continue;
                    }

                    Rectangle img = CheckImage(w.Trim());
                    if (img.Width > 0) {

                        // Измеряем текст
                        s = g.MeasureString(last_line, _basefont);

                        // Выводим, если есть текст
                        int blockid = 0;
                        if (last_line != string.Empty) {

                            if (s.Height > maxh) {
                                maxh = (int)s.Height;
                            }
                            blockid = AddBlock(result, last_line, modleft, 0,
                                maxh, (int)s.Width);
                            result[blockid].HOffset = 0;
                            result[blockid].owner = node;

                            modleft += (int)s.Width;
                            last_line = string.Empty;
                            ModWidth -= (int)s.Width;
                        }

                        // Выставляем высоту строки по картинке
                        if (maxh < images_height) {

                            // An image raises the row to images_height, and the blocks already in
                            // this row are stretched to match.
                            maxh = images_height;

                            // Установка высоты по строке
                            for (int subi = sub_count; subi < result.Count; subi++) {

                                result[subi].ClientRectangle.Height = maxh;
                            }
                        }

                        // Добавляем картинку в коллекцию
                        blockid = AddBlock(result, w, modleft, 0, images_height, images_height);
                        result[blockid].ImageRectangle = img;
                        result[blockid].Type = fenlerenViewBlockType.Image;
                        result[blockid].HOffset = 0;
                        result[blockid].owner = node;

                        // The image is drawn as an images_height square, and after_image_space
                        // separates it from the next item.
                        modleft += images_height + after_image_space;
                        ModWidth -= img.Width + after_image_space;
                        ic++;

                        continue;
                    }

                    last_line = last_line + w + " ";
                    // Measured with _basefont whatever the current tag font is, and the trailing
                    // space counts toward the width.
                    s = g.MeasureString(last_line, _basefont);

                    // Если выпадает за границу, то не печатаем больше
                    if (s.Width > ModWidth) {
                        // A column narrower than one character ends up empty.
                        while (s.Width > ModWidth && last_line != string.Empty) {
                            if (last_line != string.Empty) {
                                last_line = last_line.Substring(0, last_line.Length - 1);
                            }
                            s = g.MeasureString(last_line, _basefont);
                        }

                        // Once the overflowing line is trimmed to fit, the column stops and the
                        // remaining words are skipped, so each column shows at most one line.
                        ic = parts.Length;
                    }

                    ic++;
                }

                // Запоминаем в блок построчно
                if (last_line != string.Empty) {

                    // The last text piece may be the tallest item, so the earlier blocks of the
                    // row are raised to its height.
                    if (s.Height > maxh) {
                        maxh = (int)s.Height;
                        // Установка высоты по строке
                        for (int subi = sub_count; subi < result.Count; subi++) {

                            result[subi].ClientRectangle.Height = maxh;
                        }
                    }

                    int subi2 = AddBlock(result, last_line, modleft, 0, maxh, (int)s.Width);
                    result[subi2].HOffset = 0;
                    result[subi2].owner = node;

                    ModWidth -= (int)s.Width;
                    // An empty block fills the rest of the column after the text, using the width
                    // left in ModWidth.
                    subi2 = AddBlock(result, "", modleft + (int)s.Width, 0, maxh, ModWidth);
                    result[subi2].HOffset = 0;
                    result[subi2].owner = node;
                }
            }

            // Only the final block ends the row, so all columns sit side by side. A row too narrow
            // for any text may have added no block.
            if (result.Count > sub_count)
                result[result.Count - 1].HOffset = maxh;

            // Returns the last node's block collection when any node was given, otherwise the
            // passed blocks.
            return result;
        }

        /// <summary>
        /// Отображение спец картинок в моме
        /// </summary>
        /// <param name="word"></param>
        /// <returns></returns>
        protected override Rectangle CheckImage(string word) {

            // These fixed names map to the first three images_height squares of the top row.
            if (word == "*OPEN*") {
                return new Rectangle(0, 0, images_height, images_height);
            }
            if (word == "*CLOSE*") {
                return new Rectangle(images_height, 0, images_height, images_height);
            }
            if (word == "*SPACE*") {
                return new Rectangle(images_height * 2, 0, images_height, images_height);
            }
            // *IMGx,y picks cell (x, y); with images_height 16, *IMG2,1 gives the rectangle at
            // (32, 16) of size 16 by 16.
            if (word.IndexOf("*IMG") == 0) {
                int smp_x;
                int smp_y;
                if (!ParseImageCell(word, out smp_x, out smp_y)) {
                    return new Rectangle(0, 0, 0, 0);
                }

                return new Rectangle(images_height * smp_x,
                         images_height * smp_y, images_height, images_height);
            } else {
                return new Rectangle(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Разбор координат картинки вида *IMGx,y
        /// </summary>
        private static bool ParseImageCell(string word, out int x, out int y) {
            x = 0;
            y = 0;
            // The text after *IMG must hold at least two comma-separated integers, and any further
            // parts are ignored; a bad or too large number yields false.
            string[] smsp = word.Substring(4).Split(new char[] { ',' });
            if (smsp.Length < 2) {
                return false;
            }
            try {
                x = Convert.ToInt32(smsp[0]);
                y = Convert.ToInt32(smsp[1]);
            } catch (FormatException) {
                return false;
            } catch (OverflowException) {
                return false;
            }
            return true;
        }
    }
}
