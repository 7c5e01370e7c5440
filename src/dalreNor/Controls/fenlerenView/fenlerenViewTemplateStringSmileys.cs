/*
 * Wraps one string or chat message into lines of text and image blocks that fit the template
 * width. CalcModule builds the text, lets ImageResolver replace smiley codes, splits the result on
 * spaces and walks the words. While doing so it tracks the current line's position (modleft,
 * modtop), its height maxh and the text not yet emitted. Tag words switch the font, image words
 * become image blocks, animated when the configuration holds an animation for that smiley, and
 * text wraps by whole words, or by characters when one word is wider than an empty line. A block
 * that ends a line keeps HOffset equal to the line height.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace dalreNor.Controls.fenlerenView {
    /// <summary>
    /// Шаблон отображения строки со смайликами
    /// </summary>
    public class fenlerenViewTemplateStringSmileys : fenlerenViewTemplateString {

        /// <summary>
        /// Высота картинки
        /// </summary>
        protected int images_height = 16;

        /// <summary>
        /// Размер отступа между картинками
        /// </summary>
        protected int images_space = 4;

        /// <summary>
        /// Поиск смайликов в тексте
        /// </summary>
        private ImageResolver resolv = new ImageResolver();

        /// <summary>
        /// Конструктор
        /// </summary>
        public fenlerenViewTemplateStringSmileys() {
        }

        /// <summary>
        /// Высота одной картинки
        /// </summary>
        public int ImagesHeight {
            get {
                return images_height;
            }
            set {
                images_height = value;
            }
        }
        /// <summary>
        /// Adds a text block at (modleft, modtop), width by maxh, in the template colours and
        /// current font, and returns its index as the collection's last position. HOffset starts at
        /// maxh, which marks a line end; callers set it to 0 for a block that has more after it on
        /// the same line.
        /// </summary>
        protected int AddBlock(ImgsViewBlockCollection coll, string lb, int modleft, int modtop, int maxh, int width) {
            fenlerenViewBlock block = new fenlerenViewBlock();
            block.BackColor = BackColor;
            block.ForeColor = ForeColor;
            block.ClientRectangle = new Rectangle(modleft,
                      modtop, width, maxh);
            block.Text = lb;
            block.Type = fenlerenViewBlockType.Text;
            block.HOffset = maxh;
            block.Font = DefaultFontID;
            coll.Add(block);
            return coll.Count - 1;
        }
        // выравнивание блоков по высоте
        private void SetHeight(fenlerenViewBlockCollection coll, int mincount, int modtop, int maxh) {
        }

        /// <summary>
        /// Поиск в тексте смайликов
        /// </summary>
        /// <param name="txt">Первоначальный текст</param>
        /// <returns>Результат поиска</returns>
        private string ProcessSpaceSmileys(string txt) {
            return resolv.ReplaceSmileys(txt);
        }

        /// <summary>
        /// Перегрузка метода расчета блоков, учитывает смайлики
        /// </summary>
        /// <param name="values"></param>
        /// <param name="res"></param>
        /// <param name="templ"></param>
        /// <param name="fonts"></param>
        /// <returns></returns>
        public override ImgsViewBlockCollection CalcModule(
                     object[] values,
                     ref ImgsViewBlockCollection res,
                     ref fenlerenViewTemplateCollection templ,
                     ref fenlerenViewFontCollection fonts) {

            // As in the column template, the font is registered in regular style and read back, so
            // block font IDs index the shared collection.
            DefaultFontID = fonts.Add(DefaultFont.Name, DefaultFont.Size, System.Drawing.FontStyle.Regular);
            DefaultFont = fonts[DefaultFontID];

            // *********** Предобработка смайликов
            string inStr = string.Empty;
            if (values[0].GetType() == typeof(string)) {
                inStr = TagProcess((string)values[0]);
            }

            // desired cast of object to input message combined with nickname
            if (values[0].GetType() == typeof(dalreNor.Core.dalreNorMessage)) {
                // A message reads as its time, the other party's nickname and the text: the
                // sender's nickname for incoming messages, the recipient's otherwise.
                dalreNor.Core.dalreNorMessage msg = (dalreNor.Core.dalreNorMessage)values[0];
                inStr = msg.msgtime + " ";
                if (msg.direction == dalreNor.Core.dalreNorMessageDirection.Incoming)
                    inStr += msg.frommsg.nickname + " > " + msg.msgtext;
                else
                    inStr += msg.tomsg.nickname + " > " + msg.msgtext;
                inStr = TagProcess(inStr);
            }

            inStr = ProcessSpaceSmileys(inStr);
            int sub_count = res.Count;
            string[] parts = inStr.Split(new char[] { ' ' });
            int parts_count = parts.Length;
            int i = 0;
            string last_line = string.Empty;
            string last_w = string.Empty;
            int last_word_len = 0;
            SizeF s = new SizeF(0, 0);
            int modtop = 0;
            int maxh = 0;
            // reserved_left keeps a 1 pixel left margin, and modleft back at reserved_left means
            // the line is still empty.
            int reserved_left = 1;
            int modleft = reserved_left;
            // free_modleft is the width left on the current line, last_w is last_line plus the
            // word being tried, and sub_count indexes the first block of the current line.
            int free_modleft = _width;
            while (i < parts_count) {

                // проверка на введение пустых строк
                string w = parts[i].Replace("\r\n", "");
                w = w.Trim();
                // Empty words, from repeated spaces or a bare line break, are skipped.
                if (w == string.Empty) {
                    i++;
                    continue;
                }

                // Проверка на тег. Если тег - запоминаем установки по этому тегу
                int normaltag = CheckTag(w, ref fonts);
                if (normaltag != -1) {

                    // Печатаем сохраненный текст
                    if (last_line != string.Empty) {

                        if (s.Height > maxh) {
                            maxh = (int)s.Height;
                        }
                        // The pending text is emitted stretched to the right edge with HOffset 0,
                        // and modleft moves by its measured width, so text in the new font starts
                        // right after it.
                        int sub = AddBlock(res, last_line, modleft, modtop, maxh, _width - modleft);
                        res[sub].HOffset = 0;

                        // Переводим состояния в начальные
                        modleft += (int)s.Width;
                        free_modleft = _width - modleft;
                        last_word_len = modleft;
                        last_line = string.Empty;
                        last_w = string.Empty;
                    }

                    DefaultFontID = normaltag;
                    DefaultFont = fonts[normaltag];
                    i++;

                    continue;
                }

                // Поиск смайликов
                int sindex = -1;
                Rectangle img = CheckImage(w, ref sindex);
                dalreNor.Core.fenlerenAnimatedSmile anim = null;
                if (sindex != -1) {
                    // An animated smiley's frame size replaces the square image cell.
                    anim = dalreNor.Core.ConfigParser.Instance.animated_smileys[ sindex ];
                    if (anim != null) {
                        img = new Rectangle( 0, 0, anim.Width, anim.Height );
                    }
                }
                // Если это смайлик - выводим его в строку
                if (img.Width > 0) {

                    // Измеряем текст
                    s = g.MeasureString(last_w, _basefont);

                    // Выводим, если есть текст
                    // The last block, which is on this line while modleft is past the margin.
                    int blockid = res.Count - 1;
                    if (last_line != string.Empty) {

                        if (s.Height > maxh) {
                            maxh = (int)s.Height;
                        }
                        blockid = AddBlock(res, last_line, modleft, modtop,
                            maxh, (int)(s.Width + 1));
                        // The text block is one pixel wider than measured, but modleft moves by
                        // the measured width only.
                        modleft += (int)s.Width;
                        last_line = string.Empty;
                        last_w = string.Empty;
                    }

                    i++;
                    free_modleft = _width - modleft;

                    // Если некуда его поставить
                    if (free_modleft < img.Width && modleft > reserved_left) {

                        // Перевод строки
                        res[blockid].HOffset = maxh;
                        modleft = reserved_left;

                        modtop += maxh;
                        maxh = img.Height;

                        // sub_count moves to the new line, so later height raises leave the old
                        // line alone.
                        sub_count = res.Count;
                    } else {
                        // на текущую строку
                        if (modleft > reserved_left) {
                            res[blockid].HOffset = 0;
                        }
                    }

                    // Выставляем высоту строки по картинке
                    if (maxh < img.Height) {

                        maxh = img.Height;

                        // Установка высоты по строке
                        for (int subi = sub_count; subi < res.Count; subi++) {

                            res[subi].ClientRectangle.Height = maxh;
                        }
                    }

                    // Добавляем картинку в коллекцию
                    blockid = AddBlock(res, string.Empty, modleft, modtop, maxh, img.Width);
                    res[blockid].ImageRectangle = img;
                    res[blockid].Type = fenlerenViewBlockType.Image;
                    res[blockid].HOffset = 0;
                    // entered
                    res[blockid].Text = w;
                    modleft += img.Width;

                    // Set properties for animation
                    if (sindex != -1 && anim!=null) {
                        SetAnimateProperties(res[blockid], anim);
                    }

                    free_modleft = _width - modleft;

                    // Границы по смайликам для переноса по словам
                    if (i < parts_count)
                        parts[i] = " " + parts[i];

                    continue;
                } // Конец разбора смайликов


                // Это текст, измерим его
                last_w = last_w + w + " ";
                s = g.MeasureString(last_w, _basefont);

                // Если выпадает за границу, то печатаем последнюю строку
                if (s.Width > free_modleft) {
                    if (last_line != string.Empty) {

                        if (s.Height > maxh) {
                            maxh = (int)s.Height;
                        }
                        // The committed text ends the line, keeping AddBlock's default HOffset of
                        // maxh.
                        AddBlock(res, last_line, modleft, modtop,
                            maxh, _width - modleft);

                        modleft = reserved_left;
                        free_modleft = _width;
                        last_word_len = reserved_left;
                        modtop += maxh;
                        last_line = string.Empty;

                        last_w = string.Empty;
                    } else {
                        // Nothing is pending but the line already has blocks, so the last of them
                        // ends it and the word moves down.
                        if (modleft > reserved_left) {
                            modtop += maxh;
                            modleft = reserved_left;
                            free_modleft = _width;

                            last_line = string.Empty;
                            last_w = string.Empty;
                            res[res.Count - 1].HOffset = maxh;

                            sub_count = res.Count;
                            maxh = 0;
                        } else {
                            // Перенос слова
                            free_modleft = _width - modleft;
                            // The word is wider than a whole empty line, so it is cut: the fitting
                            // prefix is emitted on this line and parts[i] keeps the rest for the
                            // next pass. Example: for "abcdefgh", if "abcdef" is the first prefix
                            // not narrower than the space, subi drops from 6 to 5, "abcde" is
                            // emitted and "fgh" goes on.
                            last_w = last_line;

                            string tst = w[0].ToString();
                            int subi = 1;

                            SizeF ss = g.MeasureString(tst, _basefont);

                            // The loop stops at the first prefix that is not narrower than the
                            // space, so subi-- removes that overflowing character. A word that fits
                            // without its space is kept whole, and a first character wider than the
                            // space is put on the line alone.
                            while (ss.Width < free_modleft && subi < w.Length) {
                                tst += w[subi];
                                subi++;
                                ss = g.MeasureString(tst, _basefont);
                            }
                            if (ss.Width >= free_modleft && subi > 1)
                                subi--;
                            last_line += w.Substring(0, subi);
                            parts[i] = w.Substring(subi);

                            if (ss.Height > maxh) {
                                maxh = (int)ss.Height;

                                // Установка высоты по строке
                                for (int subm = sub_count; subm < res.Count; subm++) {

                                    res[subm].ClientRectangle.Height = maxh;
                                }
                            }

                            AddBlock(res, last_line, modleft, modtop, maxh,
                                _width - modleft);

                            sub_count = res.Count;
                            modleft = reserved_left;
                            free_modleft = _width;
                            modtop += maxh;
                            last_line = string.Empty;
                            last_w = string.Empty;
                            maxh = 0;
                        }
                    }

                    continue;
                }

                // Reached only when the word fits. A line break inside it ends the line there: the
                // text before the break joins the line, which is emitted, and parts[i] keeps what
                // follows, so i stays put and the rest starts the next line.
                int pos_end = parts[i].IndexOf("\r\n");
                if (pos_end != -1) {
                    if (s.Height > maxh) {
                        maxh = (int)s.Height;

                        // Установка высоты по строке
                        for (int subi = sub_count; subi < res.Count; subi++) {

                            res[subi].ClientRectangle.Height = maxh;
                        }
                    }

                    last_line += parts[i].Substring(0, pos_end);
                    parts[i] = parts[i].Substring(pos_end + 2);

                    AddBlock(res, last_line, modleft, modtop, maxh, _width - modleft);

                    sub_count = res.Count;
                    modleft = reserved_left;
                    free_modleft = _width;
                    modtop += maxh;
                    last_line = string.Empty;
                    last_w = string.Empty;
                    maxh = 0;
                } else {
                    // Запоминаем в текущую строку
                    last_word_len = (int)s.Width;
                    // Committing keeps last_line equal to last_w, which the smiley and tag
                    // branches rely on when they emit last_line with the size measured from
                    // last_w.
                    last_line = last_w;
                    i++;

                }
            }

            // Запоминаем последний кусок
            if (last_w != string.Empty) {

                if (s.Height > maxh) {
                    maxh = (int)s.Height;
                    // Установка высоты по строке
                    for (int subi = sub_count; subi < res.Count; subi++) {

                        res[subi].ClientRectangle.Height = maxh;
                    }
                }

                // The remaining text becomes the final block, stretched to the right edge.
                AddBlock(res, last_w, modleft, modtop, maxh, _width - modleft);
            }

            // The final block ends the last line; when maxh is 0, no HOffset is changed.
            if (maxh > 0) {
                res[res.Count - 1].HOffset = maxh;
            }

            modtop += maxh;

            return res;
        }

        /// <summary>
        /// Поиск в тексте смайликов
        /// </summary>
        /// <param name="word"></param>
        /// <param name="sindex"></param>
        /// <returns></returns>
        protected virtual Rectangle CheckImage(string word, ref int sindex) {

            // An *IMGx,y word picks a cell directly and leaves sindex unchanged. Other words go to
            // ImageResolver, whose index picks a cell in the top row and is returned through
            // sindex for the animation lookup.
            if (word.IndexOf("*IMG") == 0) {
                int smp_x;
                int smp_y;
                if (!ParseImageCell(word, out smp_x, out smp_y)) {
                    return new Rectangle(0, 0, 0, 0);
                }

                return new Rectangle(images_height * smp_x,
                         images_height * smp_y, images_height, images_height);
            } else {

                sindex = resolv.CheckWord(word.Trim());
                if (sindex == -1) {
                    return new Rectangle(0, 0, 0, 0);
                } else {
                    return new Rectangle(sindex * images_height, 0, images_height, images_height);
                }
            }
        }

        /// <summary>
        /// Поиск в тексте смайликов
        /// </summary>
        /// <param name="word"></param>
        /// <returns></returns>
        protected virtual Rectangle CheckImage( string word ) {

            // The same mapping without the index; fenlerenViewTemplateColumn overrides this form.
            if (word.IndexOf("*IMG") == 0) {
                int smp_x;
                int smp_y;
                if (!ParseImageCell(word, out smp_x, out smp_y)) {
                    return new Rectangle(0, 0, 0, 0);
                }

                return new Rectangle(images_height * smp_x,
                         images_height * smp_y, images_height, images_height);
            } else {

                int sub = resolv.CheckWord(word.Trim());
                if (sub == -1) {
                    return new Rectangle(0, 0, 0, 0);
                } else {
                    return new Rectangle(sub * images_height, 0, images_height, images_height);
                }
            }
        }

        /// <summary>
        /// Разбор координат картинки вида *IMGx,y
        /// </summary>
        private static bool ParseImageCell(string word, out int x, out int y) {
            x = 0;
            y = 0;
            // Parses like fenlerenViewTemplateColumn: at least two comma-separated integers after
            // *IMG, extra parts ignored, and false on a bad or too large number.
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

        /// <summary>
        /// Выставление значений, необходимых для анимации в блоке
        /// </summary>
        /// <param name="block"></param>
        /// <param name="ansm"></param>
        private void SetAnimateProperties( fenlerenViewBlock block, dalreNor.Core.fenlerenAnimatedSmile ansm ) {
            block.CustomSmile = ansm.smiley;
            block.TotalFrames = ansm.FramesCount;
            block.CurrentFrame = 0;
            // Playback starts at frame 0, with the duration read from the smile's timing list for
            // that frame.
            block.CurrentFrameTime = (int)ansm.FramesTiming[block.CurrentFrame];
            block.FrameHeight = ansm.Height;
            block.FrameWidth = ansm.Width;
            block.FramesTiming = ansm.FramesTiming;
        }
    }
}
