/*
 * Holds shared core state: a store of images looked up by name, a helper that cuts a strip of
 * square icons into cells, static globals, and a loader that starts plugins from DLLs.
 * GetStatusImageIndex builds image names from a protocol and a status and looks them up in the
 * global ImageStore. The plugin loader takes its paths and its disabled list from
 * ConfigParser.Instance. It keeps every started plugin in _plugins, which StopPlugins later walks.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Collections;
using System.IO;

namespace dalreNor.Core
{
    public class ImageStore
    {
        public ImageStore() {
        }

        public ImageList ImageList
        {
            get { return _imagelist; }
        }

        public int this[string name] {
            get {
                object n = _imagenames[name];
                if (n != null)
                    return (int)n;
                return -1;
            }
        }

        public int AddIcon(string filename, string name) {
            Icon ico = new Icon( System.IO.File.Open(filename, FileMode.Open) );
            return AddIcon(ico, name);
        }

        public int AddIcon(Icon ico, string name) {
            _imagelist.Images.Add(ico);
            return AddName(name);
        }

        public int AddImage(string filename, string name) {
            Bitmap bmp = new Bitmap(filename);
            return AddImage(bmp, name);
        }

        public int AddImage(Bitmap bmp, string name) {
            _imagelist.Images.Add(bmp);
            return AddName(name);
        }

        /// <summary>
        /// Each image is appended before its name is recorded, so the name maps to Count - 1; the
        /// third image added gets index 2. Hashtable.Add throws on a duplicate name, and by then
        /// the image is already in the list without a name.
        /// </summary>
        private int AddName(string name) {
            int index = _imagelist.Images.Count - 1;
            _imagenames.Add(name, index);
            return index;
        }

        private ImageList _imagelist = new ImageList();

        private Hashtable _imagenames = new Hashtable();
    }

    public class fenlerenBitmap
    {
        public fenlerenBitmap()
        {
        }

        public int ImageSize
        {
            get {
                return _ImageSize;
            }
            set {
                this._ImageSize = value;
            }
        }

        private int _ImageSize = 16;    //宽度和高度应是相等的

        /// <summary>
        /// Icons per row, from the strip width: a 64-pixel-wide bitmap with size 16 gives 4. It is
        /// read from ImageData at each use, so ImageData and ImageSize may be set in any order.
        /// </summary>
        private int _image_line_count { get { return this.ImageData.Width/this._ImageSize; } } //每行的个数

        /// <summary>
        /// Cells are numbered row by row. With a 64-pixel-wide strip and size 16 there are 4 per
        /// row, so index 6 gives row 1, column 2 and the rectangle (32, 16, 16, 16). ImageData must
        /// be set, because the per-row count reads its width.
        /// </summary>
        public System.Drawing.Rectangle GetRectByIndex(int index)
        {
            int row = index / this._image_line_count;
            int col = index - row * this._image_line_count;
            return new System.Drawing.Rectangle(this._ImageSize * col, this._ImageSize * row, this._ImageSize, this._ImageSize);
        }

        /// <summary>
        /// Integer division drops partial cells: a 64×40 strip at size 16 has 2 full rows of 4,
        /// giving 8.
        /// </summary>
        public int Count
        {
            get {
                if(ImageData==null)
                    return 0;
                int lines=ImageData.Height/this._ImageSize;
                return lines*this._image_line_count;
            }
        }

        private System.Drawing.Imaging.ImageAttributes trans_attr;

        public System.Drawing.Bitmap ImageData;

        /// <summary>
        /// One cached instance is reused, but its color key is set again on each get, so it follows
        /// any new ImageData. Pixels matching the top-left pixel are drawn transparent. With no
        /// ImageData, a fresh instance with no key is returned and nothing is cached.
        /// </summary>
        public System.Drawing.Imaging.ImageAttributes TransparentAttributes
        {
            get {
                if(ImageData==null)
                    return new ImageAttributes();
                if( this.trans_attr == null ) {
                    this.trans_attr = new ImageAttributes();
                }
                Color trans_color = this.ImageData.GetPixel(0, 0);   //顶点颜色为背景颜色
                this.trans_attr.SetColorKey(trans_color, trans_color);
                return this.trans_attr;
            }
        }
    }

    public class Global
    {
        public static dalreNorNotifyQueue NotifyQueue = new dalreNorNotifyQueue();

        public static dalreNorPluginLoader Plugins = new dalreNorPluginLoader();

        public static ImageStore Images = new ImageStore();

        public static System.Windows.Forms.Form MainForm = null;

        public static System.Windows.Forms.ToolBar MainToolBar = null;

        public static System.Collections.Hashtable ConnectMenu = new System.Collections.Hashtable();

        public static System.Collections.Hashtable InstalledProtocols = new System.Collections.Hashtable();

        public static dalreNorHistoryPlugin HistoryManager = null;

        public Global()
        {
        }

        /// <summary>
        /// Status 2 reads "AWAY" from StatusString, so protocol X looks up "ST_X_AWAY". If that
        /// name is missing it tries defprotocol, and it returns -1 when neither is found. The
        /// status value must lie within StatusString's range.
        /// </summary>
        public static int GetStatusImageIndex(string protocol, string defprotocol, dalreNorProtocolStatus status) {
            string sname = Global.StatusString[(int)status];
            int idx = Global.Images["ST_"+protocol+"_"+sname];
            if (idx == -1) {
                idx = Global.Images["ST_" + defprotocol + "_" + sname];
            }
            return idx;
        }

        /// <summary>
        /// Position i holds the name for the status whose numeric value is i, so this order must
        /// match dalreNorProtocolStatus.
        /// </summary>
        public static string[] StatusString = new string[]{
                                                              "OFFLINE", "ONLINE", "AWAY", "DND", "NA",
                                                              "OCCUPIED", "FREEFORCHAT", "INVISIBLE",
                                                              "EATING", "EVIL", "DEPRESSION", "HOME",
                                                              "WORKING"
        };

        public static string RunningDevice = "PPC";

        public static void InitCore() {
            RunningDevice = "PPC";
        }

        public static dalreNorModuleInfo CurrentResources = null;

        public static dalreNorRegisteredDialogCollection RegisteredDialogs = new dalreNorRegisteredDialogCollection();
    }

    public class dalreNorPluginLoader {
        public dalreNorPluginLoader() {
        }

        /// <summary>
        /// This works in two passes. The first loads each DLL not disabled, together with its
        /// language file. The second creates and starts every type implementing dalreNorPlugin. The
        /// disabled setting is a space-separated list of case-insensitive substrings matched
        /// against the full path, so a token "ab" disables any path containing "ab".
        /// </summary>
        public void LoadPlugins() {
            string[] plgstrs = ConfigParser.Instance.settings_disabledplugins.Split(' ');
            System.Collections.Hashtable dllasms = new System.Collections.Hashtable();
            bool isdisabled = false;
            try {
                string[] dlls = Directory.GetFiles(ConfigParser.Instance.settings_apppath+"Plugins\\", "*.dll");
                if (dlls.Length == 0)
                    return;
                foreach (string filename in dlls) {
                    isdisabled = false;
                    foreach (string plg in plgstrs) {
                        if (plg == String.Empty)
                            continue;
                        if (filename.ToLower().IndexOf(plg.ToLower()) != -1) {
                            isdisabled = true;
                            break;
                        }
                    }
                    if (!isdisabled) {
                        try {
                            System.Reflection.Assembly asm = System.Reflection.Assembly.LoadFrom(filename);
                            ConfigParser.Instance.Log("[plugin] " + filename + " load ok");
                            // The assembly is recorded before its language file loads, so it is
                            // still initialized even if that load throws and "load fail" is
                            // logged.
                            dllasms.Add(filename, asm);
                            // Every ".dll" in the path is replaced, so with the default setting
                            // "Plugins\Foo.dll" becomes "Plugins\Foo.english.lang".
                            ConfigParser.Instance.LoadLangDataFile(new string[] {
                                    filename.Replace(".dll", "."+
                                    ConfigParser.Instance.ReadConfigValue("interface_langfile", "english.lang"))
                            });
                        } catch (Exception ex) {
                            ConfigParser.Instance.ALog("[plugin] " + filename + " load fail :" + ex.Message);
                        }
                    }
                }

                foreach (System.Reflection.Assembly asm in dllasms.Values) {
                    // A failure stops the remaining types of this assembly only. Plugins it has
                    // already started stay in _plugins.
                    try {
                        Type[] types = asm.GetTypes();
                        foreach (Type t in types) {
                            Type[] inters = t.GetInterfaces();
                            foreach (Type inter in inters) {
                                if (inter == typeof(dalreNorPlugin)) {
                                    dalreNorPlugin pg = (dalreNorPlugin)asm.CreateInstance(t.FullName);
                                    // Plugins are keyed by type full name. A duplicate name makes
                                    // Add throw before Start, and the catch below logs it.
                                    _plugins.Add(t.FullName, pg);
                                    pg.Start();
                                }
                            }
                        }
                    } catch (Exception ex) {
                        ConfigParser.Instance.Log("[plugin] init plugin " + asm.FullName + " : " + ex.Message);
                    }
                }
            } catch (Exception ex) {
                ConfigParser.Instance.Log("[plugin load Exception] " + ex.Message);
            }
        }

        /// <summary>
        /// Each Stop failure is swallowed so the rest still stop. The plugins stay in _plugins
        /// afterwards.
        /// </summary>
        public void StopPlugins() {
            System.Collections.IDictionaryEnumerator etr = _plugins.GetEnumerator();
            while (etr.MoveNext()) {
                try {
                    ((dalreNorPlugin)etr.Value).Stop();
                } catch { }
            }
            System.GC.Collect();
        }

        public System.Collections.Hashtable _plugins = new System.Collections.Hashtable();
    }
}
