	/*
	 * Holds the application's settings in one lazily created shared instance. The settings are
	 * public fields marked gsIncludeInConfig plus a table of "plugins_"-prefixed string values,
	 * and both are written to and read back from a UTF-16 "name=value" file in the application
	 * directory. On first access the instance loads that file, or creates it with culture-based
	 * defaults on first run. It then loads the interface language table and smiley images and
	 * reads the device time zone. Values whose key contains "userpass" or "password" are stored
	 * encrypted with a Rijndael key derived from the MD5 hash of the device ID. Log lines are
	 * appended to a text file under the same static lock that guards instance creation.
	 */
	using System;
	using System.IO;
	using System.Security.Cryptography;
	using System.Text;
	using System.Collections;
	using System.Windows.Forms;
	using System.Globalization;
	using System.Reflection;
	using System.Drawing;
	using OpenNETCF.Net;
	using OpenNETCF.Win32;
	using dalreNor.Plugins;
	using dalreNor.Controls.fenlerenView;
	using dalreNor.Controls;
	using System.Runtime.InteropServices;

	namespace dalreNor.Core
	{
		/// <summary>
		/// Parses configuration
		/// </summary>
        public class ConfigParser
        {
            #region PocketPC
            /// <summary>
            /// Calls into the Windows CE kernel and is reached only through the KernelIoControl
            /// wrapper, which skips the call on a PC.
            /// </summary>
            [DllImport("coredll.dll", EntryPoint = "KernelIoControl", SetLastError = true)]
            extern static private bool PPC_KernelIoControl(int dwIoControlCode, IntPtr lpInBuf, int nInBufSize, byte[] lpOutBuf, int nOutBufSize, ref int lpBytesReturned);
            static int METHOD_BUFFERED = 0;
            static int FILE_ANY_ACCESS = 0;
            static int FILE_DEVICE_HAL = 0x00000101;
            /// <summary>
            /// Built like the Windows CTL_CODE macro: device type in the high word, access at bit
            /// 14, function 21 shifted left by 2, and the method in the low bits, giving
            /// 0x01010054.
            /// </summary>
            static int IOCTL_HAL_GET_DEVICEID = (((FILE_DEVICE_HAL) << 16) | ((FILE_ANY_ACCESS) << 14) | ((21) << 2) | (METHOD_BUFFERED));
            static int IOCTL_GET_OEM_HW_INFO = 0x01012A14;
            #endregion

            #region Singleton realization
            /// <summary>
            /// Shared by instance creation and ALog, so log writes wait while the instance is being
            /// created and loaded.
            /// </summary>
            static object lockFlag = new object();
            static ConfigParser instance;
        
            public static ConfigParser Instance
            {
                get
                {
                    // Construction, Load and the time-zone read all run inside the lock, so a
                    // second thread calling Instance meanwhile waits and then receives a fully
                    // loaded object.
                    lock (ConfigParser.lockFlag)
                    {
                        if (ConfigParser.instance == null)
                        {
                            ConfigParser.instance = new ConfigParser();
                            ConfigParser.instance.Load();
                            ConfigParser.instance.GetDeviceTimeZone();
                        }
                    }
                    return ConfigParser.instance;
                }
            }
            
            #endregion
            
            /// <summary>
            /// Config name
            /// </summary>
            string cfgName = "callaNix.config";
            
            #region Application settings
            // application related settings
            public string settings_apppath = "";
            #endregion

            // logging settings
            #region Logging settings
            [gsConfigDisplayName("[s]logpackets")]
            [gsIncludeInConfig]
            public bool settings_WriteDebugLog;
            [gsConfigDisplayName("[s]logpath")]
            [gsIncludeInConfig]
            public string settings_LogPath = "";
            [gsConfigDisplayName("[s]historypath")]
            [gsIncludeInConfig]
            public string settings_HistoryPath = "History";
            [gsIncludeInConfig]
            public string settings_contactsdb = "";
            #endregion

            // encoding settings
            #region Encoding settings
            public int settings_GMTOffset = 2;
            /// <summary>
            /// Encodes log output. On first run it is taken from the system default encoding, and
            /// it is replaced whenever the language file defines a codepage.
            /// </summary>
            [gsIncludeInConfig]
            public int settings_codepage = 1251;
            #endregion

            #region Interface settings
            [gsConfigDisplayName("[s]imagespath")]
            [gsIncludeInConfig]
            public string settings_ImagesPath = "Icons";
            [gsIncludeInConfig]
            [gsConfigDisplayName("[s]useimagesintabcaption")]
            public bool settings_useimagesintabcaption = true;
            /// <summary>
            /// Not saved; it is recomputed on every Load from the screen width and the
            /// interface_force_qvgamode setting.
            /// </summary>
            public bool settings_vgamode = false;
			[gsConfigDisplayName("[s]switchtoinc")]
            [gsIncludeInConfig]
			public bool settings_SwitchToIncMsg = false;
			[gsIncludeInConfig]
            public string splash_images_format = "gif";
			[gsIncludeInConfig]
            public bool splash_manual_layout = false;
			[gsIncludeInConfig]
			public int splash_images_count = 0;
			[gsIncludeInConfig]
            public string splash_mode_qvga_portrait = "";
			[gsIncludeInConfig]
            public string splash_mode_vga_portrait = "";
			[gsIncludeInConfig]
            public string splash_mode_qvga_landscape = "";
			[gsIncludeInConfig]
            public string splash_mode_vga_landscape = "";
            /// <summary>
            /// Space-separated pairs of a smiley text and a number. Several texts can share a
            /// number, for example ":)" and ":-)" both map to 0.
            /// </summary>
            [gsIncludeInConfig]
            public string settings_smileys = ":) 0 :-) 0 =) 0 :+)) 0 :( 1 :-( 1 ;-) 2 ;) 2 ;+) 2 ;+)) 2 :-P 3 :-p 3 *JOKINGLY* 4 :'( 5 :'-( 5 *KISSED* 6 :-* 7 :-[ 8 O:-) 9 O:) 9 :-X 10 :-x 10 :-\\ 11 :-/ 11 :/ 11 :\\ 11 >:o 12 :-D 13 :D 13 :-)) 13 :)) 13 :-$ 14 =-O 15 =O 15 :-O 15 :-o 15 :-0 15 8-) 16 8) 16 [:-} 17 *TIRED* 18 :-! 19 *STOP* 20 *KISSING* 21 ]:-> 22 @}->-- 23 @= 24 *DRINK* 26 *IN_LOVE* 27 *THUMBS_UP* 25";
            [gsIncludeInConfig]
            public bool settings_smileys_enabled = true;
            /// <summary>
            /// Space-separated plugin assembly file names.
            /// </summary>
            [gsIncludeInConfig]
            public string settings_disabledplugins = "dalreNor.Plugins.ScreenOff.dll dalreNor.Plugins.KeepAlive.dll dalreNor.Plugins.OnlyCLMessages.dll dalreNor.Plugins.Vibrate.dll dalreNor.Plugins.OffMess.dll";
            #endregion

			#region GUI related colors
			public Color incomingColor = Color.PaleGreen;
			public Color outgoingColor = Color.MistyRose;
			public Color[] status_colors = new Color[7]{
													   Color.LightPink,
													   Color.LightGreen,
													   Color.MistyRose,
													   Color.LightGray,
													   Color.LightGray,
													   Color.Pink,
													   Color.Gainsboro
												   };
			#endregion

            #region Other variables
            
            public ushort settings_autostatus_set = 1;
            
            /// <summary>
            /// Device id
            /// </summary>
            private string DeviceID = "";
            /// <summary>
            /// Language data hashtable
            /// </summary>
            private Hashtable lang_data = new Hashtable();
            /// <summary>
            /// Plugins settings hashtable
            /// </summary>
            private Hashtable plugin_settings = new Hashtable();
            public Hashtable oList;
            /// <summary>
            /// Searched by FindContact, which scans the values and ignores the keys.
            /// </summary>
            public Hashtable cList = new Hashtable();
            public ulong settings_max_contact_id;
            public fenlerenAnimationCollection animated_smileys = new fenlerenAnimationCollection();
            /// <summary>
            /// Smileys bitmap
            /// </summary>
            public Bitmap smileys = null;
            #endregion
            
            /// <summary>
            /// First run flag
            /// </summary>
            public bool isFirstRun = true;
            /// <summary>
            /// Set after a language file has been read to its end.
            /// </summary>
            public bool LangLoad = false;
            public bool last_hide_offline = false;
            public int settings_last_pck_counter;
            public int settings_last_pck_downtime;

            object LogLockObject = new object();

			/// <summary>
			/// The application directory comes from the executing assembly's location and is given
			/// a trailing backslash, because every file path is built by plain concatenation onto
			/// it.
			/// </summary>
			public ConfigParser()
			{
				settings_apppath = Path.GetDirectoryName(
					Assembly.GetExecutingAssembly().Location);
				settings_apppath += "\\";
				settings_LogPath = settings_apppath;
				// The device ID is hashed with MD5 into the base of the password key, so an
				// encrypted password needs the same device ID to be decrypted.
				string id = ConfigParser.GetDeviceID();
				if (id == String.Empty)
					id = "dalreNor Config";
				MD5 md5 = MD5.Create();
				byte[] _key = ASCIIEncoding.ASCII.GetBytes(id);
				this.md5ForCrypt = md5.ComputeHash(_key, 0, _key.Length);
			}
			/// <summary>
			/// Saves the settings when the instance is finalized.
			/// </summary>
			~ConfigParser()
			{
				Save();
			}

            #region Serialization / Indexers

            /// <summary>
            /// Gives plugins string settings stored under "plugins_" + key. Keys containing
            /// "userpass" or "password", in any letter case, are encrypted on write and decrypted
            /// on read, so plugin_settings always holds the stored form that goes into the file. A
            /// missing key returns null.
            /// </summary>
            public string this[string key]
			{
				get
				{
					bool isEncrypt = ((key.ToLower().IndexOf("userpass") != -1) 
						|| (key.ToLower().IndexOf("password") != -1));
					string ret = plugin_settings["plugins_" + key] as string;
					if (ret != null)
						if (isEncrypt) return DecryptFromConfig(ret);
						else return ret;
					else
						return ret;
				}
				set
				{
					bool isEncrypt = ((key.ToLower().IndexOf("userpass") != -1) 
						|| (key.ToLower().IndexOf("password") != -1));
							// Removing before Add lets an existing key be overwritten without
							// Hashtable.Add throwing.
							if (plugin_settings["plugins_" + key] != null)
						plugin_settings.Remove("plugins_" + key);
					if (isEncrypt)
						plugin_settings.Add("plugins_" + key, EncryptForConfig(value));
					else
						plugin_settings.Add("plugins_" + key, value);
				}
			}

            /// <summary>
            /// A missing value is replaced by defvalue and also stored, so the next Save writes the
            /// default into the file.
            /// </summary>
            public string ReadConfigValue(string vname, string defvalue)
            {
                string s = this[vname];
                if (s == null)
				{
                    s = defvalue;
					this[vname] = defvalue;
				}
                return s;
            }

            /// <summary>
            /// Uses Int32.Parse, so a stored value that is not a whole number throws
            /// FormatException instead of falling back to the default.
            /// </summary>
            public int ReadIntValue(string vname, int defvalue)
            {
                return Int32.Parse(ReadConfigValue(vname, defvalue.ToString()));
            }
            public bool ReadBoolValue(string vname, bool defvalue)
            {
                return Boolean.Parse(ReadConfigValue(vname, defvalue.ToString()));
            }
            public Color ReadColorValue(string vname, Color defvalue)
            {
                // The default is converted with Utils.ColorToString, so a missing value is stored
                // in the same text form that ColorFromString reads back.
                string color = ReadConfigValue(vname, Utils.ColorToString(defvalue));
				return Utils.ColorFromString(color);
            }

            public string ConstructCItem(string sectname, string varname, 
                string caption, int percentage, fenlerenViewControlTypes ctype, string defvalue)
            {
                // Joins the parts with '|' in a fixed order, with the control type as its integer
                // value. For example, ("net", "port", "Port", 50, a type whose value is 2, "5190")
                // gives "net|port|Port|50|2|5190".
                return sectname + "|" + varname + "|" + caption + "|" + 
                    percentage.ToString() + "|" + ((int)ctype).ToString()
                     + "|" + defvalue;
            }

            /// <summary>
            /// Scans every contact; both uin and pID must match exactly, and null is returned when
            /// none does.
            /// </summary>
            public ContactItem FindContact(string id, string pID)
            {
                foreach (ContactItem ci in cList.Values)
                {
                    if (ci.uin == id && ci.pID == pID)
                        return ci;
                }
                return null;
            }
            #endregion

			#region CryptoLogic functions
			/// <summary>
			/// Replaced in the constructor by the MD5 hash of the device ID. Both crypto methods
			/// work on a copy, so the stored hash stays the same between calls.
			/// </summary>
			byte[] md5ForCrypt = new byte[16];
			/// <summary>
			/// Encodes the text as UTF-16, encrypts it with 128-bit Rijndael and returns Base64. An
			/// empty input is returned as is, and any failure during encryption yields an empty
			/// string.
			/// </summary>
			public string EncryptForConfig(string strOpenPass)
			{
				if (strOpenPass == String.Empty)
					return strOpenPass;
				// The key is the hashed device ID with every byte XORed by a fixed constant.
				// DecryptFromConfig derives it the same way, which is what lets the two methods
				// round-trip.
				byte[] rgbKey = (byte[])md5ForCrypt.Clone();
				for (int i = 0; i < 16; i++)
					rgbKey[i] ^= 84;
				try
				{
					Rijndael rij = Rijndael.Create();
					rij.KeySize = 128;
					rij.BlockSize = 128;
					rij.Key = rgbKey;
					// This key and IV setup must stay identical to the one in DecryptFromConfig,
					// whose decryptor is built from the same rij.Key and rij.IV values.
					rij.IV = new byte[] { 106, 128, 254, 248, 104, 72, 68, 99, 
										  154, 21, 41, 43, 2, 187, 92, 145 };
					for (int i = 0; i < 16; i++)
						rij.IV[i] ^= 87;
					
					MemoryStream mStream = new MemoryStream();
					if (strOpenPass == "")
						return String.Empty;
					string strToCrypt = strOpenPass;
					CryptoStream cStream = new CryptoStream(mStream, rij.CreateEncryptor(rij.Key, rij.IV), CryptoStreamMode.Write);
					try
					{
						byte[] toEncrypt = new UnicodeEncoding().GetBytes(strToCrypt);
						cStream.Write(toEncrypt, 0, toEncrypt.Length);
						// FlushFinalBlock writes the padded last block; without it the output
						// would lack that block and would not decrypt.
						cStream.FlushFinalBlock();
						mStream.Position = 0;
						byte[] returnBytes = mStream.ToArray();
						return Convert.ToBase64String(returnBytes, 0, returnBytes.Length);
					}
					catch(Exception)
					{
						return String.Empty;
					}
					finally
					{
						cStream.Close();
						mStream.Close();
					}
				}
				catch(CryptographicException)
				{
					return String.Empty;
				}
			}

			/// <summary>
			/// Reverses EncryptForConfig: the Base64 text is decoded, decrypted with the same
			/// derived key and IV, and read back as UTF-16. Any failure, such as input that is not
			/// Base64, returns the input unchanged, so a value that cannot be decrypted is passed
			/// through as stored.
			/// </summary>
			public string DecryptFromConfig(string strEncryptedPass)
			{
				if (strEncryptedPass == String.Empty) 
					return strEncryptedPass;
				byte[] rgbKey = (byte[])md5ForCrypt.Clone();
				for (int i = 0; i < 16; i++)
					rgbKey[i] ^= 84;

				try
				{
					Rijndael rij = Rijndael.Create();
					rij.KeySize = 128;
					rij.BlockSize = 128;
					rij.Key = rgbKey;
					rij.IV = new byte[] { 106, 128, 254, 248, 104, 72, 68, 99, 
										  154, 21, 41, 43, 2, 187, 92, 145 };
					for (int i = 0; i < 16; i++)
						rij.IV[i] ^= 87;
					if (strEncryptedPass == "")
						return String.Empty;
					MemoryStream mStream = new MemoryStream(Convert.FromBase64String(strEncryptedPass));
					CryptoStream cStream = new CryptoStream(mStream, rij.CreateDecryptor(), CryptoStreamMode.Read);
					StreamReader srDecrypted;
					try
					{
						srDecrypted = new StreamReader(cStream, new UnicodeEncoding());
						return srDecrypted.ReadToEnd();
					}
					catch(Exception)
					{
						return strEncryptedPass;
					}
					finally
					{
						cStream.Close();
						mStream.Close();
					}
				}
				catch(Exception)
				{
					return strEncryptedPass;
				}
			}
			#endregion

            #region Configfile operations (save, restore, etc)
            void SetField(string fName, string Value)
            {
                // Names starting with "plugins_" go straight into plugin_settings in their stored,
                // possibly encrypted form. Any other name is matched by reflection against all
                // public fields, including ones not marked gsIncludeInConfig.
                if (fName.IndexOf("plugins_") == 0)
                {
                    if (plugin_settings[fName] != null)
                        plugin_settings.Remove(fName);
                    plugin_settings.Add(fName, Value);
                    return;
                }
                FieldInfo[] pInfo = GetType().GetFields();
                foreach (FieldInfo fi in pInfo)
                {
                    if (fi.Name == fName)
                    {
                        // Only bool, string, int and ushort fields are set. A bool accepts only
                        // the exact text "True" or "False" that Save writes and keeps its value
                        // otherwise. A name that matches no field is ignored, while a number
                        // Convert cannot parse throws out to Load.
                        if (fi.FieldType == typeof(bool))
                        {
                            if (Value == "True")
                                fi.SetValue(this, true);
                            if (Value == "False")
                                fi.SetValue(this, false);
                        }
                        if (fi.FieldType == typeof(string))
                            fi.SetValue(this, Value);
                        if (fi.FieldType == typeof(int))
                            fi.SetValue(this, Convert.ToInt32(Value));
                        if (fi.FieldType == typeof(ushort))
                            fi.SetValue(this, Convert.ToUInt16(Value));
                        break;
                    }
                }
            }
           
            /// <summary>
            ///     Saves settings in config db
            /// </summary>
            public void Save()
            {
                // Builds one "name=value" line ending in CR LF for each public field marked
                // gsIncludeInConfig, followed by every plugin setting in its stored form. Load
                // rejoins everything after the first '=', so values may themselves contain '='.
                string content = "";
                // saving all values
                FieldInfo[] pInfo = GetType().GetFields();
                foreach (FieldInfo fi in pInfo)
                {
                    if (fi.IsDefined(typeof(gsIncludeInConfig), true))
                    {
                        string FValue = fi.GetValue(this).ToString();
                        content += (fi.Name + "=" + FValue + "\r\n");
                    }
                }
                foreach (DictionaryEntry de in this.plugin_settings)
                {
                    content += ((string)de.Key + "=" 
                        + (string)de.Value + "\r\n");
                }
                if (content == String.Empty)
                    return;
				// FileMode.Create truncates an existing file, so the whole configuration is
				// rewritten on each save.
				FileStream ofs = new FileStream(settings_apppath + cfgName, FileMode.Create, FileAccess.Write);
				// The leading space reserves the first two bytes of the UTF-16 output. They are
				// then overwritten with FF FE, the little-endian byte-order mark, so the space
				// never reaches the file.
				content = " " + content;
				byte[] data = Encoding.Unicode.GetBytes(content);
				data[0] = 0xff; data[1] = 0xfe;
				try
				{
					ofs.Write(data, 0, data.Length);
				}
				finally
				{
					ofs.Close();
				}
            }

            /// <summary>
            /// Config loading
            /// </summary>
            public void Load()
            {
                // VGA mode is chosen when the working area is wider than 320 pixels;
                // interface_force_qvgamode can turn it off again later in Load.
                if (Screen.PrimaryScreen.WorkingArea.Width > 320)
                    this.settings_vgamode = true;
                // configfile doesnt exists, just create new
                if (!File.Exists(settings_apppath + cfgName))
                {
                    // On first run the defaults are stored through the indexer and saved at once,
                    // so later starts take the file-reading branch.
                    if (Global.RunningDevice == "PC")
                    {
                        this["interface_interfacelibrary"] = "dalreNor.Interface.CENET.dll";
                    }
                    // Encoding.GetEncoding(0) gives the system default ANSI encoding; codepage 866
                    // is replaced by 1251.
                    settings_codepage = Encoding.GetEncoding(0).CodePage;
                    if (settings_codepage == 866)
                        settings_codepage = 1251;
					// Picks the language file from the culture's LCID. 1049 maps to russian.lang,
					// 1026 to bulgarian.lang and five listed LCIDs to german.lang; any other LCID
					// gets english.lang.
					switch (CultureInfo.CurrentCulture.LCID)
					{
						case 1049:
							this["interface_langfile"] = "russian.lang";
							break;
						case 1026:
							this["interface_langfile"] = "bulgarian.lang";
							break;
						case 3079:
							this["interface_langfile"] = "german.lang";
							break;
						case 1031:
							this["interface_langfile"] = "german.lang";
							break;
						case 5127:
							this["interface_langfile"] = "german.lang";
							break;
						case 4103:
							this["interface_langfile"] = "german.lang";
							break;
						case 2055:
							this["interface_langfile"] = "german.lang";
							break;
						default:
							this["interface_langfile"] = "english.lang";
							break;
					}
					this.Save();
					this.LoadLangDataFile();
                }
                else
                {
                    // just loading configfile data
                    isFirstRun = false;
                    string line = null;
                    StreamReader sr;
                    // If the file cannot be opened, Load returns here and skips the language
                    // table, smileys and after-load notification.
                    try
                    {
                        // main settings
                        sr = new StreamReader(settings_apppath + cfgName, Encoding.Unicode);
                        line = sr.ReadLine();
                    }
                    catch
                    {
                        return;
                    }
                    string[] set = null;
                    while (line != null)
                    {
                        line = line.Trim();
                        if (line != String.Empty)
                        {
                            set = line.Split(new char[] { '=' });
                            // Splitting on every '=' and joining the pieces after the first keeps
                            // values that contain '='. For example, "plugins_a=x=y" gives the name
                            // "plugins_a" and the value "x=y".
                            if (set.Length > 2)
                            {
                                for (int i = 2; i < set.Length; i++)
                                {
                                    set[1] = set[1] + "=" + set[i];
                                }
                            }
                            this.SetField(set[0],set[1]);
                        }
                        line = sr.ReadLine();
                    }
                    sr.Close();
                    this.LoadLangDataFile();
                }
                // ReadBoolValue also stores false for interface_force_qvgamode when it is absent.
                if (this.ReadBoolValue("interface_force_qvgamode", false))
                    this.settings_vgamode = false;
                // GetLangValue returns its key when the entry is missing, so comparing with
                // "codepage" tests whether the language file defines one.
                string langCodepage = GetLangValue("codepage");
                if (langCodepage != "codepage")
                    settings_codepage = Convert.ToInt32(langCodepage);
                string smileysFile = "smileys.png";
                if (settings_vgamode)
                    smileysFile = "smileys_vga.png";
                Assembly asm = Assembly.GetExecutingAssembly();
                // The smileys come from an embedded resource named with the "callaNix." prefix, and
                // the VGA variant is used in VGA mode.
                smileys = new Bitmap(asm.GetManifestResourceStream("callaNix." + smileysFile));
                animated_smileys.LoadConfig(settings_apppath + "animated.config");
                // Listeners are notified only after the settings, language data and smileys are
                // all in place.
                Global.NotifyQueue.onAfterLoadConfig(null);
            }
            #endregion

            #region Lang file operations

            /// <summary>
            /// A missing key returns the key itself, so untranslated text shows its key instead of
            /// null.
            /// </summary>
            public string GetLangValue(string Key)
            {
                string sRet = (string)lang_data[Key];
                if (sRet == null)
                    sRet = Key;
                return sRet;
            }
			
            /// <summary>
            /// With a file name, that file's entries are merged into the current table; without
            /// one, the configured language file replaces the table. Only the text before the first
            /// '=' and the text between the first and second '=' are kept, as key and value. Lines
            /// with no '=' or with a key already present throw inside the try and are skipped, so
            /// the first definition of a key wins.
            /// </summary>
            public void LoadLangDataFile(params string[] filename)
            {
                bool doclear = true;
                StreamReader sr;
                string line = null;
                if (filename.Length != 0)
                {
                    try
                    {
                        sr = new StreamReader(filename[0], 
                            Encoding.Unicode);
                        line = sr.ReadLine();
                        doclear = false;
                    }
                    catch 
                    {
                        return;
                    }
                }
                else
                {
                    // On a QTEK device a missing language file is swapped for russian.lang.
                    // ReadConfigValue also stores english.lang as the file name when none is set.
                    if ((!File.Exists(settings_apppath + 
                        this.ReadConfigValue("interface_langfile",
                        "english.lang"))) 
                        && (Global.RunningDevice == "QTEK"))
                        this["interface_langfile"] = "russian.lang";
                    try
                    {
                        sr = new StreamReader(settings_apppath + 
                            this["interface_langfile"], Encoding.Unicode);
                        line = sr.ReadLine();
                    }
                    catch 
                    {
                        return;
                    }
                }
                // The table is cleared only after the file has opened, so a failed open keeps the
                // previous table.
                if (doclear)
                    lang_data.Clear();
                string[] str = null;
                while (line != null)
                {
                    if (line != "")
                    {
                        str = line.Split(new char[] { '=' });
                        try 
                        { 
                            // A line is skipped as a comment only when the text before its first
                            // '=' is exactly "//".
                            if (str[0] == "//")
                            {
                                // continue bypasses the read at the bottom of the loop, so the
                                // next line must be read here.
                                line = sr.ReadLine();
                                continue;
                            }
                            lang_data.Add(str[0], str[1]); 
                        }
                        catch 
                        {}
                    }
                    line = sr.ReadLine();
                }
                sr.Close();
                LangLoad = true;
            }
            #endregion

            #region Service functions
			
            /// <summary>
            /// Turns a setting into a directory path ending in a backslash. An empty value gives
            /// the application directory, and a value not starting with a backslash is taken as
            /// relative to it. For example, "History" becomes settings_apppath + "History\" and
            /// "\Logs" becomes "\Logs\".
            /// </summary>
            public string GetAbsolutePath(string inpath)
	        {
		        if (inpath == String.Empty)
			        return settings_apppath;
		        string pathA = inpath;
		        char fr = pathA[0];
		        if (fr.ToString() != "\\")
			        pathA = settings_apppath + pathA;
		        if (pathA[pathA.Length-1].ToString() != "\\")
			        pathA = pathA + "\\";
		        return pathA;
	        }

			/// <summary>
			/// Bias is in minutes and is added to local time to get UTC, so the offset in hours is
			/// the negated bias divided by 60. A bias of -120 gives 2, and integer division drops
			/// half hours, so -330 gives 5. If the call fails, the default of 2 stays.
			/// </summary>
			private void GetDeviceTimeZone()
	        {
		        TimeZoneInformation tz = new TimeZoneInformation();
		        try 
		        {
			        DateTimeEx.GetTimeZoneInformation(ref tz);
		        }
		        catch
		        {
			        return;
		        }
                settings_GMTOffset = -(tz.Bias / 60);
			}
            #endregion
            #region Device ID detection logic
            static bool KernelIoControl(int dwIoControlCode, 
                IntPtr lpInBuf, int nInBufSize, 
                byte[] lpOutBuf, int nOutBufSize, ref int lpBytesReturned)
            {
                // On a PC the kernel call is skipped and false is returned, leaving the output
                // buffer as the caller prepared it.
                if (Global.RunningDevice == "PC")
                    return false;
                return PPC_KernelIoControl(dwIoControlCode, lpInBuf, 
                    nInBufSize, lpOutBuf, nOutBufSize, ref lpBytesReturned);
                
            }            
            
            /// <summary>
            /// Formats the HAL device ID as hex. An 8-digit group and three 4-digit groups are read
            /// at the offset held in the int at byte 4. Then two hex digits are added for each
            /// byte, starting at the offset in the int at byte 12, for as many bytes as the int at
            /// byte 16 gives.
            /// </summary>
            public static string GetDeviceID()
            {
                int outBufSize = 256;
                int retBytes = 0;
                // allocate out buffer
                byte[] outBuff = new byte[outBufSize];
                StringBuilder sb = new StringBuilder();

                // Bytes 0 and 1 make the first little-endian int 256, the size of the buffer
                // passed to the call.
                outBuff[0] = 0;
                outBuff[1] = 1;

                KernelIoControl(IOCTL_HAL_GET_DEVICEID, 
                    IntPtr.Zero, 0, outBuff, outBufSize, ref retBytes);
                int pendCode = BitConverter.ToInt32(outBuff, 4);
                int customerSz = BitConverter.ToInt32(outBuff, 12);
                int vendorSz = BitConverter.ToInt32(outBuff, 16);

                sb.Append(String.Format("{0:X8}{1:X4}{2:X4}{3:X4}", 
                    BitConverter.ToInt32(outBuff, pendCode),
                    BitConverter.ToInt16(outBuff, pendCode + 4),
                    BitConverter.ToInt16(outBuff, pendCode + 6),
                    BitConverter.ToInt16(outBuff, pendCode + 8)));

                for(int i = customerSz; i < customerSz + vendorSz; i ++)
                    sb.Append(String.Format("{0:X2}", outBuff[i]));
                return sb.ToString();
            }

            public static string GetSerialNumber()
            {
                int outBufSize = 0x100;
                byte[] outBuff = new byte[outBufSize];
                int retBytes = 0;
                KernelIoControl(IOCTL_GET_OEM_HW_INFO, 
                    IntPtr.Zero, 0, outBuff, outBufSize, ref retBytes);
                FileStream str = new FileStream("kernel.dat",
                    FileMode.OpenOrCreate, FileAccess.Write);
                str.Write(outBuff, 0, outBuff.Length);
                str.Close();
                return "";
            }
            #endregion
            
            #region Logging functions
            /// <summary>
            /// Actual log function
            /// </summary>
            /// <param name="note">Message to log</param>
            public void ALog(string note)
            {
                // Appends the note and CR LF to callaNix.txt in the application directory, converted
                // from UTF-16 to the configured codepage. A file or encoding error is swallowed,
                // and holding the static lock keeps concurrent calls from interleaving their
                // writes.
                lock (lockFlag)
                {
                    string body = note + "\r\n";
                    try
                    {
                        FileStream file = new FileStream(settings_apppath + "callaNix.txt", 
                            FileMode.Append, FileAccess.Write);
                        byte[] lastBytes = Encoding.Convert(
                                    Encoding.Unicode, 
                                    Encoding.GetEncoding(this.settings_codepage), 
                                    Encoding.Unicode.GetBytes(body));
                        file.Write(lastBytes, 0, lastBytes.Length);
                        file.Close();
                    }
                    catch
                    {}
                }
            }
            /// <summary>
            /// Conditional log - writes log only if this is set in configfile
            /// </summary>
            /// <param name="note">Message to log</param>
            public void Log(string note)
            {
				// Writes only when the logpackets setting, settings_WriteDebugLog, is on; ALog
				// itself always writes.
				if (settings_WriteDebugLog == false)
					return;
				ALog(note);
            }
            #endregion
        }
    }
