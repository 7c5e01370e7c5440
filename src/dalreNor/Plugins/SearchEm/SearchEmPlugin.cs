/*
 * Adds a people search to the ICQ protocol. Once all plugins are initialised, it takes the ICQ
 * client, adds a submenu to the ICQ toolbar button and opens a tab where the user enters search
 * criteria. button_StartSearch copies the tab's controls, found by key in the controls table, into
 * a parameter structure. StartSearch encodes that structure into one outgoing packet and attaches
 * OnIncomingPacket to the client. Each matching reply is parsed into a result, and SendResults
 * posts it as an incoming message on a results contact in the contact list. bInSearch, bFirst and
 * the handler subscription are the shared state: they are set together when a request is sent and
 * cleared when a closing reply arrives or the user cancels.
 */
using System;
using dalreNor.common;

namespace dalreNor.Plugins.SearchEm
{
    /// <summary>
    /// Holds the ICQ client and the state of one running search at a time; starting a new search
    /// detaches the previous search's handler before attaching a fresh one.
    /// </summary>
    public class SearchEmPlugin : dalreNor.Core.dalreNorPlugin
    {
        /// <summary>
        /// True from sending a request until a closing reply, a reply without a record, or a
        /// cancel. OnIncomingPacket only acts on packets while this is true.
        /// </summary>
        bool		bInSearch;
        /// <summary>
        /// Guards Start so the OnAfterInitPlugins handler is attached only once, even if Start is
        /// called several times.
        /// </summary>
        bool		bNotExist = true;
        /// <summary>
        /// True until the first record of the current search arrives. It decides how a closing
        /// reply without a record is reported: as not found when no records were shown yet, or as
        /// cancel/error when some were.
        /// </summary>
        bool		bFirst = true;
        /// <summary>
        /// Maps the keys nick, firstname, lastname, email, city, age, gender and onlsearch to the
        /// controls of the parameters tab. CreateSetParamsTab fills it and button_StartSearch reads
        /// it, so the key strings must match in both places.
        /// </summary>
        System.Collections.Hashtable controls = new System.Collections.Hashtable();

        /// <summary>
        /// Set in OnAfterInit from the installed ICQ protocol and null when none is installed;
        /// every method that sends or subscribes through it returns early on null.
        /// </summary>
        dalreNor.Plugins.icq.icqClient cl;
        
        public SearchEmPlugin()
        {
        }

        /// <summary>
        /// Defers menu creation until every plugin is initialised, because OnAfterInit needs the
        /// installed ICQ protocol and the main toolbar to exist.
        /// </summary>
        public void Start()
        {
            if(bNotExist)
            {
                dalreNor.Core.Global.NotifyQueue.OnAfterInitPlugins += new dalreNor.Core.dalreNorEvent(OnAfterInit);
                bNotExist = false;
            }
        }

        public string Name()
        {
            return "SearchEm © :D";
        }

        /// <summary>
        /// Does nothing, so the menu items and any attached search handler stay in place.
        /// </summary>
        public void Stop()
        {
        }  

        /// <summary>
        /// Создание меню плагина в протоколе ICQ
        /// </summary>
        private void CreateSearchEmMenu()
        {
            // Used only to read the item count of the matched drop-down menu.
            System.Windows.Forms.Menu.MenuItemCollection miColl  =null;

            // Looks for the protocol-state toolbar button whose FunctionName is ICQ; only that
            // button's drop-down receives the plugin items.
            foreach (System.Windows.Forms.ToolBarButton tb in dalreNor.Core.Global.MainToolBar.Buttons)
            {
                dalreNor.Core.gsToolBarButton gstb = (dalreNor.Core.gsToolBarButton) tb;

                if (gstb.ButtonType == dalreNor.Core.dalreNorToolBarButtonType.ProtocolState && gstb.FunctionName == "ICQ")
                {
                    miColl = gstb.DropDownMenu.MenuItems;

                    // Создание разделителя
                    if (miColl.Count == 10)
                    {
                        // A separator is added only when the drop-down holds exactly 10 items;
                        // with any other count the plugin submenu follows the existing items
                        // directly.
                        dalreNor.Core.GSMenuItem gsMenuItem = new dalreNor.Core.GSMenuItem();
                        gsMenuItem.Text = "-";
                        gstb.DropDownMenu.MenuItems.Add(gsMenuItem);
                    }

                    //
                    // Создание меню плагина
                    //
                    // Родительский элемент
                    dalreNor.Core.GSMenuItem mPlugin = new dalreNor.Core.GSMenuItem();
                    // Parent item with two children: one opens or focuses the parameters tab, the
                    // other cancels a running search.
                    mPlugin.Text = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]menu1");
                    gstb.DropDownMenu.MenuItems.Add(mPlugin);
                    
                    // Элемент 1
                    dalreNor.Core.GSMenuItem mSearchDialog = new dalreNor.Core.GSMenuItem();
                    mSearchDialog.Text = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]item3");
                    // Leads to CreateSetParamsTab, which reuses an existing parameters tab when
                    // there is one.
                    mSearchDialog.Click += new EventHandler(SearchEmUp_Click);
                    mPlugin.MenuItems.Add(mSearchDialog);

                    //Элемент 2
                    dalreNor.Core.GSMenuItem mSearchCancel = new dalreNor.Core.GSMenuItem();
                    mSearchCancel.Text = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]item2");
                    // Same handler as the Cancel button on the parameters tab, so both behave
                    // identically.
                    mSearchCancel.Click += new EventHandler(mSearchCancel_Click);
                    mPlugin.MenuItems.Add(mSearchCancel);

                    // Stops after the first ICQ button, so each call adds the submenu once.
                    break;
                }
            }
        }

        /// <summary>
        /// Отправка пакета SNAC
        /// </summary>
        /// <param name="pck">Пакет</param>
        /// <param name="Family">family</param>
        /// <param name="Subtype">subtype</param>
        private void SNACAppend(System.IO.MemoryStream pck, ushort Family, ushort Subtype)
        {
            // Writes five words in order: family, subtype, a zero word, a random value and the
            // subtype again. Example: family 0x0015, subtype 0x0002 and a random 200 give the
            // words 0x0015, 0x0002, 0x0000, 0x00C8, 0x0002.
            bindata.WriteWord(pck, Family);
            bindata.WriteWord(pck, Subtype);
            bindata.WriteWord(pck, 0);

            Random rnd = new Random();
            // Next(255) returns 0 to 254, so the cast to ushort never loses bits.
            ushort uRND = (ushort) rnd.Next(255);

            bindata.WriteWord(pck,  uRND);
            bindata.WriteWord(pck, Subtype);
        }

        /// <summary>
        /// Запись стринги в Ansi
        /// </summary>
        /// <param name="pck">Поток</param>
        /// <param name="Value"></param>
        public static void WriteString(System.IO.MemoryStream pck, string Value)
        {
            // Конвертируем
            byte[] xb = System.Text.Encoding.Convert(
                System.Text.Encoding.Unicode,
                System.Text.Encoding.GetEncoding(dalreNor.Core.ConfigParser.Instance.settings_codepage),
                System.Text.Encoding.Unicode.GetBytes(Value));

            // Writes only the converted bytes, with no length prefix and no terminator.
            // StartSearch writes the two length words before the text and the zero byte after it.
            // The byte count depends on settings_codepage; for a single-byte code page it equals
            // Value.Length, which is what StartSearch's size arithmetic counts.
            pck.Write(xb, 0, xb.Length);
        }

        /// <summary>
        /// Чтение строки в Ansi
        /// </summary>
        public static string ReadString(System.IO.MemoryStream pck, ushort uSize)
        {
            // Конвертируем на этапе чтения
            byte[] xb = new byte[uSize];
            // Reads uSize bytes from the current position; the caller handles the length word
            // before the text and any terminator after it.
            pck.Read(xb, 0, uSize);

            byte[] nb = System.Text.Encoding.Convert(
                System.Text.Encoding.GetEncoding(dalreNor.Core.ConfigParser.Instance.settings_codepage),
                System.Text.Encoding.Unicode, 
                xb);

            // Encoding.Unicode is UTF-16, the form Convert produced above, so this turns the bytes
            // back into a .NET string.
            return System.Text.Encoding.Unicode.GetString(nb, 0, nb.Length);
        }

        /// <summary>
        /// Чтение DWORD
        /// </summary>
        /// <param name="pck">Пакет</param>
        public static uint ReadRDWord(System.IO.MemoryStream pck)
        {
            // The low half comes first in the stream and the high half second. Example: val 0x1234
            // and hi 0x0001 give 0x0001 * 65536 + 0x1234 = 70196.
            ushort      val = bindata.ReadRWord(pck);
            ushort      hi  = bindata.ReadRWord(pck);
            return (uint)hi * 65536 + val;
        }

        /// <summary>
        /// Escapes the four characters that would otherwise be read as markup in the result message
        /// built by SendResults; null is returned unchanged.
        /// </summary>
        private static string HtmlEncode(string text)
        {
            if (text == null) return text;
            // & is replaced first; replacing it later would turn the & of an inserted &lt; into
            // &amp;lt;. Example: a<b&c becomes a&lt;b&amp;c.
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// Обработчик пункта меню родительского пункта
        /// </summary>
        private void SearchEmUp_Click(object sender, System.EventArgs e)
        {
            // Either focuses the existing parameters tab or builds a new one; the search itself
            // starts only from the tab's button.
            CreateSetParamsTab();
        }

        /// <summary>
        /// Начать поиск контакта по структуре параметров
        /// </summary>
        /// <param name="srs">Структура параметров</param>
        private void StartSearch(ICQ_Search_Params srs)
        {
            // Without an ICQ client nothing is built or sent, and no message is shown.
            if (cl == null) return;

            // A search still marked active is abandoned. Its handler is detached first, so the
            // handler attached below is not subscribed twice and replies to the old request stop
            // being processed.
            if (bInSearch == true)
            {
                cl.OnIncomingPacket -= new dalreNor.Core.dalreNorEvent(OnIncomingPacket);
                bInSearch = false;
            }

            // Параметры поиска
            string scity          = srs.scity;
            string sstate         = srs.sstate;
            string scompany       = srs.scompany;
            string sdepartment    = srs.sdepartment;
            string sposition      = srs.sposition;
            ushort uminage        = srs.uminage;
            ushort umaxage        = srs.umaxage;
            byte   bytegender     = srs.bytegender;
            string sfirstname     = srs.sfirstname;
            string slastname      = srs.slastname;
            string snickname      = srs.snickname;
            string semail         = srs.semail;
            bool   bonlsearch     = srs.bonlsearch;

            // size counts the bytes written after the size word itself. The reversed length word
            // (2), the UIN (4), the fixed double word (4) and the fixed word (2) make up the base
            // of 0x0c = 12.
            ushort size = 0x0c;

            // Считать размер под параметры

            if (scity != "")       size += (ushort) (scity.Length + 7);
            // Each text criterion takes Length + 7 bytes: key word 2, two length words 4, the text
            // itself and a zero byte 1. Example: the city Rome adds 4 + 7 = 11, so with no other
            // criteria size becomes 23. Length counts characters, which matches the written bytes
            // for a single-byte code page.
            if (sstate != "")      size += (ushort) (sstate.Length + 7);
            if (scompany != "")    size += (ushort) (scompany.Length + 7);
            if (sdepartment != "") size += (ushort) (sdepartment.Length + 7);
            if (sposition != "")   size += (ushort) (sposition.Length + 7);
            // Age takes 8 bytes: key, a fixed word, then the minimum and maximum words. Only
            // uminage decides whether age is included.
            if (uminage > 0)       size += 8;
            // Gender and the online-only flag each take 5 bytes: key word, fixed word and one
            // value byte.
            if (bytegender > 0)    size += 5;
            if (sfirstname != "")  size += (ushort) (sfirstname.Length + 7);
            if (slastname != "")   size += (ushort) (slastname.Length + 7);
            if (snickname != "")   size += (ushort) (snickname.Length + 7);
            if (semail != "")      size += (ushort)(semail.Length + 7);
            if (bonlsearch != false) size += 5;

            // Запрос на поиск
            System.IO.MemoryStream pck = cl.CreateFLAP(2);

            // SNAC header, then a word 1 and the total size, then size - 2, which is the length of
            // everything after that second length word. Example: with only the city Rome the three
            // words are 1, 23 and 21.
            SNACAppend(pck, 0x0015, 0x0002);
            bindata.WriteWord(pck, 1);
            bindata.WriteWord(pck, size);
            bindata.WriteRWord(pck, (ushort) (size - 2));

            // Собственный UIN
            uint uin = (uint) Convert.ToInt32(cl.loginUIN);
            // loginUIN is parsed with Convert.ToInt32, so a non-numeric value throws here. When
            // called from button_StartSearch, that exception is caught and logged there.
            bindata.WriteRDWord(pck, uin);

            // Fixed words between the UIN and the criteria; together with the UIN they make up the
            // 0x0c base counted in size.
            bindata.WriteDWord(pck, 0xd0070000);
            bindata.WriteWord(pck, 0x5f05);

            // Параметры поиска
            if (scity != "")
            {
                // Layout of every text criterion: key word, reversed length of the rest (text +
                // 3), reversed length of text plus terminator (text + 1), the text, then a zero
                // byte. Example: Rome writes 7 and 5, four text bytes and 0x00, 11 bytes after the
                // key's 2, matching the size count.
                bindata.WriteWord(pck, 0x9001);
                bindata.WriteRWord(pck, (ushort) (scity.Length + 3));
                bindata.WriteRWord(pck, (ushort) (scity.Length + 1));
                WriteString(pck, scity);
                pck.WriteByte(0x00);
            }

            if (sstate != "")
            {
                bindata.WriteWord(pck, 0x9a01);
                bindata.WriteRWord(pck, (ushort) (sstate.Length + 3));
                bindata.WriteRWord(pck, (ushort) (sstate.Length + 1));
                WriteString(pck, sstate);
                pck.WriteByte(0x00);
            }

            if (scompany != "")
            {
                bindata.WriteWord(pck, 0xae01);
                bindata.WriteRWord(pck, (ushort) (scompany.Length + 3));
                bindata.WriteRWord(pck, (ushort) (scompany.Length + 1));
                WriteString(pck, scompany);
                pck.WriteByte(0x00);
            }

            if (sdepartment != "")
            {
                bindata.WriteWord(pck, 0xb801);
                bindata.WriteRWord(pck, (ushort) (sdepartment.Length + 3));
                bindata.WriteRWord(pck, (ushort) (sdepartment.Length + 1));
                WriteString(pck, sdepartment);
                pck.WriteByte(0x00);
            }

            if (sposition != "")
            {
                bindata.WriteWord(pck, 0xc201);
                bindata.WriteRWord(pck, (ushort) (sposition.Length + 3));
                bindata.WriteRWord(pck, (ushort) (sposition.Length + 1));
                WriteString(pck, sposition);
                pck.WriteByte(0x00);
            }

            if (uminage > 0)
            {
                // Both bounds are written as reversed words after a fixed word. umaxage is written
                // even when it is zero, because only uminage gates this block.
                bindata.WriteWord(pck, 0x6801);
                bindata.WriteWord(pck, 0x0400);
                bindata.WriteRWord(pck, uminage);
                bindata.WriteRWord(pck, umaxage);
            }

            if (bytegender > 0)
            {
                // bytegender is the gender combo index, so 1 or 2 here; 0 skips this block
                // entirely.
                bindata.WriteWord(pck, 0x7c01);
                bindata.WriteWord(pck, 0x0100);
                pck.WriteByte(bytegender);
            }

            if (sfirstname != "")
            {
                bindata.WriteWord(pck, 0x4001);
                bindata.WriteRWord(pck, (ushort) (sfirstname.Length + 3));
                bindata.WriteRWord(pck, (ushort) (sfirstname.Length + 1));
                WriteString(pck, sfirstname);
                pck.WriteByte(0x00);
            }

            if (slastname != "")
            {
                bindata.WriteWord(pck, 0x4a01);
                bindata.WriteRWord(pck, (ushort) (slastname.Length + 3));
                bindata.WriteRWord(pck, (ushort) (slastname.Length + 1));
                WriteString(pck, slastname);
                pck.WriteByte(0x00);
            }

            if (snickname != "")
            {
                bindata.WriteWord(pck, 0x5401);
                bindata.WriteRWord(pck, (ushort) (snickname.Length + 3));
                bindata.WriteRWord(pck, (ushort) (snickname.Length + 1));
                WriteString(pck, snickname);
                pck.WriteByte(0x00);
            }

            if (semail != "")
            {
                bindata.WriteWord(pck, 0x5e01);
                bindata.WriteRWord(pck, (ushort) (semail.Length + 3));
                bindata.WriteRWord(pck, (ushort) (semail.Length + 1));
                WriteString(pck, semail);
                pck.WriteByte(0x00);
            }

            if (bonlsearch != false)
            {
                // A checked online-only box adds one fixed byte 0x01; an unchecked box adds
                // nothing to the packet.
                bindata.WriteWord(pck, 0x3002);
                bindata.WriteWord(pck, 0x0100);
                pck.WriteByte(0x01);
            }

            // Only when at least one criterion was added is the search marked active and the
            // request sent. bFirst is reset here so that "not found" can be told apart from an
            // error later. The handler is attached before PacketSend, so a quick reply is not missed.
            if (size > 0x0c)
            {
                bInSearch = true;
                bFirst = true;
                cl.OnIncomingPacket += new dalreNor.Core.dalreNorEvent(OnIncomingPacket);
                cl.PacketSend(pck);
            }
            else
                System.Windows.Forms.MessageBox.Show(dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]nothingsearch"));
        }

        /// <summary>
        /// Конпка отмены поиска
        /// </summary>
        private void mSearchCancel_Click(object sender, System.EventArgs e)
        {
            // Only the local handler is detached and the flag cleared; no packet is sent, so later
            // replies to the request are simply not processed. With no search active, the click
            // does nothing.
            if (bInSearch)
            {
                if (cl == null) return;
                cl.OnIncomingPacket -= new dalreNor.Core.dalreNorEvent(OnIncomingPacket);
                bInSearch = false;
                System.Windows.Forms.MessageBox.Show(dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]cancelsearch"));
            }
        }

        /// <summary>
        /// Вызывается после инициализации всех плагинов
        /// </summary>
        private void OnAfterInit(object eventdata)
        {
            // Detaches itself so the lookup and menu creation run once, even if the event is
            // raised again.
            dalreNor.Core.Global.NotifyQueue.OnAfterInitPlugins -= new dalreNor.Core.dalreNorEvent(OnAfterInit);

            // Из протокола ICQ через класс IcqPlugin в переменную cl класса icqClient, испльзуемую в функции StartSearch(ICQ_Search_Params srs)
            // получаем указатель на протокол ICQ для отправка пакетов в функции StartSearch(ICQ_Search_Params srs)
            object protocol = dalreNor.Core.Global.InstalledProtocols["ICQ"];
            // Without an installed ICQ protocol, cl stays null and no menu is created, so the
            // search cannot be reached.
            if (protocol == null) return;
            cl = (protocol as dalreNor.Plugins.icq.IcqPlugin).ic;

            // The menu is built only after cl is set, so its items never appear without a client.
            CreateSearchEmMenu();
        }

        /// <summary>
        /// Обработка входящих пакетов ICQ
        /// </summary>
        private void OnIncomingPacket(object eventdata)
        {
            // The event data is cast to MemoryStream. It is rewound here; the byte tests below
            // index the raw buffer directly, and the parser seeks to absolute offsets.
            System.IO.MemoryStream sms = (System.IO.MemoryStream)eventdata;
            sms.Seek(0, System.IO.SeekOrigin.Begin);

            // Подходящий пакет
            ICQ_Search_Result res;
            ushort size;  
            //
            // Если мы известили, что мы ищем результаты и получили результаты, 
            // запоняем результаты и отправляем в контакт-лист (вкладка "Результаты").
            //
            if ((bInSearch)&
                (sms.GetBuffer()[1] == 0x15)&
                (sms.GetBuffer()[2] == 0x00)&
                (sms.GetBuffer()[3] == 0x03)&
                (sms.GetBuffer()[10] == 0x00)&
                (sms.GetBuffer()[11] == 0x01)&
                (sms.GetBuffer()[20] == 0xda)&
                (sms.GetBuffer()[21] == 0x07)&
                (sms.GetBuffer()[22] == 0x02)&
                (sms.GetBuffer()[23] == 0x00)&
                (sms.GetBuffer()[24] == 0xa4)&
                (sms.GetBuffer()[25] == 0x01))
            {
                // The two matchers differ only in bytes 24 and 25. This one carries one record per
                // packet and keeps the search open. Byte 26 equal to 0x0a means a record follows;
                // any other value ends the search without a message.
                if (sms.GetBuffer()[26] == 0x0a)
                {
                    // A record has now been shown for this search, which changes how a later
                    // closing reply without a record is reported.
                    bFirst = false;
                    // The record begins at offset 29 with the UIN, read as low word then high word
                    // by ReadRDWord.
                    sms.Seek(29, System.IO.SeekOrigin.Begin);

                    res = new ICQ_Search_Result();

                        res.sUserUIN = ReadRDWord(sms).ToString();

                        // Each text field's length word includes its zero terminator, so 1 is
                        // subtracted and the terminator is skipped after reading. Example: length
                        // 4 reads three bytes such as Bob and then skips 0x00; length 1 leaves an
                        // empty string and still skips the terminator.
                        size = (ushort) (bindata.ReadRWord(sms) - 1);
                        res.sNickName = "";
                        if (size != 0)
                            res.sNickName = ReadString(sms, size);

                        sms.Seek(1, System.IO.SeekOrigin.Current);

                        size = (ushort) (bindata.ReadRWord(sms) - 1);
                        res.sFirstName = "";
                        if (size != 0)
                            res.sFirstName = ReadString(sms, size);

                        sms.Seek(1, System.IO.SeekOrigin.Current);

                        size = (ushort) (bindata.ReadRWord(sms) - 1);
                        res.sLastName = "";
                        if (size != 0)
                            res.sLastName = ReadString(sms, size);

                        sms.Seek(1, System.IO.SeekOrigin.Current);

                        size = (ushort) (bindata.ReadRWord(sms) - 1);
                        res.sEMail = "";
                        if (size != 0)
                            res.sEMail = ReadString(sms, size);

                        sms.Seek(1, System.IO.SeekOrigin.Current);

                        // Auth byte values 0 and 1 are replaced by language strings; any other
                        // value stays as its number in text form.
                        res.sAuthFlag = sms.ReadByte().ToString();
                        switch (res.sAuthFlag)
                        {
                            case "0":
                                res.sAuthFlag = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]authflag1");
                                break;
                            case "1":
                                res.sAuthFlag = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]authflag2");
                                break;
                        }
                        // Status is a word; 0, 1 and 2 map to language strings, and other values
                        // stay numeric text, for example 5 stays 5.
                        res.sOnStat = bindata.ReadRWord(sms).ToString();
                        switch (res.sOnStat)
                        {
                            case "0":
                                res.sOnStat = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]status1");
                                break;
                            case "1":
                                res.sOnStat = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]status2");
                                break;
                            case "2":
                                res.sOnStat = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]status3");
                                break;
                        }
                        // Gender values 1 and 2 map to gender2 and gender3, the same strings the
                        // request combo offers at indexes 1 and 2.
                        res.sGender = sms.ReadByte().ToString();
                        switch (res.sGender)
                        {
                            case "0":
                                res.sGender = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender1");
                                break;
                            case "1":
                                res.sGender = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender2");
                                break;
                            case "2":
                                res.sGender = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender3");
                                break;
                        }
                        // Age is the last field read; anything after it in the packet is ignored.
                        res.sAge = bindata.ReadRWord(sms).ToString();

                    // Rewinds the stream, which is the event's own data object and may also be
                    // read by other subscribers.
                    sms.Seek(0, System.IO.SeekOrigin.Begin);

                    SendResults(res);
                }
                else
                {
                    // A reply of this kind without a record ends the search quietly: the flag is
                    // cleared and the handler detached, with no message shown.
                    bInSearch = false;
                    if (cl == null) return;
                    cl.OnIncomingPacket -= new dalreNor.Core.dalreNorEvent(OnIncomingPacket);
                }
            }
            else
            if ((bInSearch)&
                (sms.GetBuffer()[1] == 0x15)&
                (sms.GetBuffer()[2] == 0x00)&
                (sms.GetBuffer()[3] == 0x03)&
                (sms.GetBuffer()[10] == 0x00)&
                (sms.GetBuffer()[11] == 0x01)&
                (sms.GetBuffer()[20] == 0xda)&
                (sms.GetBuffer()[21] == 0x07)&
                (sms.GetBuffer()[22] == 0x02)&
                (sms.GetBuffer()[23] == 0x00)&
                (sms.GetBuffer()[24] == 0xae)&
                (sms.GetBuffer()[25] == 0x01))
            {
                // This reply always ends the search, whatever byte 26 holds, so the handler is
                // detached and the flag cleared before any reporting.
                if (cl == null) return;
                cl.OnIncomingPacket -= new dalreNor.Core.dalreNorEvent(OnIncomingPacket);
                bInSearch = false;

                //
                // Поиск ничего не нашел.
                //
                if ((bFirst)&(sms.GetBuffer()[26] != 0x0a))
                {
                    // Reached only while bFirst is still true, meaning no earlier packet of this
                    // search carried a record.
                    System.Windows.Forms.MessageBox.Show(dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]notfound"));
                    return;
                }

                //
                //  Поиск отменен оператором или произошла ошибка.
                //
                if (sms.GetBuffer()[26] != 0x0a)
                {            
                    // Records were already shown, so a closing reply without one is reported as
                    // cancel or error rather than as not found.
                    System.Windows.Forms.MessageBox.Show(dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]cancelerror"));
                    bFirst = true;
                    return;
                }

                //
                // Последний пакет поиска - содержит последний результат и информацию, что поиск закончен.
                //
                res = new ICQ_Search_Result();
                // With 0x0a the closing packet carries the last record, parsed with the same
                // layout and offsets as the per-record packets.
                sms.Seek(29, System.IO.SeekOrigin.Begin);

                res.sUserUIN = ReadRDWord(sms).ToString();

                size = (ushort) (bindata.ReadRWord(sms) - 1);
                res.sNickName = "";
                if (size != 0)
                    res.sNickName = ReadString(sms, size);

                sms.Seek(1, System.IO.SeekOrigin.Current);

                size = (ushort) (bindata.ReadRWord(sms) - 1);
                res.sFirstName = "";
                if (size != 0)
                    res.sFirstName = ReadString(sms, size);

                sms.Seek(1, System.IO.SeekOrigin.Current);

                size = (ushort) (bindata.ReadRWord(sms) - 1);
                res.sLastName = "";
                if (size != 0)
                    res.sLastName = ReadString(sms, size);

                sms.Seek(1, System.IO.SeekOrigin.Current);

                size = (ushort) (bindata.ReadRWord(sms) - 1);
                res.sEMail = "";
                if (size != 0)
                    res.sEMail = ReadString(sms, size);

                sms.Seek(1, System.IO.SeekOrigin.Current);

                res.sAuthFlag = sms.ReadByte().ToString();
                switch (res.sAuthFlag)
                {
                    case "0":
                        res.sAuthFlag = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]authflag1");
                        break;
                    case "1":
                        res.sAuthFlag = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]authflag2");
                        break;
                }
                res.sOnStat = bindata.ReadRWord(sms).ToString();
                switch (res.sOnStat)
                {
                    case "0":
                        res.sOnStat = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]status1");
                        break;
                    case "1":
                        res.sOnStat = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]status2");
                        break;
                    case "2":
                        res.sOnStat = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]status3");
                        break;
                }
                res.sGender = sms.ReadByte().ToString();
                switch (res.sGender)
                {
                    case "0":
                        res.sGender = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender1");
                        break;
                    case "1":
                        res.sGender = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender2");
                        break;
                    case "2":
                        res.sGender = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender3");
                        break;
                }
                res.sAge = bindata.ReadRWord(sms).ToString();

                sms.Seek(0, System.IO.SeekOrigin.Begin);

                // The last record is posted before the completion message box, so it is already in
                // the results tab when the box appears.
                SendResults(res);

                // Сообщаем об окончании поиска
                System.Windows.Forms.MessageBox.Show(dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]searchcomplete"));
            }
        }

        /// <summary>
        /// Отправка результата поиска в контакт-лист
        /// </summary>
        /// <param name="res">Результат</param>
        private void SendResults(ICQ_Search_Result res)
        {
            // Необхдимо создать вкладку результатов (если еще не был произведен поиск)
            dalreNor.Core.ContactItem result_cnt = (dalreNor.Core.ContactItem) dalreNor.Core.ConfigParser.Instance.cList["1"];
            // The results contact is keyed "1" in cList and created on the first result only.
            // Later results, including those of later searches, reuse it, so everything lands in
            // one results tab.
            if (result_cnt == null)
            {
                result_cnt = new dalreNor.Core.ContactItem();
                result_cnt.uin = "1";
                result_cnt.nickname = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]results_tab");
                result_cnt.pID = "history";
                dalreNor.Core.ConfigParser.Instance.cList.Add("1", result_cnt);
            }

            // Отправляем результат поиска
            dalreNor.Core.dalreNorMessage respkt = new dalreNor.Core.dalreNorMessage();

            // The result is posted as an incoming message from that contact, flagged so it is
            // neither written to history nor sent through a protocol.
            respkt.frommsg = result_cnt;
            respkt.DenyWriteToHistory = true;
            respkt.DenyProtocolSend = true;
            respkt.direction = dalreNor.Core.dalreNorMessageDirection.Incoming;

            // Each line is a bold label, the HTML-encoded value and CRLF. The UIN line is always
            // written; other fields are skipped when empty. Example: UIN 70196 and nickname Bob
            // give two lines.
            respkt.msgtext += "<b>UIN:</b> " + HtmlEncode(res.sUserUIN) + "\r\n";

            if (res.sNickName != string.Empty)
                respkt.msgtext += "<b>Nickname:</b> " + HtmlEncode(res.sNickName) + "\r\n";
            if (res.sFirstName != string.Empty)
                respkt.msgtext += "<b>First:</b> " + HtmlEncode(res.sFirstName) + "\r\n";
            if (res.sLastName != string.Empty)
                respkt.msgtext += "<b>Last:</b> " + HtmlEncode(res.sLastName) + "\r\n";
            if (res.sEMail != string.Empty)
                respkt.msgtext += "<b>E-mail:</b> " + HtmlEncode(res.sEMail) + "\r\n";
            if (res.sAuthFlag != string.Empty)
                respkt.msgtext += "<b>Auth:</b> " + HtmlEncode(res.sAuthFlag) + "\r\n";
            if (res.sOnStat != string.Empty)
                respkt.msgtext += "<b>Status:</b> " + HtmlEncode(res.sOnStat) + "\r\n";
            if (res.sGender != string.Empty)
                respkt.msgtext += "<b>Gender:</b> " + HtmlEncode(res.sGender) + "\r\n";
            if (res.sAge != string.Empty)
                respkt.msgtext += "<b>Age:</b> " + HtmlEncode(res.sAge) + "\r\n";

            dalreNor.Core.Global.NotifyQueue.onReceiveMessage(respkt);
        }

        /// <summary>
        /// Создание вкладки для ввода параметров поиска
        /// </summary>
        private void CreateSetParamsTab()
        {
            // Only one parameters tab is kept: tabs are recognised by the string Tag "Search tab",
            // and an existing one is selected instead of building another.
            dalreNor.Interface.gsForm MainForm = (dalreNor.Interface.gsForm) dalreNor.Core.Global.MainForm;

            for (int i=0; i<MainForm.tabControl.Count; ++i)
            {
                object tag = MainForm.tabControl.GetItem(i).Tag;
                if (tag != null && tag.GetType() == typeof(string))
                {
                    string text = (string) tag;
                    if (text == "Search tab")
                    {
                        if (MainForm.tabControl.SelectedIndex != i)
                            MainForm.tabControl.SelectedIndex = i;
                        return;
                    }
                }
            }

			// The new tab gets the tag that the loop above searches for, so the next call selects
			// this tab instead of creating a duplicate.
			dalreNor.Controls.fenlerenTabItem tabitem = MainForm.tabControl.AddItem(dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]params_tab"), System.Drawing.Color.LightSkyBlue);
            tabitem.Tag = "Search tab";
            
            // controls is emptied because Hashtable.Add throws on a key already present, and any
            // old entries refer to controls of an earlier tab.
            controls.Clear();
            // Heights are doubled in VGA mode, while widths and offsets follow the tab's client
            // width. Example: with a width of 240, half-width labels and boxes are 118 pixels
            // wide, and the right column starts at 122.
            int size    = dalreNor.Core.ConfigParser.Instance.settings_vgamode ? 2 : 1;
            // top grows by the height of each finished row, so rows are stacked in the order they
            // are created.
            int top     = 2;

            System.Windows.Forms.Label lb = new System.Windows.Forms.Label();
            tabitem.tabsheet.Controls.Add(lb);
            lb.Text     = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]nickname");
            lb.Top      = top;
            lb.Left     = 2;
            lb.Width    = 100;
            lb.Height  *= size;

            System.Windows.Forms.TextBox tb = new System.Windows.Forms.TextBox();
            tabitem.tabsheet.Controls.Add(tb);
            controls.Add("nick", tb);
            tb.Top      = top;
            // The nickname box starts 2 pixels after the 100-pixel label and fills the rest of the
            // row.
            tb.Left     = lb.Left+lb.Width+2;
            tb.Width    = tabitem.tabsheet.ClientRectangle.Width-lb.Width-6;
            tb.Height  *= size;

            top        += tb.Height;

            lb = new System.Windows.Forms.Label();
            tabitem.tabsheet.Controls.Add(lb);
            lb.Text     = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]firstname");
            lb.Top      = top;
            lb.Left     = 2;
            lb.Width    = tabitem.tabsheet.ClientRectangle.Width/2-2;
            lb.Height  *= size;
            
            lb = new System.Windows.Forms.Label();
            tabitem.tabsheet.Controls.Add(lb);
            lb.Text     = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]lastname");
            lb.Top      = top;
            lb.Left     = 2+tabitem.tabsheet.ClientRectangle.Width/2;
            lb.Width    = tabitem.tabsheet.ClientRectangle.Width/2-2;
            lb.Height  *= size;

            top        += lb.Height;

            tb = new System.Windows.Forms.TextBox();
            tabitem.tabsheet.Controls.Add(tb);
            controls.Add("firstname", tb);
            tb.Top      = top;
            tb.Left     = 2;
            tb.Width    = tabitem.tabsheet.ClientRectangle.Width/2-2;
            tb.Height  *= size;

            tb = new System.Windows.Forms.TextBox();
            tabitem.tabsheet.Controls.Add(tb);
            controls.Add("lastname", tb);
            tb.Top      = top;
            tb.Left     = tabitem.tabsheet.ClientRectangle.Width/2+2;
            tb.Width    = tabitem.tabsheet.ClientRectangle.Width/2-4;
            tb.Height  *= size;

            top        += tb.Height;

            lb = new System.Windows.Forms.Label();
            tabitem.tabsheet.Controls.Add(lb);
            lb.Text     = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]email");
            lb.Top      = top;
            lb.Left     = 2;
            lb.Width    = tabitem.tabsheet.ClientRectangle.Width/2-2;
            lb.Height  *= size;
            
            lb = new System.Windows.Forms.Label();
            tabitem.tabsheet.Controls.Add(lb);
            lb.Text     = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]city");
            lb.Top      = top;
            lb.Left     = 2+tabitem.tabsheet.ClientRectangle.Width/2;
            lb.Width    = tabitem.tabsheet.ClientRectangle.Width/2-2;
            lb.Height  *= size;

            top        += lb.Height;

            tb = new System.Windows.Forms.TextBox();
            tabitem.tabsheet.Controls.Add(tb);
            controls.Add("email", tb);
            tb.Top      = top;
            tb.Left     = 2;
            tb.Width    = tabitem.tabsheet.ClientRectangle.Width/2-2;
            tb.Height  *= size;

            tb = new System.Windows.Forms.TextBox();
            tabitem.tabsheet.Controls.Add(tb);
            controls.Add("city", tb);
            tb.Top      = top;
            tb.Left     = tabitem.tabsheet.ClientRectangle.Width/2+2;
            tb.Width    = tabitem.tabsheet.ClientRectangle.Width/2-4;
            tb.Height  *= size;

            // The extra 2 pixels leave a small gap before the gender and age row.
            top        += tb.Height+2;

            // This row is split into thirds: gender label, right-aligned age label, age combo.
            // Example: a width of 240 gives w = 80, so the age combo starts at 162 and is 76 wide.
            int w = tabitem.tabsheet.ClientRectangle.Width/3;

            lb = new System.Windows.Forms.Label();
            tabitem.tabsheet.Controls.Add(lb);
            lb.Text     = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender");
            lb.Top      = top;
            lb.Left     = 2;
            lb.Width    = w-2;
            lb.Height  *= size;
            
            lb = new System.Windows.Forms.Label();
            tabitem.tabsheet.Controls.Add(lb);
            lb.TextAlign= System.Drawing.ContentAlignment.TopRight;
            lb.Text     = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]age");
            lb.Top      = top;
            lb.Left     = 2+w;
            lb.Width    = w-2;
            lb.Height  *= size;

            System.Windows.Forms.ComboBox cb = new System.Windows.Forms.ComboBox();
            tabitem.tabsheet.Controls.Add(cb);
            controls.Add("age", cb);
            cb.Top      = top;
            cb.Left     = 2+w*2;
            cb.Width    = w-4;
            cb.Height  *= size;
            // Item order must match the switch in button_StartSearch: index 0 means no age
            // criterion, and indexes 1 to 7 map to the ranges shown.
            cb.Items.Add("");
            cb.Items.Add("13 - 17");
            cb.Items.Add("18 - 22");
            cb.Items.Add("23 - 29");
            cb.Items.Add("30 - 39");
            cb.Items.Add("40 - 49");
            cb.Items.Add("50 - 59");
            cb.Items.Add("60 - ∞");
            cb.SelectedIndex = 0;

            top        += lb.Height;

            cb = new System.Windows.Forms.ComboBox();
            tabitem.tabsheet.Controls.Add(cb);
            controls.Add("gender", cb);
            cb.Top      = top;
            cb.Left     = 2;
            cb.Width    = w-2;
            cb.Height  *= size;
            // The selected index is sent as the gender byte, so the empty entry must stay first to
            // mean not searched.
            cb.Items.Add("");
            cb.Items.Add(dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender2"));
            cb.Items.Add(dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender3"));
            cb.SelectedIndex = 0;

            System.Windows.Forms.CheckBox chb = new System.Windows.Forms.CheckBox();
            tabitem.tabsheet.Controls.Add(chb);
            controls.Add("onlsearch", chb);
            chb.Top     = top;
            chb.Left    = tabitem.tabsheet.ClientRectangle.Width/2-3;
            chb.Width   = tabitem.tabsheet.ClientRectangle.Width/2+1;
            chb.Height *= size;
            chb.Text    = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]onlyonline");

            top        += chb.Height+2;
            // The buttons split the last row in halves; the second button shares the cancel
            // handler with the menu item.
            w = tabitem.tabsheet.ClientRectangle.Width/2;

            System.Windows.Forms.Button bt1 = new System.Windows.Forms.Button();
            tabitem.tabsheet.Controls.Add(bt1);
            bt1.Text    = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]item1");
            bt1.Top     = top;
            bt1.Left    = 2;
            bt1.Width   = w-2;
            bt1.Height *= size;
            bt1.Click += new EventHandler(button_StartSearch);

            System.Windows.Forms.Button bt2 = new System.Windows.Forms.Button();
            tabitem.tabsheet.Controls.Add(bt2);
            bt2.Text    = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.SearchEm]item2");
            bt2.Top     = top;
            bt2.Left    = 2+w;
            bt2.Width   = w-4;
            bt2.Height *= size;
            bt2.Click += new EventHandler(mSearchCancel_Click);

            // The new tab was added last, so selecting Count - 1 brings it to the front.
            MainForm.tabControl.SelectedIndex = MainForm.tabControl.Count-1;
        }

        /// <summary>
        /// Обработчик нажания кнопки "Начать поиск"
        /// </summary>
        private void button_StartSearch(object sender, EventArgs args)
        {
            // Any exception, such as a non-numeric login UIN thrown from StartSearch or a failed
            // cast here, is logged through ConfigParser.ALog and not passed on to the UI.
            try
            {
                ICQ_Search_Params srs = new ICQ_Search_Params();

                // NickName
                System.Windows.Forms.TextBox tb = (System.Windows.Forms.TextBox) controls["nick"];
                // A key missing from controls yields null from the Hashtable, and that field of
                // the structure is then left unset.
                if (tb != null)
                {
                    srs.snickname = tb.Text;
                }

                // FirstName
                tb = (System.Windows.Forms.TextBox) controls["firstname"];
                if (tb != null)
                {
                    srs.sfirstname = tb.Text;
                }

                // LastName
                tb = (System.Windows.Forms.TextBox) controls["lastname"];
                if (tb != null)
                {
                    srs.slastname = tb.Text;
                }

                // EMail
                tb = (System.Windows.Forms.TextBox) controls["email"];
                if (tb != null)
                {
                    srs.semail = tb.Text;
                }

                // City
                tb = (System.Windows.Forms.TextBox) controls["city"];
                if (tb != null)
                {
                    srs.scity = tb.Text;
                }

                // Age
                System.Windows.Forms.ComboBox cb = (System.Windows.Forms.ComboBox) controls["age"];
                if (cb != null)
                {
                    // Index 0 leaves both ages at 0, which StartSearch treats as no age criterion.
                    // Index 7 uses 10000 as the upper bound for the open-ended entry.
                    switch (cb.SelectedIndex)
                    {
                        case 0:
                        {
                            srs.uminage = 0;
                            srs.umaxage = 0;
                            break;
                        }
                        case 1:
                        {
                            srs.uminage = 13;
                            srs.umaxage = 17;
                            break;
                        }
                        case 2:
                        {
                            srs.uminage = 18;
                            srs.umaxage = 22;
                            break;
                        }
                        case 3:
                        {
                            srs.uminage = 23;
                            srs.umaxage = 29;
                            break;
                        }
                        case 4:
                        {
                            srs.uminage = 30;
                            srs.umaxage = 39;
                            break;
                        }
                        case 5:
                        {
                            srs.uminage = 40;
                            srs.umaxage = 49;
                            break;
                        }
                        case 6:
                        {
                            srs.uminage = 50;
                            srs.umaxage = 59;
                            break;
                        }
                        case 7:
                        {
                            srs.uminage = 60;
                            srs.umaxage = 10000;
                            break;
                        }
                    }
                }

                // Gender
                cb = (System.Windows.Forms.ComboBox) controls["gender"];
                if (cb != null)
                {
                    // The combo index goes straight into the byte: 0 for none, 1 and 2 for the two
                    // genders listed.
                    srs.bytegender = (byte) cb.SelectedIndex;
                }

                // OnlySearch
                System.Windows.Forms.CheckBox chb = (System.Windows.Forms.CheckBox) controls["onlsearch"];
                if (chb != null)
                {
                    srs.bonlsearch = chb.Checked;
                }

                // Only nickname, first and last name, e-mail, city, age, gender and the online
                // flag are filled here; the structure's other criteria are left as they are.
                StartSearch(srs);
            }
            catch (Exception e)
            {
                dalreNor.Core.ConfigParser.Instance.ALog(e.Message);
            }
        }        
    }
}
