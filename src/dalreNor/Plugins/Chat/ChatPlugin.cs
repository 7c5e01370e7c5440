/*
 * Plugs a chat message view into the client and manages its settings tab. On the first Start of an
 * instance it registers a factory that builds NewChatDialog views sharing one smiley table. It
 * also hooks two global events: after plugins initialise it writes missing default options, loads
 * the three static flags, slices the smiley strip into indexed square icons and sets the menu
 * strings; after a contact dialog is created it attaches the shared text menu. The settings tab is
 * built by StartConfig, written back by ReadConfig and released by CloseConfig, and one option
 * list in ProcessOptions drives building the tree, copying it into the config and applying a
 * preset. When options change, every open NewChatDialog is reconfigured, with a full reformat only
 * when smileys or font size changed.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace dalreNor.Plugins.Chat
{
	public class ChatPlugin: dalreNor.Core.dalreNorPlugin, dalreNor.Core.dalreNorConfigControlPlugin
	{
		/*******************************************/
		#region ChatPlugin

			public static bool optShowNick;		// показывать ник на каждом сообщении
			/// <summary>
			/// These flags, like optShowNick above, are static, so every plugin instance and every
			/// dialog sees the same values; ReadOption is the only code here that assigns them.
			/// </summary>
			public static bool optUseSmiles;	// использовать смайлы / кнопка
			public static bool optConcatMess;	// подклеивать сообщения / кнопка

			/// <summary>
			/// One table per plugin instance, and the same object is handed to each dialog this
			/// instance creates in OnNewDialogCreate.
			/// </summary>
			private ExtControls.ChatSmilesData smiles;
			/// <summary>
			/// Set to false at the end of the first Start, so every later Start takes the
			/// reconfigure branch instead of registering again.
			/// </summary>
			private bool _isFirstStart = true;	// необходима, т.к. некоторые события, используемые в плагине,
												// генерируются во всех созданных плагинах, а надо только в одном

			public ChatPlugin()
			{
				// Created empty; pairs and sizes are filled in only when OnAfterInitPlugins runs.
				this.smiles = new ExtControls.ChatSmilesData();
			}

			public void Start()
			{
				if( this._isFirstStart )
				{
					// The key "New Chat" is the same string Name returns; the delegate builds a
					// new view each time the dialog is requested.
					dalreNor.Core.Global.RegisteredDialogs.Add( "New Chat", new dalreNor.Core.fenlerenDialogCreate( this.OnNewDialogCreate ) );
				
					// Subscribing only on the first Start keeps each handler attached once; a
					// second += would run it twice per event, reloading the smileys and defaults
					// twice.
					dalreNor.Core.Global.NotifyQueue.OnAfterInitPlugins += new dalreNor.Core.dalreNorEvent(
														this.NotifyQueue_OnAfterInitPlugins );
					dalreNor.Core.Global.NotifyQueue.OnAfterCreateContactDialog += new dalreNor.Core.dalreNorEvent(
														this.NotifyQueue_OnAfterCreateContactDialog );
				}
				else
				{
					// On later Starts the handlers are already attached, so only open dialogs are
					// reconfigured, passing false so their text is not reformatted.
					this.ApplyOptions( false );
				}
				this._isFirstStart = false;
			}

			public void ReadOption()
			{
				// Because OnAfterInitPlugins writes defaults before calling this, a fresh config
				// stores newchat_show_nick as "False", so that flag ends up false instead of
				// taking the true fallback given here.
				optShowNick = dalreNor.Core.ConfigParser.Instance.ReadBoolValue( "newchat_show_nick", true );
				optUseSmiles = dalreNor.Core.ConfigParser.Instance.ReadBoolValue( "newchat_use_smiles", true );
				optConcatMess = dalreNor.Core.ConfigParser.Instance.ReadBoolValue( "newchat_concat_mess", true );
			}

			private dalreNor.Core.ImgsChatDialogControl OnNewDialogCreate()
			{
				// Every view receives this instance's shared smiles table rather than its own
				// copy.
				return new NewChatDialog( this.smiles );
			}

			/// <summary>
			/// Undoes nothing: the dialog registration and event handlers added by Start stay in
			/// place.
			/// </summary>
			public void Stop()
			{}

			public string Name()
			{
				return "New Chat";
			}


			private void NotifyQueue_OnAfterCreateContactDialog( object eventdata )
			{
				// Contact dialogs are announced with the ContactItem as event data; any other
				// object, or null, makes the handler return without effect.
				dalreNor.Core.ContactItem ci = eventdata as dalreNor.Core.ContactItem;
				if( ci == null )
					return;

				// Every exception is swallowed, so a contact whose iface or stb is not set just
				// gets no menu and the dialog creation that raised the event carries on.
				try
				{
					// чтобы меню было на вопросах и ответах на вопросы
					ci.iface.stb.ContextMenu = dalreNor.Core.TextContextMenu.Menu;
				}
				catch( Exception )
				{}
			}
	
			// начальные установки перед тем, как плагины заново загрузятся в клиент. Во время работы плагина это событие
			// уже никогда не вызывается
			// подгрузка смайлов, установка параметров плагину
			// установка параметров плагину по молчанию
			private void NotifyQueue_OnAfterInitPlugins( object eventdata )
			{
				// Defaults go in first so that ReadOption reads the stored default strings instead
				// of its own fallbacks for keys missing from the config.
				this.SetDefaultConfigValues();
				this.ReadOption();

				// иконки смайлов
				Color tmpColor = dalreNor.Core.ConfigParser.Instance.smileys.GetPixel(0,0);
				// The strip's top-left pixel colour is taken as the key colour; SetColorKey with
				// equal low and high values makes exactly that colour transparent when
				// OnPaintSmile draws.
				this.smileys_attr = new ImageAttributes();
				this.smileys_attr.SetColorKey(tmpColor, tmpColor);

				// Clearing first stops a repeated init from adding the same pairs again on top of
				// the old ones.
				this.smiles.Clear();
				// The setting must hold space-separated pairs of text and icon index, so it needs
				// an even token count with every second token an integer; Convert.ToInt32 throws
				// on a non-number.
				string[] smileys_arr = dalreNor.Core.ConfigParser.Instance.settings_smileys.Split(' ');
				for(int i=0; i<smileys_arr.Length; i+=2)
				{
					// Underscores stand in for spaces inside a smiley's text, so a pair like
					// "ab_cd 5" maps the text "ab cd" to icon 5 of the strip.
					this.smiles.AddCorr(smileys_arr[i].Replace("_"," "), Convert.ToInt32(smileys_arr[i+1]));
				}
				// Icons are square with a side equal to the strip height, laid out left to right,
				// so icon i starts at x = i * height.
				int smileys_height = dalreNor.Core.ConfigParser.Instance.smileys.Height;
				this.smiles.SetSizes(smileys_height, smileys_height);
				// Drawing is handed back to OnPaintSmile, which relies on smileys_attr being set
				// just above.
				this.smiles.OnPaintImage = new ExtControls.ChatSmilesData.OnPaintImageD(OnPaintSmile);

				// строки меню
				ExtControls.ChatControl.SetLangStrings( 
						dalreNor.Core.ConfigParser.Instance.GetLangValue( "[plug.newchat]copy" ),
						dalreNor.Core.ConfigParser.Instance.GetLangValue( "[plug.newchat]clear_all" ),
						dalreNor.Core.ConfigParser.Instance.GetLangValue( "[plug.newchat]copy_link" ),
						dalreNor.Core.ConfigParser.Instance.GetLangValue( "[plug.newchat]open_link" )
				);
			}


			/// <summary>
			/// Copies one square from the horizontal strip: with a 16-pixel-high strip, index 3
			/// takes source pixels 48 to 63 and draws them at (x, y) at the same 16-by-16 size,
			/// with the key colour left transparent.
			/// </summary>
			private void OnPaintSmile( Graphics g, int index, int x, int y)
			{
				// рисуем сами!
				int smile_size = dalreNor.Core.ConfigParser.Instance.smileys.Height;
				g.DrawImage(
						dalreNor.Core.ConfigParser.Instance.smileys, 
						new Rectangle( x, y, smile_size, smile_size ),
						index*smile_size,0,smile_size,smile_size,
						GraphicsUnit.Pixel,
						this.smileys_attr
				);
			}


			// какие опции должны быть у плагина по умолчанию?
			private void SetDefaultConfigValues()
			{
				// Flat list of key and default-value pairs; colours are stored through
				// ColorToString, the same string form ReadColorValue and the presets use.
				string[] opt_defs = new string[]
				{
					"newchat_font_size","9",
					"newchat_concat_mess","True",
					"newchat_use_smiles","True",
					"newchat_use_delim","True",
					"newchat_show_nick","False",
					"newchat_sel_message","False",
					"newchat_sel_color2",
									dalreNor.Core.Utils.ColorToString(Color.Aqua),
					"newchat_text_color2",
									dalreNor.Core.Utils.ColorToString(Color.Black),
					"newchat_inc_time_color2",
									dalreNor.Core.Utils.ColorToString(Color.Gray),
					"newchat_inc_text_color2",
									dalreNor.Core.Utils.ColorToString(Color.Black),
					"newchat_inc_back_color2",
									dalreNor.Core.Utils.ColorToString(Color.FromArgb(0xE6FEDE)),
					"newchat_out_time_color2",
									dalreNor.Core.Utils.ColorToString(Color.Gray),
					"newchat_out_text_color2",
									dalreNor.Core.Utils.ColorToString(Color.Black),
					"newchat_out_back_color2",
									dalreNor.Core.Utils.ColorToString(Color.FromArgb(0xF2F2F2)),
					"newchat_info_color2",
									dalreNor.Core.Utils.ColorToString(Color.FromArgb(0xD0D0FF)),
					"newchat_sys_req_color2",
									dalreNor.Core.Utils.ColorToString(Color.FromArgb(0xFFC0C0)),
					"newchat_delim_color2",
									dalreNor.Core.Utils.ColorToString(Color.Gray),
					"newchat_inc_hback_color2",
									dalreNor.Core.Utils.ColorToString(Color.FromArgb(0xE0E0FF)),
					"newchat_out_hback_color2",
									dalreNor.Core.Utils.ColorToString(Color.FromArgb(0xD0D0EF))
				};
				
				// Walks the pairs: i = 1 reads key opt_defs[2], "newchat_concat_mess", and value
				// opt_defs[3], "True"; a key is written only when the config returns null for it,
				// so values the user already saved are kept.
				for(int i=0; i<opt_defs.Length/2; i++)
				{
					if( dalreNor.Core.ConfigParser.Instance[ opt_defs[i*2] ] == null )
						dalreNor.Core.ConfigParser.Instance[ opt_defs[i*2] ] = opt_defs[i*2+1];
				}
			}
		
		#endregion
		/*******************************************/
		#region ChatPluginOptions

			// вкладка настроек
			private ExtControls.PropertyTree opt_tree;

			// список описывающий стили
			private Hashtable preset_values;

			// комбик со списком пресетов
			private ComboBox cbx_preset;

			// значения настроек на момент открытия вкладки
			private int last_font_size;
			/// <summary>
			/// Both snapshots are refreshed at the end of ReadConfig as well, so each comparison is
			/// against the last applied values.
			/// </summary>
			private bool last_use_smiles;

			/// <summary>
			/// After this, opt_tree is null, so ReadConfig and preset handling must not run again
			/// until StartConfig builds a new tab.
			/// </summary>
			public void CloseConfig()
			{
				this.opt_tree = null;
				this.preset_values = null;
				this.cbx_preset = null;
			}


			public void ReadConfig()
			{
				// The order matters here. The Reading stage first copies the tree's values into
				// the config. ReadOption then refreshes the static flags from those new values.
				// Last, the new values are compared with those captured in StartConfig, or by the
				// previous ReadConfig, since the settings tab is kept between visits.
				this.ProcessOptions( OptionsStage.Reading );

				// Refreshes the static flags so that ApplyOptions and the dialogs it reconfigures
				// see the values just copied from the tree.
				this.ReadOption();
				
				// возможно, что после смены параметров нужно будет переформатировать весь текст
				// то же самое будет, если изменится размер шрифта.
				bool reformat_text = this.last_use_smiles != dalreNor.Core.ConfigParser.Instance.ReadBoolValue( "newchat_use_smiles", true )
							||
							!( this.last_font_size ==
									dalreNor.Core.ConfigParser.Instance.ReadIntValue( "newchat_font_size", this.last_font_size )
							);

				// reformat_text is true when the smiley flag or the font size differs from the
				// snapshot: snapshot size 9 and tree size 11 give true, while changing only a
				// colour passes false to ConfigureChat; the font read uses last_font_size as its
				// fallback, so the fallback by itself never reports a change.
				this.ApplyOptions( reformat_text );
				// Updating the snapshot here means a second ReadConfig with no new edits compares
				// equal and passes false.
				this.last_use_smiles = optUseSmiles;
				this.last_font_size = dalreNor.Core.ConfigParser.Instance.ReadIntValue( "newchat_font_size", this.last_font_size );
			}


			private void ApplyOptions( bool reformat_text )
			{
				dalreNor.Core.ContactItem ci;
				NewChatDialog dialog;

				// Only open dialogs whose message log is this plugin's chat view are reconfigured.
				// Contacts with no dialog, closed tabs (their log is disposed), and dialogs using
				// another view, are left untouched.
				foreach (string s in dalreNor.Core.ConfigParser.Instance.cList.Keys)
				{
					// Keys are walked but each value is cast, so entries in cList that are not
					// ContactItem objects are skipped.
					ci = dalreNor.Core.ConfigParser.Instance.cList[s] as dalreNor.Core.ContactItem;
					if (ci != null)
					{
						if (ci.iface.dialog != null && ci.iface.dialog.messagelog != null && ci.iface.tb != null)
						{
							dialog = ci.iface.dialog.messagelog as NewChatDialog;
							if( dialog != null )
								dialog.ConfigureChat( reformat_text );
						}
					}
				}
			}

			/// <summary>
			/// Handles one option for one stage: Writing adds a tree row filled from the config,
			/// Reading copies the row back into the config as a string, and Preset copies a value
			/// from preset_values into the row; Sector rows only matter in Writing.
			/// </summary>
			private void OptionElem( OptionsStage stage, OptType type, string name, string caption)
			{
				if( stage == OptionsStage.Writing )
				{
					// Captions are looked up under a plugin prefix, so caption "font_size" is read
					// from "[plug.newchat]font_size".
					string caption_local = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.newchat]" + caption);
					switch( type )
					{
						case OptType.Sector:
							this.opt_tree.addHeader( caption_local );
							break;
						case OptType.Integer:
							// The fallbacks 0, false and White here only show when the config
							// gives no usable value; SetDefaultConfigValues writes a default for
							// every key this tab shows.
							this.opt_tree.addInt( name, caption_local,
									dalreNor.Core.ConfigParser.Instance.ReadIntValue( name, 0)
								);
							break;
						case OptType.Boolean:
							this.opt_tree.addBool( name, caption_local,
									dalreNor.Core.ConfigParser.Instance.ReadBoolValue( name, false )
								);
							break;
						case OptType.Color:
							this.opt_tree.addColor( name, caption_local,
								dalreNor.Core.ConfigParser.Instance.ReadColorValue( name, Color.White)
								);
							break;
					}//switch
				}//if writing
				else if( stage == OptionsStage.Reading )
				{
					switch( type )
					{
						case OptType.Color:
							// Values are saved as strings: colours through ColorToString, integers
							// and booleans through ToString, so true becomes "True", the same form
							// used by the defaults and presets.
							dalreNor.Core.ConfigParser.Instance[ name ] = dalreNor.Core.Utils.ColorToString( this.opt_tree.getColor( name ) );
							break;
						case OptType.Integer:
							dalreNor.Core.ConfigParser.Instance[ name ] = this.opt_tree.getInt( name ).ToString();
							break;
						case OptType.Boolean:
							dalreNor.Core.ConfigParser.Instance[ name ] = this.opt_tree.getBool( name ).ToString();
							break;
					}//switch
				}//else if reading
				else if( stage == OptionsStage.Preset )
				{
					// Sector rows carry a null name and stop here.
					if( name == null)
						return;
					// Keys the current preset does not set keep the value already in the tree;
					// newchat_sel_message is in no preset, so its row is never changed by one.
					if( this.preset_values[ name ] == null )
						return;

					// Only the tree rows change here; the config is updated when ReadConfig later
					// runs the Reading stage.
					switch( type )
					{
						case OptType.Integer:
							this.opt_tree.setInt( name, Convert.ToInt32( this.preset_values[ name ] ) );
							break;
						case OptType.Boolean:
							this.opt_tree.setBool( name, Convert.ToBoolean( this.preset_values[ name ] ) );
							break;
						case OptType.Color:
							this.opt_tree.setColor( name, dalreNor.Core.Utils.ColorFromString( (string)this.preset_values[ name ] ) );
							break;
					}//switch
				}//else if preset
			}


			// готовит вкладку с опциями
			public dalreNor.Controls.fenlerenViewTreeSettings_Section StartConfig( dalreNor.Controls.fenlerenTab tab_control)
			{
				// A new table for each tab built; it stays empty until a preset is chosen in the
				// combo box.
				this.preset_values = new Hashtable();

				// получаем значения текущих настроек
				this.last_font_size = dalreNor.Core.ConfigParser.Instance.ReadIntValue( "newchat_font_size", 0 );
				// The snapshot is taken before any edits so ReadConfig can tell whether smileys or
				// font size changed while the tab was open.
				this.last_use_smiles = dalreNor.Core.ConfigParser.Instance.ReadBoolValue( "newchat_use_smiles", false );

				// создаем вкладку
				Graphics g = tab_control.CreateGraphics();
				SizeF size = g.MeasureString("#", tab_control.Font);
				g.Dispose();
				// Spacing is a third of one text line: a measured height of 13.6 gives (int)14.6 =
				// 14, and 14 / 3 = 4 pixels.
				int gap = (int)(size.Height+1) / 3;
				dalreNor.Controls.fenlerenTabItem opt_view= 
							tab_control.AddItem(
									dalreNor.Core.ConfigParser.Instance.GetLangValue( "[plug.newchat]config" ),
									Color.LightGray
							);
				opt_view.Tag=this;

				// создаем панель с опциями
				this.opt_tree = new ExtControls.PropertyTree();
				
				// панелька с выпадающим списком - пресетом
				Label preset_label = new Label();
				preset_label.Text = dalreNor.Core.ConfigParser.Instance.GetLangValue( "[plug.newchat]preset" ) + ": ";
				g = opt_view.CreateGraphics();
				// Four pixels are added to the measured text width as a margin before the combo
				// box.
				preset_label.Width = (int)( g.MeasureString(
						preset_label.Text,
						preset_label.Font).Width + 4 );
				g.Dispose();
				preset_label.Top = gap;
				preset_label.Left = gap;

				this.cbx_preset = new ComboBox();

				// The item order must match the cases in cbxPreset_SelectedIndexChanged: index 0
				// runs Preset1 and so on up to index 5, which runs Preset6.
				this.cbx_preset.Items.Add( "ala nConvers" );
				this.cbx_preset.Items.Add( "ala Miranda" );
				this.cbx_preset.Items.Add( "Hacker :-)" );
				this.cbx_preset.Items.Add( "High contrast" );
				this.cbx_preset.Items.Add( "Borland" );
				this.cbx_preset.Items.Add( "Sands" );

				// позиционируем каждый элемент на панели
				this.cbx_preset.Left = preset_label.Width + gap;
				this.cbx_preset.Top = gap;
				// The combo box fills the row right of the label: with client width 300, label
				// width 60 and gap 4, Left is 64 and Width is 300 - 64 - 8 = 228.
				this.cbx_preset.Width = opt_view.tabsheet.ClientRectangle.Width - this.cbx_preset.Left - 2 * gap;
				this.cbx_preset.TabStop = false;
				// Giving the label the combo box's height keeps both controls on one row starting
				// at the top gap.
				preset_label.Height = this.cbx_preset.Height;

				this.opt_tree.Left = 0;
				// The tree starts one gap below the combo row and takes the remaining height of
				// the tab sheet.
				this.opt_tree.Top = this.cbx_preset.Height + 2 * gap;
				this.opt_tree.Width = opt_view.tabsheet.ClientRectangle.Width;
				this.opt_tree.Height = opt_view.tabsheet.ClientRectangle.Height - this.opt_tree.Top;

				// добавляем на закладку
				opt_view.tabsheet.Controls.Add( this.cbx_preset );
				opt_view.tabsheet.Controls.Add( preset_label );
				opt_view.tabsheet.Controls.Add( this.opt_tree );
				
				// выполнить опции, предоставляемые плагином ( определение параметров и их содержимого )
				this.ProcessOptions( OptionsStage.Writing );

				// просим дерево обрезать колонки
				this.opt_tree.confColWidths(3,4);

				// The tree is built only after the Writing stage has added every row through
				// ProcessOptions.
				this.opt_tree.buildTree();
				// Attached last, once opt_tree and preset_values exist, since a selection change
				// writes into both; no item is selected at first, so nothing fires until the user
				// picks one.
				this.cbx_preset.SelectedIndexChanged+=new EventHandler(cbxPreset_SelectedIndexChanged);
				// A new section object with no fields set here; the tab itself was already added
				// to tab_control.
				return new dalreNor.Controls.fenlerenViewTreeSettings_Section();
			}

			public dalreNor.Controls.fenlerenViewTreeSettings_Section MinimalConfig()
			{
				// Returns a new section object without building any tab or touching the option
				// fields.
				return new dalreNor.Controls.fenlerenViewTreeSettings_Section();
			}


			// дергается при задании параметров новой темы
			private void cbxPreset_SelectedIndexChanged(object sender, EventArgs e)
			{
				// With SelectedIndex -1 no case matches, and the cleared table then makes the
				// Preset stage change no row.
				this.preset_values.Clear();
				switch( this.cbx_preset.SelectedIndex )
				{
					case 0:
						this.Preset1();
						break;
					case 1: // ala Miranda
						this.Preset2();
						break;
					case 2:	// hacker
						this.Preset3();
						break;
					case 3: // high contrast
						this.Preset4();
						break;
					case 4:
						this.Preset5();
						break;
					case 5:
						this.Preset6();
						break;
				}
				// Copies the chosen preset into the tree rows only; nothing is saved until
				// ReadConfig runs.
				this.ProcessOptions( OptionsStage.Preset );
			}


			// обработка объектов опций. Здесь подробным образом они и записываются
			// одна и та же для четения, записи и применения пресета
			private void ProcessOptions( OptionsStage stage )
			{
				// general
				this.OptionElem( stage, OptType.Sector, null, "total" );
				// This one list drives every stage, so its order is the row order in the tree, and
				// an option added here is built, read back and preset-able at once; a matching
				// default belongs in SetDefaultConfigValues. Captions repeat across sections, such
				// as text_color, but the config keys differ.
				this.OptionElem( stage, OptType.Integer, "newchat_font_size", "font_size" );
				this.OptionElem( stage, OptType.Boolean, "newchat_use_smiles", "use_smiley" );
				this.OptionElem( stage, OptType.Boolean, "newchat_concat_mess", "concat_mess" );
				this.OptionElem( stage, OptType.Boolean, "newchat_show_nick", "show_nick" );
				this.OptionElem( stage, OptType.Color, "newchat_text_color2", "text_color" );
				this.OptionElem( stage, OptType.Color, "newchat_info_color2", "info_color" );
				this.OptionElem( stage, OptType.Color, "newchat_sys_req_color2", "sys_req_color" );
				this.OptionElem( stage, OptType.Color, "newchat_sel_color2", "sel_color" );
				this.OptionElem( stage, OptType.Boolean, "newchat_use_delim", "use_delim" );
				this.OptionElem( stage, OptType.Color, "newchat_delim_color2", "delim_color" );
				this.OptionElem( stage, OptType.Boolean, "newchat_sel_message", "sel_message" );
				// incoming
				this.OptionElem( stage, OptType.Sector, null, "incoming_opt" );
				this.OptionElem( stage, OptType.Color, "newchat_inc_time_color2", "time_color" );
				this.OptionElem( stage, OptType.Color, "newchat_inc_text_color2", "text_color" );
				this.OptionElem( stage, OptType.Color, "newchat_inc_back_color2", "back_color" );
				this.OptionElem( stage, OptType.Color, "newchat_inc_hback_color2", "history_back" );
				// outgoing
				this.OptionElem( stage, OptType.Sector, null, "outgoing_opt" );
				this.OptionElem( stage, OptType.Color, "newchat_out_time_color2", "time_color" );
				this.OptionElem( stage, OptType.Color, "newchat_out_text_color2", "text_color" );
				this.OptionElem( stage, OptType.Color, "newchat_out_back_color2", "back_color" );
				this.OptionElem( stage, OptType.Color, "newchat_out_hback_color2", "history_back" );
			}


			// расставляет значения опций на форме, которые хранятся в константных <key,value> хэшах
			// классические темы
			// 0 --- ala nConvers
			private void Preset1()
			{
				// Values use the same string forms as the config: "True" and "False" for
				// Convert.ToBoolean, digits for Convert.ToInt32, and ColorToString output for
				// ColorFromString in OptionElem.
				this.preset_values["newchat_font_size"]="9";
				this.preset_values["newchat_concat_mess"]="True";
				this.preset_values["newchat_use_smiles"]="True";
				this.preset_values["newchat_use_delim"]="True";
				this.preset_values["newchat_show_nick"]="False";
				this.preset_values["newchat_text_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Black);
				this.preset_values["newchat_sel_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Aqua);
				this.preset_values["newchat_inc_time_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Gray);
				this.preset_values["newchat_inc_text_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Black);
				this.preset_values["newchat_inc_back_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.FromArgb(0xE6FEDE));
				this.preset_values["newchat_inc_hback_color2"] =
								dalreNor.Core.Utils.ColorToString(Color.FromArgb(0xE0E0FF) );
				this.preset_values["newchat_out_time_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Gray);
				this.preset_values["newchat_out_text_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Black);
				this.preset_values["newchat_out_back_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.FromArgb(0xF2F2F2));
				this.preset_values["newchat_out_hback_color2"] =
								dalreNor.Core.Utils.ColorToString(Color.FromArgb(0xD0D0EF))
								;
				this.preset_values["newchat_info_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.FromArgb(0xD0D0FF));
				this.preset_values["newchat_sys_req_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.FromArgb(0xFFC0C0));
				this.preset_values["newchat_delim_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Gray);
			}
			// 1 --- alla Miranda
			private void Preset2()
			{
				// Matches combo index 1; this preset turns smileys, delimiters and message joining
				// off and shows nicks.
				this.preset_values["newchat_font_size"]="9";
				this.preset_values["newchat_concat_mess"]="False";
				this.preset_values["newchat_use_smiles"]="False";
				this.preset_values["newchat_use_delim"]="False";
				this.preset_values["newchat_show_nick"]="True";
				this.preset_values["newchat_text_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Black);
				this.preset_values["newchat_sel_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Aqua);
				this.preset_values["newchat_inc_time_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Blue);
				this.preset_values["newchat_inc_text_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Black);				
				this.preset_values["newchat_inc_back_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.White);
				this.preset_values["newchat_inc_hback_color2"] =
								dalreNor.Core.Utils.ColorToString(Color.FromArgb(0xF0F0F0));
				this.preset_values["newchat_out_time_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Blue);
				this.preset_values["newchat_out_text_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Black);
				this.preset_values["newchat_out_back_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.White);
				this.preset_values["newchat_out_hback_color2"] =
								dalreNor.Core.Utils.ColorToString(Color.FromArgb(0xF0F0F0));
				this.preset_values["newchat_info_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.White);
				this.preset_values["newchat_sys_req_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.White);
				this.preset_values["newchat_delim_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Gray);
			}
			// 2 --- hacker mode
			private void Preset3()
			{
				// Matches combo index 2: light green text on black backgrounds, with history rows
				// on a dark grey background.
				this.preset_values["newchat_font_size"]="9";
				this.preset_values["newchat_concat_mess"]="True";
				this.preset_values["newchat_use_smiles"]="False";
				this.preset_values["newchat_use_delim"]="True";
				this.preset_values["newchat_show_nick"]="True";
				this.preset_values["newchat_text_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.LightGreen);
				this.preset_values["newchat_sel_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.DarkGreen);
				this.preset_values["newchat_inc_time_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Green);
				this.preset_values["newchat_inc_text_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.LightGreen);				
				this.preset_values["newchat_inc_back_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Black);
				this.preset_values["newchat_inc_hback_color2"] =
								dalreNor.Core.Utils.ColorToString(Color.FromArgb(0x202020));
				this.preset_values["newchat_out_time_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Green);
				this.preset_values["newchat_out_text_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.LightGreen);
				this.preset_values["newchat_out_back_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Black);
				this.preset_values["newchat_out_hback_color2"] =
								dalreNor.Core.Utils.ColorToString(Color.FromArgb(0x202020));
				this.preset_values["newchat_info_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Black);
				this.preset_values["newchat_sys_req_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Black);
				this.preset_values["newchat_delim_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.LightGreen);
			}

			// 3 --- high contrast
			private void Preset4()
			{
				// Matches combo index 3: black text on white for every background, including the
				// history rows.
				this.preset_values["newchat_font_size"]="9";
				this.preset_values["newchat_concat_mess"]="True";
				this.preset_values["newchat_use_smiles"]="True";
				this.preset_values["newchat_use_delim"]="True";
				this.preset_values["newchat_show_nick"]="True";
				this.preset_values["newchat_text_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Black);
				this.preset_values["newchat_sel_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Gray);
				this.preset_values["newchat_inc_time_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Black);
				this.preset_values["newchat_inc_text_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Black);				
				this.preset_values["newchat_inc_back_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.White);
				this.preset_values["newchat_inc_hback_color2"] =
								dalreNor.Core.Utils.ColorToString(Color.White);
				this.preset_values["newchat_out_time_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Black);
				this.preset_values["newchat_out_text_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Black);
				this.preset_values["newchat_out_back_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.White);
				this.preset_values["newchat_out_hback_color2"] =
								dalreNor.Core.Utils.ColorToString(Color.White);
				this.preset_values["newchat_info_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.White);
				this.preset_values["newchat_sys_req_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.White);
				this.preset_values["newchat_delim_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Black);
			}
			// 4 --- borland mode!
			private void Preset5()
			{
				// Matches combo index 4: yellow text on dark blue with white times and smileys
				// off.
				this.preset_values["newchat_font_size"]="9";
				this.preset_values["newchat_concat_mess"]="True";
				this.preset_values["newchat_use_smiles"]="False";
				this.preset_values["newchat_use_delim"]="True";
				this.preset_values["newchat_show_nick"]="True";
				this.preset_values["newchat_text_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Yellow);
				this.preset_values["newchat_sel_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Blue);
				
				this.preset_values["newchat_inc_time_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.White);
				this.preset_values["newchat_inc_text_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Yellow);				
				this.preset_values["newchat_inc_back_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.DarkBlue);
				this.preset_values["newchat_inc_hback_color2"] =
								dalreNor.Core.Utils.ColorToString(Color.DarkBlue);
				this.preset_values["newchat_out_time_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.White);
				this.preset_values["newchat_out_text_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Yellow);
				this.preset_values["newchat_out_back_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.DarkBlue);
				this.preset_values["newchat_out_hback_color2"] =
								dalreNor.Core.Utils.ColorToString(Color.DarkBlue);
				this.preset_values["newchat_info_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.DarkBlue);
				this.preset_values["newchat_sys_req_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.DarkBlue);
				this.preset_values["newchat_delim_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Gray);
			}

			/// <summary>
			/// Matches combo index 5, the sixth item added to the combo box.
			/// </summary>
			private void Preset6()
			{
				this.preset_values["newchat_font_size"]="9";
				this.preset_values["newchat_concat_mess"]="True";
				this.preset_values["newchat_use_smiles"]="True";
				this.preset_values["newchat_use_delim"]="True";
				this.preset_values["newchat_show_nick"]="False";
				this.preset_values["newchat_text_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Black);
				// The ARGB literals exceed int.MaxValue, so unchecked wraps them into negative
				// ints whose top byte FF gives full alpha, while the low three bytes hold red,
				// green and blue.
				this.preset_values["newchat_sel_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.FromArgb(unchecked((int)0xFFD9D900)));
				this.preset_values["newchat_inc_time_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.FromArgb(unchecked((int)0xFF808000)));
				this.preset_values["newchat_inc_text_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Black);
				this.preset_values["newchat_inc_back_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.FromArgb(unchecked((int)0xFFEEF0AE)));
				this.preset_values["newchat_inc_hback_color2"] =
								dalreNor.Core.Utils.ColorToString(Color.FromArgb(unchecked((int)0xFFF7F4DB)));
				this.preset_values["newchat_out_time_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.FromArgb(unchecked((int)0xFF808000)));
				this.preset_values["newchat_out_text_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.Black);
				this.preset_values["newchat_out_back_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.FromArgb(unchecked((int)0xFFEBED92)));
				this.preset_values["newchat_out_hback_color2"] =
								dalreNor.Core.Utils.ColorToString(Color.FromArgb(unchecked((int)0xFFFAF8DA)) );
				
				this.preset_values["newchat_info_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.White);
				this.preset_values["newchat_sys_req_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.White);
				this.preset_values["newchat_delim_color2"]=
								dalreNor.Core.Utils.ColorToString(Color.FromArgb(unchecked((int)0xFFC2BA1D)));
			}

			// смайлы
			private System.Drawing.Imaging.ImageAttributes smileys_attr;

		#endregion
		/*******************************************/
		
		#region Enums
			private enum OptType
			{
				/// <summary>
				/// Sector marks a header row that has no config key.
				/// </summary>
				Sector,
				Integer,
				Boolean,
				Color
			}

			private enum OptionsStage
			{
				/// <summary>
				/// Reading copies tree rows into the config, Writing builds rows from the config,
				/// and Preset copies preset_values into the rows.
				/// </summary>
				Reading,
				Writing,
				Preset
			}

		#endregion Enums
		/*******************************************/
	}
}
