/*
 * Builds and drives the settings screen: a tab control whose first tab holds a combobox of section
 * names above a shared settings tree. There is one section for the built-in interface options and
 * one for each config plugin that returns a named section. Each section's node collection is
 * stored under its name, and choosing that name in the combobox swaps the collection into the
 * tree. CreateConfig must run first; ShowConfig and HideConfig attach and detach the cached tab
 * control, ReadConfig writes the rows back to ConfigParser and tells plugins and the notify queue
 * to reload, and DestroyConfig tears everything down.
 */
using System;
using System.IO;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using dalreNor.Interface;

namespace dalreNor.CfgView {      
    public class ConfigView {
        public fenlerenTab tabControl;
        public fenlerenViewTreeSettings treeSettings;
        public ComboBox cbSettings;
        fenlerenTabItem ti;
        int top_offset;

        Hashtable controls = new Hashtable();
        /// <summary>
        /// Maps each section name to its node collection. Only AddNewSection fills it; the combobox
        /// handler, ShowConfig and ReadConfig read it.
        /// </summary>
        Hashtable sections = new Hashtable();
        gsForm parent;


        #region Global mechanism
        public ConfigView() {
        }

        public void CreateConfig(gsForm par) {
            int top = 2;
            int height_coef = 1;

            // On VGA screens control heights are doubled, unless the config forces QVGA mode.
            if(ConfigParser.Instance.settings_vgamode & !ConfigParser.Instance.ReadBoolValue("interface_force_qvgamode", false))
                height_coef = 2;

            parent = par; 
            this.tabControl = new fenlerenTab();
            tabControl.TabIcons = parent.tabControl.TabIcons;
            parent.ResizeTabControl(this.tabControl);

            top = 2;
            // The interface tab is added before any plugin runs StartConfig, so it is the first
            // tab.
            ti = tabControl.AddItem(ConfigParser.Instance.GetLangValue("[stab]interface"), System.Drawing.Color.LightGray);


            cbSettings = new ComboBox();
            cbSettings.Top = top;
            cbSettings.Width = ti.tabsheet.ClientRectangle.Width;
            cbSettings.Height = cbSettings.Height * height_coef;
            cbSettings.Left = 0;
            cbSettings.TextChanged += new EventHandler(cbSettings_TextChanged);
            ti.tabsheet.Controls.Add(cbSettings);

            top += cbSettings.Height; 

            // Kept so Resize can rebuild the tree's rectangle below the combobox.
            this.top_offset = top;
            System.Drawing.Rectangle settingsTreeRect = new System.Drawing.Rectangle(0, top, ti.tabsheet.ClientRectangle.Width - 2,
                ti.tabsheet.ClientRectangle.Height - top - 2);
            treeSettings = new fenlerenViewTreeSettings(settingsTreeRect,    16*height_coef);
            treeSettings.Images = parent.treeView.Images;
            ti.tabsheet.Controls.Add(treeSettings);

            AddMainPage();
            // Registers the main page nodes under the "callaNix" name; AddMainPage must run first so
            // GetNodes returns those nodes.
            AddNewSection("callaNix");

            System.Collections.IDictionaryEnumerator IE = Global.Plugins._plugins.GetEnumerator();
            while(IE.MoveNext()){
                Type[] il = IE.Value.GetType().GetInterfaces();
                foreach(Type i in il) {
                    if (i == typeof(dalreNorConfigControlPlugin)) {
                        // Each config plugin builds its own tabs on tabControl and returns a
                        // section for the shared tree. A section with an empty name adds nothing
                        // to the tree.
                        fenlerenViewTreeSettings_Section sect = (IE.Value as dalreNorConfigControlPlugin).StartConfig(tabControl);
                        if(sect.name == string.Empty)
                            continue;
                        // Same sequence as for the main page: new nodes are started, filled with
                        // the section's rows, then registered under the section's name.
                        treeSettings.CreateNewNodes();
                        treeSettings.AddSettingsNode(sect.value);
                        AddNewSection(sect.name);

                    }
                }
            }
            treeSettings.ForceRefreshItems();

            ShowConfig();
        }


        public void Resize() {
            // Needs CreateConfig to have run first, since ti and top_offset come from it.
            System.Drawing.Rectangle settingsTreeRect = new System.Drawing.Rectangle(0, top_offset, ti.tabsheet.ClientRectangle.Width - 2,
            ti.tabsheet.ClientRectangle.Height - top_offset - 2);
            treeSettings.SetSize(settingsTreeRect);
            treeSettings.ForceRefreshItems();
        }

        void cbSettings_TextChanged(object sender, EventArgs e) {
            // Text that names no section, such as a partially typed entry, leaves the tree
            // unchanged.
            fenlerenViewNodeCollection nc = (fenlerenViewNodeCollection)sections[cbSettings.Text];
            if(nc == null)
                return;
            this.treeSettings.SetNodes(nc);
            this.treeSettings.ForceRefreshItems();
            this.treeSettings.Invalidate();
        }

        void AddNewSection(string sect) {
            cbSettings.Items.Add(sect);
            fenlerenViewNodeCollection col = treeSettings.GetNodes();
            // Hashtable.Add throws ArgumentException for a name that is already present, so two
            // sections cannot share a name.
            sections.Add(sect, col);
            // The collection is stored before Text is set, because setting Text raises TextChanged
            // and the handler looks the name up in sections. The last section added is the one
            // shown when CreateConfig finishes.
            cbSettings.Text = sect;
        }

        #endregion

        #region Maintree controls
        /// <summary>
        /// Joins one dot-separated piece of each matching file name in the app folder with "|", in
        /// the order Directory.GetFiles returns them, and substitutes the result for {0} in
        /// dt[index]. With part 0, english.lang and russian.lang give "english|russian". No matches
        /// substitute an empty string; a name with fewer than part+1 pieces throws
        /// IndexOutOfRangeException.
        /// </summary>
        void FillByMask(string[] dt, int index, string mask, int part) {
            string sp = string.Empty;
            string[] mask_list = System.IO.Directory.GetFiles(ConfigParser.Instance.settings_apppath, mask);
            foreach (string file in mask_list) {
                System.IO.FileInfo fi = new System.IO.FileInfo(file);
                if (sp != string.Empty)
                    sp += "|";
                sp += fi.Name.Split('.')[part];
            }
            dt[index] = string.Format(dt[index], sp);
        }

        /// <summary>
        /// Same as above but with whole file names: a "*.wav" mask matching a.wav and b.wav turns a
        /// trailing {0} into "a.wav|b.wav".
        /// </summary>
        void FillByMask(string[] dt, int index, string mask) {
            string sp = string.Empty;
            string[] mask_list = System.IO.Directory.GetFiles(ConfigParser.Instance.settings_apppath, mask);
            foreach (string file in mask_list) {
                System.IO.FileInfo fi = new System.IO.FileInfo(file);
                if (sp != string.Empty)
                    sp += "|";
                sp += fi.Name;
            }
            dt[index] = string.Format(dt[index], sp);
        }

        void AddMainPage() {
            string mainsect = ConfigParser.Instance.GetLangValue("[s]mainsect");
            string dialogsect = ConfigParser.Instance.GetLangValue("[s]dialogsect");
            string notifysoundsect = ConfigParser.Instance.GetLangValue("[s]notifysect");

            // name | {value_to_save} | header | controltype_num | [btn_args] | [btn_args]

            string[] ctlst = new string[29];
            ctlst[0] = mainsect + "|interface_view_pck_stat|[s]viewstat|10|1|True";
            ctlst[1] = mainsect + "|interface_showtime_in_log|[s]showtimeinlog|10|1|True";
            ctlst[2] = mainsect + "|interface_disablegroups|[s]disablegroups|10|1|False";
            ctlst[3] = mainsect + "|interface_logname|[s]logname|30|2|You";
            ctlst[4] = mainsect + "|interface_hide_empty_groups|[s]hideemptygroups|10|1|True";
            ctlst[5] = mainsect + "|interface_columnscount|[s]columncount|10|3|2|1|2";
            ctlst[6] = mainsect + "|interface_langfile|[s]langfile|30|3|english.lang|{0}";
            ctlst[7] = mainsect + "|interface_cl_filter|[s]show_cl_filter|10|1|True";
            ctlst[8] = mainsect + "|interface_hideoffline|[s]hideoffline|10|1|False";

            ctlst[9] = dialogsect + "|interface_always_show_inputbox|[s]alwaysshowinputbox|10|1|False";
            ctlst[10] = dialogsect + "|interface_show_sendbutton|[s]showsendbutton|10|1|True";
            ctlst[11] = dialogsect + "|interface_send_by_enter|[s]usedenter|10|1|True";
            ctlst[12] = dialogsect + "|interface_use_d_enter|[s]use_double_enter|10|1|False";
            ctlst[13] = dialogsect + "|interface_msgfontsize|[s]msgfontsize|10|2|8";
            ctlst[14] = dialogsect + "|interface_textboxheight|[s]textboxheight|10|2|32";
            ctlst[15] = dialogsect + "|interface_showtime|[s]showtime|10|1|True";
            ctlst[16] = dialogsect + "|interface_scrollbarwidth|[s]scrollbarwidth|10|2|-1";
            ctlst[17] = dialogsect + "|interface_viewstyle_current|[s]viewstyle|30|3|default|{0}";
            ctlst[18] = dialogsect + "|interface_hide_protocols_in_dialog_mode|[s]hideprotbutton|10|1|False";

            ctlst[19] = notifysoundsect + "|interface_disableallnotify|[s]disableallnotify|10|1|False";
            ctlst[20] = notifysoundsect + "|interface_enablestatusnotify|[s]enablestatusnotify|10|1|False";
            ctlst[21] = notifysoundsect + "|interface_onlyactivesnotify|[s]onlyactivesnotify|10|1|False";
            ctlst[22] = notifysoundsect + "|interface_playsound|[s]playsound|10|1|True";
            ctlst[23] = notifysoundsect + "|interface_sounds_incoming|[s]playsound_incoming|30|3||{0}";
            ctlst[24] = notifysoundsect + "|interface_playsound_gotonline|[s]playsound_gotonline|10|1|False";
            ctlst[25] = notifysoundsect + "|interface_sounds_gotonline|[s]playsound_gotonline_file|30|3||{0}";
            ctlst[26] = notifysoundsect + "|interface_show_xstatus|[s]show_xstatus_ico|10|1|True";
            ctlst[27] = notifysoundsect + "|interface_show_clientico|[s]showclientico|10|1|True";

            // This last entry is built by ConstructCItem, with its value read from the config when
            // the page is built.
            ctlst[28] = ConfigParser.Instance.ConstructCItem(dialogsect, "interface_animate_smileys", "interface_animate_smileys", 10, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.Checkbox, ConfigParser.Instance.ReadConfigValue("interface_animate_smileys", "True"));

            // Only the entries ending in {0} take lists: entry 6 gets the .lang files, entries 23
            // and 25 the .wav files, and entry 17 the registered dialog names below.
            FillByMask(ctlst, 6, "*.lang");
            FillByMask(ctlst, 23, "*.wav");
            FillByMask(ctlst, 25, "*.wav");
            System.Collections.IDictionaryEnumerator ide = Global.RegisteredDialogs.Values.GetEnumerator();
            string plugs = string.Empty;
            // The dialog names are the enumerated keys joined with "|", in the order the
            // enumerator yields them.
            while (ide.MoveNext()) {
                if (plugs != string.Empty)
                    plugs += "|";
                plugs += (string)ide.Key;

            }
            ctlst[17] = string.Format(ctlst[17], plugs);
            plugs = string.Empty;

            this.treeSettings.AddSettingsNode(ctlst);
        }
        #endregion

        public void ShowConfig() {
            // A cached view is shown again, so the rows that name a setting take the config's current
            // values: the menus (hide offline, notifications) may have changed them, and OK writes
            // every row back.
            foreach(fenlerenViewNodeCollection nc in sections.Values) {
                for(int i=0; i < nc.Values.Count;i++) {
                    // Rows without settings data, and rows whose key field value[1] is empty, are
                    // left alone. ReadConfig uses the same value[1] as the config key.
                    fenlerenViewTreeSettingsData tt = nc.Values[i].Tag as fenlerenViewTreeSettingsData;
                    if (tt == null || tt.value[1] == "")
                        continue;
                    tt.selected_value = ConfigParser.Instance.ReadConfigValue(tt.value[1], tt.selected_value);
                    tt.visible_value = null;
                }
            }
            treeSettings.ForceRefreshItems();
            // The tab control is kept between shows; only its link to the parent is added and
            // removed.
            parent.Controls.Add(tabControl);
            // Focuses control 0 of the selected tab's sheet. On the interface tab this is
            // cbSettings, the first control added there.
            this.tabControl.Selected.tabsheet.Controls[0].Focus();
        }

        public void HideConfig()  {
            parent.Controls.Remove(tabControl);
        }

        public void ReadConfig() {
            // The tree's ReadSettings runs before the loop, and the loop then copies the rows of
            // every section, not only the one on screen.
            treeSettings.ReadSettings();
            int i;

            foreach(fenlerenViewNodeCollection nc in sections.Values) {
                for(i=0; i < nc.Values.Count;i++) {
                    fenlerenViewTreeNode nod = nc.Values[i];
                    // Group rows and label rows carry no setting. Every other row's selected_value
                    // is stored under its key value[1].
                    if (nod.IsGroup)
                        continue;
                    fenlerenViewTreeSettingsData tt = (fenlerenViewTreeSettingsData)nod.Tag;
                    if (tt.ControlStyle == fenlerenViewControlTypes.Label)
                            continue;
                    ConfigParser.Instance[tt.value[1]] = tt.selected_value;
                }
            }

            System.Collections.IDictionaryEnumerator IE = Global.Plugins._plugins.GetEnumerator();
            while(IE.MoveNext()){
                Type[] il = IE.Value.GetType().GetInterfaces();
                foreach(Type i1 in il) {
                    if (i1 == typeof(dalreNorConfigControlPlugin)) {
                        // Each plugin's ReadConfig is guarded: an exception is logged with its
                        // stack trace, and the remaining plugins still run.
                        try {
                            (IE.Value as dalreNorConfigControlPlugin).ReadConfig();
                        }
                        catch(Exception e) {
                            ConfigParser.Instance.Log("exception "+e.Message+" on ReadConfig."+(IE.Value as dalreNorPlugin).Name());
                            ConfigParser.Instance.Log(e.StackTrace);
                        }
                    }
                }
            }
            // Runs only after all values and plugins have been updated.
            Global.NotifyQueue.onReloadConfig(null);
        }

        public void DestroyConfig() {
            parent.Controls.Remove(tabControl);            
            for (int i = 0; i < tabControl.Count; i++) {
                // Any tab whose Tag is set is treated as a config plugin and asked to CloseConfig
                // before its sheet's controls are detached.
                Object configPlugin = tabControl.GetItem(i).Tag;
                if (configPlugin != null)
                    (configPlugin as dalreNorConfigControlPlugin).CloseConfig();
                // Walks backwards by index, since removing from a collection being enumerated may
                // skip items or throw.
                for (int j = tabControl.GetItem(i).tabsheet.Controls.Count - 1; j >= 0; j--) {
                    Control control = tabControl.GetItem(i).tabsheet.Controls[j];
                    tabControl.GetItem(i).tabsheet.Controls.Remove(control);
                    control.Parent = null;
                }
            }

            // The tab control is disposed here and not recreated, so the view must be built again
            // with CreateConfig before it can be shown.
            tabControl.Dispose();
            System.GC.Collect();
        }
    }
}
