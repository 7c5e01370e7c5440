/*
 * Builds the contact tree from a hashtable of ContactItem values and keeps two lookup tables in
 * step with it: glist maps group tags to group nodes and clist maps tree node hash codes to
 * contacts. LoadList stores the tree control that MoveToGroupMenuClick later uses, so it must run
 * before the move-to-group menu is clicked. CreateMoveToGroupMenu makes one menu item per entry in
 * glist, each carrying the group tag that the click handler looks up. LoadContactsFromFile and
 * SaveContactsToFile turn ConfigParser.Instance.cList into semicolon-separated lines in the
 * configured code page and back, keeping client details from the previous list in oList.
 * LoadImages fills the shared Global.Images list by name from .ico files, then .bmp files, then
 * embedded resources.
 */
using System;
using System.Collections;
using dalreNor.Core;
using dalreNor.Controls.fenlerenView;
using Global=dalreNor.Core.Global;

namespace dalreNor.Core
{
	/// <summary>
	/// Summary description for ContactList.
	/// </summary>
	public class ContactList
	{
        /// <summary>
        /// Tree last passed to LoadList; MoveToGroupMenuClick reads its selected node.
        /// </summary>
        private fenlerenViewTree cControl;

        /// <summary>
        /// Group tag to GroupNode, filled by LoadList and AddNewGroup and read by the move-to-group
        /// menu.
        /// </summary>
        public Hashtable glist=new Hashtable();
        /// <summary>
        /// Tree node hash code to the ContactItem that node shows.
        /// </summary>
        public Hashtable clist = new Hashtable();

        public ContactList()
		{

		}

        public void ClearList()
        {
            glist.Clear();  //group list
            clist.Clear();  //contact list
        }

        /// <summary>
        /// Rebuilds the tree from elems, whose values are ContactItem objects, and refills both
        /// lookup tables; the tree stays hidden while nodes are added and is refreshed and shown at
        /// the end.
        /// </summary>
        public void LoadList(Hashtable elems, fenlerenViewTree tn, bool HideOffline, bool SetFocusAfterAdd)
        {
			tn.Visible=false;
			bool _showclientico= ConfigParser.Instance.ReadBoolValue("interface_show_clientico",false); 
            bool _showxstatus = ConfigParser.Instance.ReadBoolValue("interface_show_xstatus", true);
			// Running number given to each contact's iface.cnt, starting at 1 in the hashtable's
			// enumeration order.
			int cnt=1;
			cControl=tn;
            cControl.Nodes.Clear();
            glist.Clear();
            clist.Clear();

			IDictionaryEnumerator Enumerator = elems.GetEnumerator();

			while ( Enumerator.MoveNext( ) )
			{
                ContactItem it = (ContactItem)Enumerator.Value;
				GroupNode gn=null;
                // Contacts with an empty group name are added at the tree's root, as all contacts
                // are when groups are disabled.
                if (it.group!="")
                {
                    gn = null;
                    // Contacts that share a grouptag share one GroupNode; the first such contact
                    // creates it and supplies the group caption.
                    gn = (GroupNode)glist[it.grouptag];

					if (!ConfigParser.Instance.ReadBoolValue("interface_disablegroups",false))
					{
						if (gn==null)
						{
							gn=new GroupNode();
                            gn.Text=it.group;
							gn.tn=new fenlerenViewTreeNode();
							gn.tn.Text="<b>"+it.group+"</b>";
                            gn.tn.IsGroup=true;
                            gn.tn.Visible =true;
                            gn.tn.ImageIndex=0;
                            gn.gtag=it.grouptag;
							gn.tn.Tag=it.grouptag;
							tn.Nodes.Add(gn.tn);
							glist.Add(gn.gtag,gn);
						}
					}
					else
					{
						gn=null;
					}

                }
                ContactIFace ci;
                // An existing iface is reused so that its state survives a reload; only its
                // counter, node, group and visibility are reassigned below.
                if (it.iface==null)
                {
                    ci=new ContactIFace();
                }
                else
                {
                    ci=it.iface;
                }
                ci.cnt=cnt;
                cnt++;
                fenlerenViewTreeNode n=new fenlerenViewTreeNode();
                // The status icon index is a configured per-protocol offset plus the numeric
                // status, and icoPrefix takes priority over pID; with the default offset 16, a
                // status of value 2 gives image 18.
                int statusOffset=Convert.ToInt32(ConfigParser.Instance.ReadConfigValue("interface_status_"+it.pID+"_offset", "16"));
                if (it.icoPrefix != string.Empty)
                    statusOffset = Convert.ToInt32(ConfigParser.Instance.ReadConfigValue("interface_status_"+it.icoPrefix+"_offset", "16"));

                    n.ImageIndex=statusOffset+(int)it.status;
                    n.Tag=it;

                ci.node=n;
                if (gn!=null)
                {
                    ci.group=gn.tn;
                }
				else
				{
					ci.group=null;
				}

                it.iface=ci;

                n.Text=it.nickname;
                // With HideOffline, only contacts whose status value is above zero are visible;
                // the node is still added, just hidden.
                if (HideOffline)
                {
                    if (  (int)it.status  > 0)
                    {
                        ci.Visible=true;
                    }
                    else
                    {
                        ci.Visible = false;
                    }
                }
                else
                {
                    ci.Visible=true;
                }

                n.Visible = ci.Visible;

                if (gn==null)
                {
                    tn.Nodes.Add(n);
                }
                else
                {
                    gn.tn.Add(n);
                }

				int offs =-1;
				// The second icon is a client icon from 48 to 51, chosen by ClientID only when
				// client icons are enabled and the contact is not offline; in every other case
				// ClientID is cleared and the index stays -1.
				if (_showclientico)
				{
                    if (it.status != dalreNorProtocolStatus.Offline)
                    {
                        if (it.ClientID == "dalreNor")
                            offs = 48;
                        else if (it.ClientID == "Miranda")
                            offs = 49;
                        else if (it.ClientID == "R&Q")
                            offs = 51;
                        else if (it.ClientID == "QIP 2005")
                            offs = 50;
                        else
                            offs = -1;
                    }
                    else
                    {
                        offs = -1;
                        it.ClientID = String.Empty;
                    }
				}
				else
				{
					offs=-1;
					it.ClientID = string.Empty;
				}

                if (_showxstatus) //If we have XStatus
				{
					// An extended status replaces the client icon: its first ';'-separated field
					// is a number added to 0x40, so "3;..." gives 0x43 = 67.
					if (it.xStatus!=string.Empty)
					{
						int o=0x40;
                        String[] a = it.xStatus.Split(new char[] { ';' });
						int c=Convert.ToInt32(a[0]);
						offs=o+c;
					}
					else if (it.ClientID==string.Empty)
						offs=-1; //lets try not to grab invisible contact's XStatus!
				}
                
                it.iface.node.SecondImageIndex =offs;

                // Keyed by the node's hash code, so lookups need the same node object that was
                // added here.
                clist.Add(n.GetHashCode(), it);
			}

            // Every group starts collapsed after a rebuild.
            foreach ( GroupNode gn in glist.Values)
			{
				gn.tn.Collapsed=true;
			}

			tn.ForceRefreshItems();
            tn.Visible=true;

            if (SetFocusAfterAdd)
            {
                tn.Focus();
            }
        }
		
        /// <summary>
        /// Registers a group in glist and returns its node without adding it to any tree, so the
        /// caller must place it; a gtag that is already in glist makes Hashtable.Add throw.
        /// </summary>
        public fenlerenViewTreeNode AddNewGroup(string caption, ulong gtag)
        {
            GroupNode gn=new GroupNode();
            gn.tn=new fenlerenViewTreeNode();
            gn.tn.ImageIndex=0;
            gn.tn.Text="<b>"+caption+"</b>";
            gn.tn.IsGroup=true;
            gn.gtag=gtag;
            gn.tn.Tag=gtag;
            gn.Text=caption;
            glist.Add(gtag, gn);
            
            return gn.tn;
        }

        /// <summary>
        /// Registers status and interface icons in Global.Images by name; in VGA mode the image
        /// size is set to 32 by 32 before any icon is added.
        /// </summary>
        public System.Windows.Forms.ImageList LoadImages(string path)
        {
			if (dalreNor.Core.ConfigParser.Instance.settings_vgamode)
			{
				ConfigParser.Instance.Log("# Loading VGA icons");
				Global.Images.ImageList.ImageSize=new System.Drawing.Size(32,32);
			}

            LoadImage(path,"offline","ST_ICQ_","");
            LoadImage(path,"online","ST_ICQ_","");
            LoadImage(path,"away","ST_ICQ_","");
            LoadImage(path,"dnd","ST_ICQ_","");
            LoadImage(path,"na","ST_ICQ_","");
            LoadImage(path,"occupied","ST_ICQ_","");
            LoadImage(path,"freeforchat","ST_ICQ_","");
            LoadImage(path,"invisible","ST_ICQ_","");
            // For these icons the registered name comes from the last argument, so "work" is
            // stored as ST_ICQ_WORKING.
            LoadImage(path,"eating","ST_ICQ_","eating");
            LoadImage(path,"evil","ST_ICQ_","evil");
            LoadImage(path,"depression","ST_ICQ_","depression");
            LoadImage(path,"home","ST_ICQ_","home");
            LoadImage(path,"work","ST_ICQ_","working");
            LoadImage(path,"empty","INTF_","");
            LoadImage(path,"message","INTF_","");
            LoadImage(path,"settings","INTF_","");
            LoadImage(path,"contactlist","INTF_","");
            LoadImage(path,"info","INTF_","");
            LoadImage(path,"closewin","INTF_","");
            LoadImage(path,"paste","INTF_","");
            LoadImage(path,"adduin","INTF_","");
            LoadImage(path,"ok","INTF_","");
            LoadImage(path, "copy", "INTF_", "");
            LoadImage(path, "dalrenor_tray", "INTF_", "");
			
			return Global.Images.ImageList;
		}

		
		/// <summary>
		/// Looks for path + filename + ".ico", then ".bmp", then an embedded icon from the VGA or
		/// normal icon resources, and registers it under prefix plus the upper-cased name; any
		/// failure, including a missing resource, is swallowed and leaves the name unregistered.
		/// </summary>
		public void LoadImage(string path, string filename,string prefix, string o_cname)
		{
            string fullname = path + filename;
            // For example, prefix "INTF_" and filename "ok" give INTF_OK.
            string cname = prefix + filename.ToUpper();
            if (o_cname!=string.Empty)
                cname=prefix+o_cname.ToUpper();
            try
            {
                if (System.IO.File.Exists(fullname+".ico"))
                {
                    System.Drawing.Icon ic = new System.Drawing.Icon(System.IO.File.Open(path + filename + ".ico", System.IO.FileMode.Open));
                    Global.Images.AddIcon(ic,cname);
                }
                else if (System.IO.File.Exists(fullname + ".bmp"))
                {
                    System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(path + filename + ".bmp");
                    Global.Images.AddImage(bmp,cname);
                }
                else
                {
                    System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                    if (dalreNor.Core.ConfigParser.Instance.settings_vgamode)
                    {
                        System.Drawing.Icon ic = new System.Drawing.Icon(myAssembly.GetManifestResourceStream("callaNix.icons1." + filename + ".Ico"));
                        Global.Images.AddIcon(ic,cname);
                        ConfigParser.Instance.Log("# loading VGA icon " + filename);
                    }
                    else
                    {
                        System.Drawing.Icon ic = new System.Drawing.Icon(myAssembly.GetManifestResourceStream("callaNix.icons." + filename + ".Ico"));
                        Global.Images.AddIcon(ic,cname);
                        ConfigParser.Instance.Log("# loading icon " + filename);
                    }
                }
            }
            catch
            {

            }
		}

        /// <summary>
        /// Rebuilds the submenu with one item per group in glist, each tagged with its group tag
        /// for MoveToGroupMenuClick; with groups disabled, the menu is only disabled and its items
        /// are left as they were.
        /// </summary>
        public void CreateMoveToGroupMenu(System.Windows.Forms.MenuItem parent)
        {
			if (ConfigParser.Instance.ReadBoolValue("interface_disablegroups",false))
			{
				parent.Enabled=false;
				return;
			}
			else
			{
				parent.Enabled=true;
			}

            parent.MenuItems.Clear();

			IDictionaryEnumerator Enumerator = glist.GetEnumerator();

			while ( Enumerator.MoveNext( ) )
			{
				GSMenuItem mi=new GSMenuItem();
                mi.Click+=new EventHandler(MoveToGroupMenuClick);

                GroupNode c=(GroupNode)Enumerator.Value;
                mi.Text=c.Text;
                mi.Tag=(ulong)Enumerator.Key;
                parent.MenuItems.Add(mi);	
			}
        }

        /// <summary>
        /// Moves the selected contact under the group whose tag is on the clicked item and updates
        /// its grouptag, group name and iface.group, then posts a ContactsChanged notice with
        /// protocol "INTERNAL" through the global queue.
        /// </summary>
        public void MoveToGroupMenuClick(object sender, EventArgs args)
        {
            fenlerenViewTreeNode itn=cControl.SelectedNode;

            if (itn==null) return;

            // Group nodes carry a ulong tag, so this skips anything but a contact node.
            if (itn.Tag.GetType() != typeof(ContactItem)) return;
			ContactItem citm=((ContactItem)itn.Tag);

			ulong tag=(sender as GSMenuItem).Tag;

            GroupNode t=(GroupNode)glist[tag];

            fenlerenViewTreeNode tn=null;

            if (t!=null)
            {
                tn = t.tn;
				// grouptag changes only after the target group is found; an unknown tag leaves the
				// contact untouched.
				citm.grouptag=t.gtag;
            }
            else
                return;
			
			fenlerenViewTreeNode otn= citm.iface.group; //may be null
			cControl.Nodes.Remove(itn);
            tn.Add(itn);
            citm.group=t.Text;
            citm.iface.group=tn;
            cControl.ForceRefreshItems();
			dalreNorProtocolStatusMessage pM= new dalreNorProtocolStatusMessage();
            pM.status=dalreNorProtocolState.ContactsChanged;
            pM.protocol="INTERNAL";
            dalreNor.Core.Global.NotifyQueue.onProtocolNotify(pM);		
			
        }

        /// <summary>
        /// Reads lines of the form group;uin;nickname;grouptag, with optional invList flag, ID,
        /// protocol and phone fields, into a fresh ConfigParser.Instance.cList; every contact
        /// starts offline.
        /// </summary>
        public void LoadContactsFromFile(string filename)
        {
            string curString=null; //We Grab these strings from the file
            System.IO.StreamReader sr = null;
            try
            {
                sr = new System.IO.StreamReader(filename, System.Text.Encoding.GetEncoding(dalreNor.Core.ConfigParser.Instance.settings_codepage));
                curString = sr.ReadLine();
            }
            catch
            {
                return; //file doesnt exist
            }

            // If the file cannot be opened, the return above leaves cList and oList as they were;
            // otherwise the old oList is cleared and the current cList becomes oList.
            if (ConfigParser.Instance.oList != null)
                ConfigParser.Instance.oList.Clear();

            ConfigParser.Instance.oList = ConfigParser.Instance.cList; //This prevents that empty contact-bug from happnening.
            ConfigParser.Instance.cList = new System.Collections.Hashtable();
            string[] curStringArr = null;
            string uin = null;

            while (curString != null) //While we're not at the end of the file
            {
                if (curString != "") // If the string isn't blank
                {

                    curStringArr = curString.Split(new char[] { ';' });//We split up the string
                    try
                    {
                        // A line with two or three fields fails at the nickname or grouptag read
                        // and is dropped by the catch, as is a line with a number that cannot be
                        // parsed.
                        if (curStringArr.Length > 1)//if we have more than 1 result (Results we dont want or need = string Length.)
                        {

                            //then new contact Item, and lets populate it with information found in the string.
                            ContactItem ci = new ContactItem();
                            ci.group = curStringArr[0];
                            ci.nickname = curStringArr[2];

                            ci.uin = curStringArr[1];
                            // A uin that contains "@" is treated as JABBER, with ICQ icons when it
                            // contains "@icq"; an explicit protocol field below overrides this
                            // pID.
                            if (ci.uin.IndexOf("@") != -1)
                            {
                                ci.pID = "JABBER";

                                if (ci.uin.IndexOf("@icq") != -1)
                                {
                                    ci.icoPrefix = "ICQ";
                                }
                            }

                            ci.grouptag = Convert.ToUInt64(curStringArr[3]);
                            if (curStringArr.Length >= 5)
                                ci.invList = (curStringArr[4] == "1");
                            if (curStringArr.Length >= 6)
                                ci.ID = (ulong)Convert.ToInt64(curStringArr[5]);
                            if (curStringArr.Length >= 7)
                                ci.pID = curStringArr[6];
                            if (curStringArr.Length >= 8)
                                ci.PhoneNumber = curStringArr[7];
                            // settings_max_contact_id is raised to the largest contact ID or group
                            // tag seen; a group made here counts down from the top of the range
                            // (gsForm.CreateGroup), so its distance from the top is taken.
                            if (ci.ID > ConfigParser.Instance.settings_max_contact_id)
                                ConfigParser.Instance.settings_max_contact_id = ci.ID;
                            ulong gtag = ci.grouptag > 0x7FFFFFFFFFFFFFFFUL ? 0UL - ci.grouptag : ci.grouptag;
                            if (gtag > ConfigParser.Instance.settings_max_contact_id)
                                ConfigParser.Instance.settings_max_contact_id = gtag;

                            ci.status = dalreNorProtocolStatus.Offline;

                            uin = curStringArr[1];
                            // Hashtable.Add throws on a repeated uin, so the catch drops later
                            // duplicates and the first line wins.
                            ConfigParser.Instance.cList.Add(uin, ci);

                            //Grab Information from the Old Contact-List if we have it on that List in relation to base statuses like xStatus
                            ContactItem citm = (ContactItem)ConfigParser.Instance.oList[ci.uin];
                            // Client and extended status details are carried over from the
                            // previous list by uin, since the file does not store them.
                            if (citm != null)
                            {
                                ci.xStatus = citm.xStatus;
                                ci.ClientID = citm.ClientID;
                                ci.ClientSupportUnicode = citm.ClientSupportUnicode;
                                ci.ClientVersion = citm.ClientVersion;
                            }


                        }
                    }
                    catch { }
                }
                curString = sr.ReadLine();
            }

            sr.Close();
        }

        /// <summary>
        /// Overwrites the file with one line per contact in cList, in the field order
        /// LoadContactsFromFile reads; if the file cannot be created, nothing is written.
        /// </summary>
        public void SaveContactsToFile(string filename)
        {
            string lLine = null;
            System.IO.StreamWriter sw = null;

            try
            {
                sw = new System.IO.StreamWriter(filename, false, System.Text.Encoding.GetEncoding(dalreNor.Core.ConfigParser.Instance.settings_codepage));
            }
            catch
            {
                return; //file cant be written to.
            }

            System.Collections.IDictionaryEnumerator Enumerator = ConfigParser.Instance.cList.GetEnumerator();

            //#Enumerating Through
            while (Enumerator.MoveNext())
            {
                // A contact whose line cannot be built is skipped.
                try
                {
                    ContactItem c = (ContactItem)Enumerator.Value;
                    // Semicolons are removed from the nickname so that it cannot add fields and
                    // shift the rest of the line.
                    lLine = c.group + ";" + c.uin + ";" + c.nickname.Replace(";", "") + ";" + c.grouptag.ToString();
                    if (c.invList)
                    {
                        lLine = lLine + ";1";
                    }
                    else
                    {
                        lLine = lLine + ";0";
                    }
                    lLine = lLine + ";" + c.ID.ToString();
                    lLine = lLine + ";" + c.pID;
                    lLine = lLine + ";" + c.PhoneNumber;
                    sw.WriteLine(lLine);
                }
                catch
                {
                }
            }

            sw.Close();
        }

	}
}
