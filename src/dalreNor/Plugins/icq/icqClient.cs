/*
 * The ICQ client: a direct OSCAR connection over TCP. Connect logs in on its own thread (auth
 * server, redirect, BOS handshake, server contact list, first status) and that thread then reads
 * the BOS connection until it closes. Everything the callers see comes through five dalreNorEvent
 * events, which are raised in order from one dispatch thread, never from the socket reader and
 * never under a lock, so a handler may Invoke onto the UI thread, show a MessageBox or call back
 * into this class.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using dalreNor.Core;
using dalreNor.common;

namespace dalreNor.Plugins.icq
{
    /// <summary>
    /// Session state lives in the fields below and is guarded by sync. The contact store is
    /// ConfigParser.Instance.cList, which this class reads and changes under its SyncRoot in
    /// Contacts, GetOrAdd and MergeRoster. Public methods may be called from any thread, while all
    /// socket reads happen on the session thread.
    /// </summary>
    public class icqClient
    {
        #region Settings (assigned by IcqPlugin.ReadSettings)
        /// <summary>
        /// Sent as ASCII in TLV 1 of the login requests and parsed as a number for meta requests; a
        /// UIN that does not parse makes SendMeta write owner 0.
        /// </summary>
        public string loginUIN = "";
        public string loginPass = "";
        /// <summary>
        /// Host of the first connection only; the BOS address and cookie come from the auth reply.
        /// </summary>
        public string loginServer = "login.icq.com";
        /// <summary>
        /// Kept as text because the config stores it so; parsed at each connect.
        /// </summary>
        public string loginPort = "5190";

        /// <summary>
        /// Read in Detach: when set, a network failure or SrvDisconnect(false) schedules Connect
        /// after RECONNECT_DELAY. A ProtocolFailure never schedules one.
        /// </summary>
        public bool settings_autoReconnect = true;
        /// <summary>
        /// Proxying takes effect only when settings_proxyaddress is also non-empty. A
        /// settings_proxytype of "http" in any letter case uses CONNECT; any other value uses
        /// SOCKS5.
        /// </summary>
        public bool settings_connectviaproxy;
        public string settings_proxytype = "socks5";
        /// <summary>
        /// Parsed on each connect; an empty or invalid value falls back to port 1080.
        /// </summary>
        public string settings_proxyaddress = "";
        public string settings_proxyport = "";
        /// <summary>
        /// A non-empty login turns on user/password authentication for SOCKS5 and a Basic
        /// Proxy-Authorization header for HTTP.
        /// </summary>
        public string settings_proxylogin = "";
        public string settings_proxypass = "";

        /// <summary>
        /// When set, login skips the server contact list and every ICQ contact gets 03/04 presence
        /// tracking. SaveContact, RemoveContact and SendPrivacyStatus then return without sending.
        /// </summary>
        public bool settings_disablesrvlist;
        /// <summary>
        /// Gates both the keep-alive timer and the receive timeout set at the end of Login.
        /// </summary>
        public bool settings_SendKA;
        /// <summary>
        /// Keep-alive period and inactivity timeout, both in seconds; 0 turns either off.
        /// </summary>
        public int settings_KA_interval = 30;
        /// <summary>
        /// With 180, the BOS socket throws after three minutes without data, and ReadFlap reports
        /// that as an "inactivity timeout" ConnectionException.
        /// </summary>
        public int settings_KA_Timeout = 180;
        public bool settings_use_utf8_if_possible = true;
        /// <summary>
        /// Adds CAP_UTF8 to the capabilities sent in 02/04.
        /// </summary>
        public bool settings_public_utf8_property = true;
        /// <summary>
        /// Chooses the login path. When true, a 17/06 key request is followed by a hashed password
        /// in 17/02. When false, the password is XOR'ed with ROAST and sent in a channel-1 FLAP.
        /// </summary>
        public bool use_md5_login = true;
        /// <summary>
        /// Both settings become flag bits in the high word of the status TLV built by StatusBody.
        /// </summary>
        public bool status_showip = true;
        public bool status_webaware = true;
        /// <summary>
        /// Adds CAP_TYPING and changes the flags dword sent in 04/02. While false, OnTyping ignores
        /// incoming 04/14.
        /// </summary>
        public bool typing_notify_support;
        /// <summary>
        /// Seconds allowed for each TCP connect and for each reply during login.
        /// </summary>
        public int settings_connect_timeout = 7;
        /// <summary>
        /// With the default of 7, each BeginConnect waits 7000 ms. The same value is the read
        /// timeout during login. When this is false or the timeout is 0 or less, connects and login
        /// reads wait without limit.
        /// </summary>
        public bool settings_enable_connect_timeout = true;

        /// <summary>
        /// After login this is compared with the server's permit/deny mode, which counts as 1 when
        /// the list has no such item, and SendPrivacyStatus writes it when the two differ. None
        /// leaves the server's setting alone.
        /// </summary>
        public icqPrivacyStatus privacy_status = icqPrivacyStatus.AllowAllSeeYou;
        /// <summary>
        /// Values from 1 to CAP_XSTATUS.Length add the matching capability GUID; None or any higher
        /// value adds none.
        /// </summary>
        public icqXStatus xstatus = icqXStatus.None;
        /// <summary>
        /// Used through Cp for passwords, non-Unicode messages and LNTS strings; a code page the
        /// platform lacks falls back to Encoding.Default.
        /// </summary>
        public int settings_codepage = 1251;

        /// <summary>
        /// The first status sent after login when settings_changestatus is set. The status menu
        /// writes both just after Connect returns, and SendStatus keeps them current so that a
        /// reconnect restores the last status.
        /// </summary>
        public dalreNorProtocolStatus settings_autostatus_set = dalreNorProtocolStatus.Online;
        /// <summary>
        /// While false, login sends Online whatever settings_autostatus_set holds.
        /// </summary>
        public bool settings_changestatus;
        #endregion

        #region Events
        /// <summary>
        /// Raised with a dalreNorProtocolStatusMessage whose idata[0] is pckCount at the moment the
        /// notice was built.
        /// </summary>
        public event dalreNorEvent OnProtocolNotify;
        /// <summary>
        /// Raised from Fail with a dalreNorNetworkErrorMessage. FatalError is set only for protocol
        /// failures, which are also the only ones never retried.
        /// </summary>
        public event dalreNorEvent OnNetworkError;
        /// <summary>
        /// Raised with the ContactItem itself after its status, capabilities or typing state
        /// change.
        /// </summary>
        public event dalreNorEvent OnContactChangeStatus;
        /// <summary>
        /// Raised with a dalreNorMessage for text, auth notices, "added" notices and completed
        /// InfoReply results.
        /// </summary>
        public event dalreNorEvent OnIncomingMessage;
        /// <summary>
        /// One fresh stream per received channel-2 FLAP, holding its payload (the SNAC header at
        /// index 0); GetBuffer is allowed and the buffer holds at least 64 bytes.
        /// </summary>
        public event dalreNorEvent OnIncomingPacket;
        #endregion

        #region Constants
        /// <summary>
        /// Also serves as the pID that marks ICQ contacts in cList and as the protocol name in
        /// every event.
        /// </summary>
        private const string PROTOCOL = "ICQ";
        /// <summary>
        /// Milliseconds, so an auto-reconnect starts ten seconds after the failure.
        /// </summary>
        private const int RECONNECT_DELAY = 10000;
        /// <summary>
        /// Opens every channel-1 payload this class sends, on both the auth and the BOS connection.
        /// </summary>
        private static readonly byte[] HELLO = { 0, 0, 0, 1 };
        /// <summary>
        /// Repeating XOR key for the plain login. Byte i of the password is XOR'ed with ROAST[i %
        /// 16], so a 20-byte password uses the first four key bytes twice.
        /// </summary>
        private static readonly byte[] ROAST = { 0xF3, 0x26, 0x81, 0xC4, 0x39, 0x86, 0xDB, 0x92, 0x71, 0xA3, 0xB9, 0xE6, 0x53, 0x7A, 0x95, 0x7C };
        /// <summary>
        /// The families announced in 01/17 and 01/02. Families 0x01 and 0x13 are sent with version
        /// 4 and the rest with version 1.
        /// </summary>
        private static readonly int[] FAMILIES = { 0x01, 0x02, 0x03, 0x04, 0x09, 0x13, 0x15 };

        /// <summary>
        /// Each capability is 16 bytes; Hex turns the 32-digit strings into bytes when the type
        /// loads.
        /// </summary>
        private static readonly byte[] CAP_UTF8 = Hex("0946134E4C7F11D18222444553540000");
        private static readonly byte[] CAP_RELAY = Hex("094613494C7F11D18222444553540000");
        private static readonly byte[] CAP_TYPING = Hex("563FC8090B6F41BD9F79422609DFA2F3");
        /// <summary>
        /// The client's own mark: eight ASCII letters padded with eight zero bytes to capability
        /// size. It is the same text CLIENT_MARKS looks for in other clients.
        /// </summary>
        private static readonly byte[] CAP_OWN = Encoding.ASCII.GetBytes("dalreNor\0\0\0\0\0\0\0\0");
        // ASCII marks inside other clients' capabilities, and the ClientID each one gives.
        private static readonly string[] CLIENT_MARKS = { "dalreNor", "MirandaM", "QIP 2005", "&RQinside" };
        /// <summary>
        /// Parallel to CLIENT_MARKS. When several marks appear in one capability set, the last one
        /// in list order wins.
        /// </summary>
        private static readonly string[] CLIENT_IDS = { "dalreNor", "Miranda", "QIP 2005", "R&Q" };
        // The strings of the basic info reply (0x00C8), in wire order.
        private static readonly string[] INFO_FIELDS = {
            "nickname", "first", "last", "email", "city", "state", "phone", "fax", "street", "cellular", "zip" };

        // Capability GUIDs of the extended statuses, index = (int)icqXStatus - 1.
        private static readonly byte[][] CAP_XSTATUS = Array.ConvertAll<string, byte[]>(new string[] {
            "01D8D7EEAC3B492AA58DD3D877E66B92", "5A581EA1E580430CA06F612298B7E4C7", "83C9B78E77E74378B2C5FB6CFCC35BEC",
            "E601E41C33734BD1BC06811D6C323D81", "8C50DBAE81ED4786ACCA16CC3213C7B7", "3FB0BD36AF3B4A609EEFCF190F6A5A7F",
            "F8E8D7B282C4414290F810C6CE0A89A6", "80537DE2A4674A76B3546DFD075F5EC6", "F18AB52EDC57491D99DC6444502457AF",
            "1B78AE31FA0B4D3893D1997EEEAFB218", "61BEE0DD8BDD475D8DEE5F4BAACF19A7", "488E14898ACA4A0882AA77CE7A165208",
            "107A9A1812324DA4B6CD0879DB780F09", "6F4930984F7C4AFFA27634A03BCEAEA7", "1292E5501B644F66B206B29AF378E48D",
            "D4A611D08F014EC09223C5B6BEC6CCF0", "609D52F8A29A49A6B2A02524C5E9D260", "63627337A03F49FF80E5F709CDE0A4EE",
            "1F7A4071BF3B4E60BC324C5787B04CF1", "785E8C4840D34C65886F04CF3F3F43DF", "A6ED557E6BF744D4A5D4D2E7D95CE81F",
            "12D07E3EF885489E8E97A72A6551E58D", "BA74DB3E9E24434B87B62F6B8DFEE50F", "634F6BD8ADD24AA1AAB9115BC26D05A1",
            "2CE0E4E57C6443709C3A7A1CE878A7DC", "101117C9A3B040F981AC49E159FBD5D4", "160C60BBDD4443F39140050F00E6C009",
            "6443C6AF22604517B58CD7DF8E290352", "16F5B76FA9D240358CC5C084703C98FA", "631436FF3F8A40D0A5CB7B66E051B364",
            "B70867F538254327A1FFCF4CC1939797", "DDCF0EA971954048A9C6413206D6F280", "D4E2B0BA334E4FA598D0117DBF4D3CC8",
            "0072D9084AD143DD91996F026966026F" }, Hex);

        // Status word for each protocol status; the two arrays share an index, and from index 7 on
        // they are the extended statuses, matched exactly when decoding.
        private static readonly dalreNorProtocolStatus[] ST_LIST = {
            dalreNorProtocolStatus.Online, dalreNorProtocolStatus.Away, dalreNorProtocolStatus.NA,
            dalreNorProtocolStatus.Occupied, dalreNorProtocolStatus.DND, dalreNorProtocolStatus.FreeForChat,
            dalreNorProtocolStatus.Invisible, dalreNorProtocolStatus.Eating, dalreNorProtocolStatus.Evil,
            dalreNorProtocolStatus.Depression, dalreNorProtocolStatus.House, dalreNorProtocolStatus.Working };
        /// <summary>
        /// StatusBody finds the status in ST_LIST and sends the code at the same index, falling
        /// back to index 0 for a status that is not listed.
        /// </summary>
        private static readonly int[] ST_CODES = {
            0x0000, 0x0001, 0x0005, 0x0011, 0x0013, 0x0020, 0x0100, 0x2001, 0x3000, 0x4000, 0x5000, 0x6000 };
        #endregion

        #region State
        // Guards the session state below; never held while sending or raising events.
        private readonly object sync = new object();
        // Serialises socket writes so FLAP sequence numbers go out in order.
        private readonly object sendLock = new object();

        /// <summary>
        /// Set by Open as soon as the socket exists, before connecting, so SrvDisconnect can close
        /// a connection that is still being opened.
        /// </summary>
        private StateObject conn;           // the connection in use: auth while logging in, then BOS
        /// <summary>
        /// A session thread or timer keeps the value it started with in my. A mismatch, checked
        /// under sync, means it has been superseded and must stop without reporting.
        /// </summary>
        private int session;                // bumped by Connect and SrvDisconnect; stale threads stop
        /// <summary>
        /// True from Connect until Login finishes or Detach runs. Together with online, it keeps
        /// Connect from starting a second session.
        /// </summary>
        private bool connecting;
        /// <summary>
        /// volatile because Bos, isOnline and KeepAliveTick read it without taking sync.
        /// </summary>
        private volatile bool online;
        /// <summary>
        /// Incremented under sendLock for each FLAP sent. As a ushort it wraps after 65535, and no
        /// shown code resets it between sessions.
        /// </summary>
        private ushort flapSeq;
        /// <summary>
        /// Counter behind NextReq, shared by SNAC request ids and meta sequence numbers.
        /// </summary>
        private int snacReq;
        /// <summary>
        /// Reset at the start of Login and incremented in ReadFlap, which runs only on the session
        /// thread.
        /// </summary>
        private int pckCount;               // FLAPs received this session (the contacts tab caption)
        /// <summary>
        /// Created in Login with the BOS connection as its state; Detach disposes it.
        /// </summary>
        private Timer kaTimer;
        /// <summary>
        /// One-shot. Connect, SrvDisconnect and ReconnectTick dispose it before going on, and
        /// Detach creates it, so at most one is pending.
        /// </summary>
        private Timer reconnectTimer;

        // Server contact list
        private Hashtable ssiGroups = new Hashtable();   // gid -> group name
        /// <summary>
        /// Group items live in ssiGroups instead; ssiIds holds every other non-zero item id so that
        /// NewId skips them.
        /// </summary>
        private Hashtable ssiIds = new Hashtable();      // every item id in use -> its group id
        /// <summary>
        /// Looked up by SendPrivacyStatus to modify the existing item rather than add a second one.
        /// </summary>
        private int pdItemId;                             // the permit/deny settings item, 0 = none
        /// <summary>
        /// The permit/deny byte last read from or written to the server; 0 when the list had no
        /// such item.
        /// </summary>
        private int pdMode;
        /// <summary>
        /// Cleared before the first status of each login, so the next SyncVisible sends every
        /// visible UIN again.
        /// </summary>
        private ArrayList visibleSent = new ArrayList(); // UINs sent with 09/05 this session

        /// <summary>
        /// An entry is removed when the 13/0E ack with its id arrives.
        /// </summary>
        private Hashtable pendingSsi = new Hashtable();  // SNAC request id -> Action<int> on 13/0E
        /// <summary>
        /// An entry stays while the server marks its replies as having more parts. It is removed on
        /// the last part, or at once when SendMeta fails.
        /// </summary>
        private Hashtable pendingInfo = new Hashtable(); // SNAC request id -> dalreNorMessage

        /// <summary>
        /// Selects which of the five events DispatchEvents raises for a queued item.
        /// </summary>
        private enum EvKind { Notify, NetError, Contact, Message, Packet }
        /// <summary>
        /// Holds DictionaryEntry(kind, data) pairs. It is also the monitor that Post pulses to wake
        /// the dispatcher.
        /// </summary>
        private readonly Queue events = new Queue();
        /// <summary>
        /// Null while no dispatch thread runs; it is set and cleared only under the events lock.
        /// </summary>
        private Thread dispatcher;

        // A login refusal or a kick: reported as a protocol error, never retried.
        private class ProtocolFailure : Exception
        {
            /// <summary>
            /// The message is the server's error code as decimal text, or "anotherlogin" for a
            /// kick. Fail copies it into ErrorString.
            /// </summary>
            public ProtocolFailure(string code) : base(code) { }
        }
        #endregion

        public icqClient()
        {
        }

        /// <summary>
        /// True only between a completed Login and the next Detach; a login in progress reads
        /// false.
        /// </summary>
        public bool isOnline { get { return online; } }

        #region Connect / disconnect
        /// <summary>
        /// Starts a login on a new thread and returns at once; a no-op while a login or a session
        /// is in progress. Cancels a pending auto-reconnect.
        /// </summary>
        public void Connect()
        {
            // Everything below runs under sync, so two concurrent calls cannot both pass the
            // connecting/online check.
            lock (sync)
            {
                if (connecting || online)
                    return;
                // Disposes any pending auto-reconnect so it cannot start a second login after this
                // one.
                StopTimer(ref reconnectTimer);
                connecting = true;
                // The new session number is captured by value. Later checks compare it with
                // session to notice a SrvDisconnect or a newer Connect.
                int my = ++session;
                Thread t = new Thread(delegate() { Run(my); });
                // A background thread, so a read blocked on the socket does not keep the process
                // alive.
                t.IsBackground = true;
                t.Name = "icq session";
                t.Start();
            }
        }

        /// <summary>
        /// Sends FLAP channel 4 and closes the connection. With normal == false an enabled
        /// auto-reconnect is scheduled, as after a network error.
        /// </summary>
        public void SrvDisconnect(bool normal)
        {
            StateObject so;
            bool was;
            // The session is detached and session is incremented under sync. The session thread's
            // next check then fails, and its Fail call returns without reporting.
            lock (sync)
            {
                StopTimer(ref reconnectTimer);
                // Records whether anything was running. A call while idle only disposes the
                // reconnect timer, because Close returns at once on a null connection.
                was = online || connecting;
                // A retry is scheduled only for a non-normal disconnect of a live or logging-in
                // session.
                so = Detach(!normal && was);
                session++;
            }
            // Runs outside the lock because it sends the goodbye FLAP. Closing the socket makes
            // the session thread's pending read fail, and Fail then finds the session changed.
            Close(so, true);
            if (was)
            {
                // Typing flags and xStatus are cleared before ChangeProtocolState is posted, so
                // handlers never see contacts that keep values from the old session.
                ClearVolatile();
                Notify(dalreNorProtocolState.ChangeProtocolState);
            }
        }

        // Ends the session state (under sync) and returns its connection; schedules an
        // auto-reconnect when retry is set and enabled.
        private StateObject Detach(bool retry)
        {
            // Callers hold sync; Detach only swaps state and leaves the socket to the caller's
            // Close.
            StateObject so = conn;
            conn = null;
            online = connecting = false;
            StopTimer(ref kaTimer);
            // Timeout.Infinite as the period makes the timer fire exactly once, RECONNECT_DELAY
            // after now.
            if (retry && settings_autoReconnect)
                reconnectTimer = new Timer(ReconnectTick, null, RECONNECT_DELAY, Timeout.Infinite);
            return so;
        }

        private void ReconnectTick(object state)
        {
            // The timer disposes itself before calling Connect. Connect returns early if a session
            // was started in the meantime.
            lock (sync)
                StopTimer(ref reconnectTimer);
            Connect();
        }

        // The session thread: logs in, then reads the BOS connection until it fails or is closed.
        private void Run(int my)
        {
            // Every way out of the session, whether a closed socket, a timeout, a server kick or a
            // bad FLAP, arrives here as an exception for Fail; the read loop itself never returns.
            try
            {
                StateObject so = Login(my);
                while (true)
                    Dispatch(ReadFlap(so, 0));
            }
            catch (Exception ex)
            {
                Fail(my, ex);
            }
        }

        // Ends a session that broke on its own. Ignored when the session was already closed or
        // replaced, since SrvDisconnect reported that itself.
        private void Fail(int my, Exception ex)
        {
            StateObject so;
            // A ProtocolFailure is fatal: no auto-reconnect, status ProtocolError, and its message
            // copied to ErrorString. Any other exception becomes a NetworkError with an empty
            // ErrorString and is retried if enabled.
            bool protocol = ex is ProtocolFailure;
            lock (sync)
            {
                // A mismatch means SrvDisconnect or a newer Connect already ended this session;
                // reporting again would duplicate the notice.
                if (my != session)
                    return;
                so = Detach(!protocol);
            }
            // No goodbye FLAP here, because the connection has already failed or the server closed
            // it.
            Close(so, false);
            Log("#icq session ended: " + ex.GetType().Name + " " + ex.Message);
            ClearVolatile();
            dalreNorNetworkErrorMessage em = new dalreNorNetworkErrorMessage();
            em.protocol = PROTOCOL;
            em.status = protocol ? dalreNorNetworkStatus.ProtocolError : dalreNorNetworkStatus.NetworkError;
            em.FatalError = protocol;
            em.ErrorString = protocol ? ex.Message : "";
            em.message = ex.Message;
            // The error is queued before ChangeProtocolState, and the single dispatcher raises
            // them in that order.
            Post(EvKind.NetError, em);
            Notify(dalreNorProtocolState.ChangeProtocolState);
        }

        // Auth server, redirect, BOS handshake, contact list and first status. Returns the BOS
        // connection with the session online.
        private StateObject Login(int my)
        {
            // Runs on the session thread. Any blocking read or failed check below throws and
            // unwinds to Run and Fail.
            pckCount = 0;
            // Each login step is posted as ConnectingState with a language key as its message.
            Notify(dalreNorProtocolState.ConnectingState, dalreNorProtocolStatus.Offline, "[cs]connecting");
            // A loginPort that does not parse, or is outside 1..65535, falls back to 5190.
            StateObject so = Open(loginServer, ParsePort(loginPort, 5190), true, my);
            // Waits for the server's channel-1 greeting before sending anything.
            ReadFlap(so, 1);
            Notify(dalreNorProtocolState.ConnectingState, dalreNorProtocolStatus.Offline, "[cs]auth");

            // ms starts as TLV 1 holding the UIN. The plain path appends to it. The MD5 path sends
            // it alone in 17/06 and builds a new body for 17/02.
            MemoryStream ms = new MemoryStream();
            TlvString(ms, 0x0001, loginUIN);
            TLVList reply;
            if (use_md5_login)
            {
                SendFlap(so, 1, HELLO);
                SendSnac(so, 0x17, 0x06, ms);
                // The 17/07 reply carries the key as an ASCII string read from the start of its
                // data.
                ICQFlap f = WaitSnac(so, 0x17, 0x07);
                int off = 0;
                byte[] key = Encoding.ASCII.GetBytes(f.ReadASCIIString(f.data, ref off));
                ms = new MemoryStream();
                TlvString(ms, 0x0001, loginUIN);
                // TLV 0x25 is the MD5 of the key bytes followed by loginPass plus a fixed suffix,
                // both encoded with Cp.
                Tlv(ms, 0x0025, MD5.Create().ComputeHash(Concat(key, Cp.GetBytes(loginPass + "AOL Instant Messenger (SM)"))));
                ClientIdent(ms);
                SendSnac(so, 0x17, 0x02, ms);
                // 17/03 carries its result as TLVs, the same shape the plain path receives on
                // channel 4.
                reply = new TLVList(WaitSnac(so, 0x17, 0x03).data);
            }
            else
            {
                // Only as many key bytes are used as the password has; a 3-byte password is XOR'ed
                // with ROAST[0..2] and sent as 3 bytes.
                byte[] pw = Cp.GetBytes(loginPass);
                for (int i = 0; i < pw.Length; i++)
                    pw[i] ^= ROAST[i % ROAST.Length];
                Tlv(ms, 0x0002, pw);
                ClientIdent(ms);
                SendFlap(so, 1, Concat(HELLO, ms.ToArray()));
                // On this path the reply arrives as a channel-4 FLAP. Asking ReadFlap for channel
                // 4 returns it instead of treating it as a close.
                reply = new TLVList(ReadFlap(so, 4).data);
            }
            // TLV 8 is a refusal. Its word becomes the ProtocolFailure code, so a refused login is
            // reported as fatal and not retried.
            if (reply[0x0008] != null)
                throw new ProtocolFailure(reply[0x0008].ReadWord(0).ToString());
            // TLV 5 is the BOS address and TLV 6 the cookie sent to it below; without both there
            // is nowhere to go.
            if (reply[0x0005] == null || reply[0x0006] == null)
                throw new ConnectionException("no BOS address in the auth reply");
            string bos = reply[0x0005].ToString();
            // The auth connection ends with a goodbye before the BOS connection opens, and Open
            // then replaces conn.
            Close(so, true);

            Notify(dalreNorProtocolState.ConnectingState, dalreNorProtocolStatus.Offline, "[cs]bos");
            // The address may carry a port after its last colon. "host:5191" gives host and 5191,
            // and an unparsable port gives 5190. Without a colon, loginPort is reused.
            int colon = bos.LastIndexOf(':');
            so = colon > 0 ? Open(bos.Substring(0, colon), ParsePort(bos.Substring(colon + 1), 5190), false, my)
                : Open(bos, ParsePort(loginPort, 5190), false, my);
            ReadFlap(so, 1);
            ms = new MemoryStream();
            // The cookie is sent back unchanged as TLV 6, after HELLO.
            Tlv(ms, 0x0006, reply[0x0006].value);
            SendFlap(so, 1, Concat(HELLO, ms.ToArray()));
            // Other packets arriving while this waits still go through Dispatch.
            WaitSnac(so, 0x01, 0x03);
            Handshake(so);

            if (!settings_disablesrvlist)
            {
                Notify(dalreNorProtocolState.ConnectingState, dalreNorProtocolStatus.Offline, "[cs]contactlist");
                // 13/02 and 13/04 request the list, and the reply may span several 13/06 packets.
                Exchange(so, 0x13, 0x02);
                SendSnac(so, 0x13, 0x04, null);
                ArrayList items = new ArrayList();
                ICQFlap f;
                // Bit 0 of the low byte of the SNAC flags marks that more 13/06 packets follow;
                // the loop ends on the first packet without it.
                do
                {
                    f = WaitSnac(so, 0x13, 0x06);
                    ReadRoster(f, items);
                }
                while ((f.snacheader[5] & 0x01) != 0);
                // Merged only once all packets are in, so contacts missing from the whole list can
                // be told apart.
                MergeRoster(items);
                // 13/07 is sent only after the whole list has been merged.
                SendSnac(so, 0x13, 0x07, null);
            }
            else
                lock (sync)
                {
                    // Without a server list the cached ids are emptied, so NewId and the privacy
                    // check below see no server items.
                    ssiGroups.Clear();
                    ssiIds.Clear();
                    pdItemId = pdMode = 0;
                }

            // Presence of the contacts the server list does not cover.
            ArrayList local = new ArrayList();
            // Contacts without a server item id (ID 0), or every contact when the list is off, are
            // announced with 03/04 in batches of 100.
            foreach (ContactItem ci in Contacts())
                if (settings_disablesrvlist || ci.ID == 0)
                    local.Add(ci.uin);
            SendUinList(so, 0x03, 0x04, local);

            // Offline and Unknown cannot be sent as a status, so they fall back to Online.
            dalreNorProtocolStatus first = settings_changestatus ? settings_autostatus_set : dalreNorProtocolStatus.Online;
            if (first == dalreNorProtocolStatus.Offline || first == dalreNorProtocolStatus.Unknown)
                first = dalreNorProtocolStatus.Online;
            // Clearing first makes SyncVisible send the whole visible list as additions.
            lock (sync)
                visibleSent.Clear();
            // The status and, for Invisible, the visible list are sent before the 01/02 packet
            // below.
            SendSnac(so, 0x01, 0x1E, StatusBody(first));
            if (first == dalreNorProtocolStatus.Invisible)
                SyncVisible(so);
            ms = new MemoryStream();
            // 01/02 lists each family with its version followed by two fixed words.
            foreach (int fam in FAMILIES)
            {
                WriteWord(ms, fam);
                WriteWord(ms, fam == 0x01 || fam == 0x13 ? 4 : 1);
                WriteWord(ms, 0x0110);
                WriteWord(ms, 0x08E4);
            }
            SendSnac(so, 0x01, 0x02, ms);

            lock (sync)
            {
                // A SrvDisconnect or newer Connect during login abandons the session here instead
                // of marking it online; Fail then finds the session changed and stays silent.
                if (my != session)
                    throw new ConnectionException("closed while logging in");
                connecting = false;
                online = true;
                // With the defaults, 30 seconds gives a 30000 ms period, and each tick sends an
                // empty channel-5 FLAP.
                int ka = settings_SendKA && settings_KA_interval > 0 ? settings_KA_interval * 1000 : 0;
                if (ka > 0)
                    kaTimer = new Timer(KeepAliveTick, so, ka, ka);
            }
            // The inactivity timeout belongs to keep-alive: without it an idle link is silent.
            so.s.ReceiveTimeout = settings_SendKA && settings_KA_Timeout > 0 ? settings_KA_Timeout * 1000 : 0;
            // Posted with the status actually sent, which may differ from settings_autostatus_set
            // after the Offline/Unknown fallback.
            Notify(dalreNorProtocolState.ChangeProtocolState, first);
            // Sent only after online is set, because SendMeta goes through Send, which drops
            // everything while Bos() is null.
            SendMeta(0x003C, -1, null, 0);
            // A pdMode of 0 means the list had no permit/deny item and counts as mode 1 here.
            // SendPrivacyStatus also needs the session online, which is why this comes last.
            if (!settings_disablesrvlist && privacy_status != icqPrivacyStatus.None
                && (int)privacy_status != (pdMode == 0 ? 1 : pdMode))
                SendPrivacyStatus();
            return so;
        }

        // Service negotiation after the BOS sign-on, up to the contact list.
        private void Handshake(StateObject so)
        {
            // 01/17 lists the families with their versions, and the reply 01/18 is awaited before
            // rates are requested.
            MemoryStream ms = new MemoryStream();
            foreach (int fam in FAMILIES)
            {
                WriteWord(ms, fam);
                WriteWord(ms, fam == 0x01 || fam == 0x13 ? 4 : 1);
            }
            SendSnac(so, 0x01, 0x17, ms);
            WaitSnac(so, 0x01, 0x18);
            // The rate reply starts with a big-endian class count, and 01/08 acknowledges classes
            // 1 to that count. A count of 5 gives the words 1 to 5. A reply shorter than two bytes
            // gives an empty body.
            ICQFlap rates = Exchange(so, 0x01, 0x06);
            ms = new MemoryStream();
            for (int i = 1; rates.data.Length >= 2 && i <= rates.data[0] * 256 + rates.data[1]; i++)
                WriteWord(ms, i);
            SendSnac(so, 0x01, 0x08, ms);
            Exchange(so, 0x02, 0x02);
            // Capabilities are sent during the handshake, so the session starts with the current
            // CapsBody.
            SendSnac(so, 0x02, 0x04, CapsBody());
            Exchange(so, 0x03, 0x02);
            Exchange(so, 0x04, 0x04);
            // 04/02 parameters: a zero channel word, a flags dword that depends on
            // typing_notify_support, then fixed limit words.
            ms = new MemoryStream();
            WriteWord(ms, 0);
            WriteDWord(ms, typing_notify_support ? 0x0000000BU : 0x00000003U);
            WriteWord(ms, 0x1F40);
            WriteWord(ms, 0x03E7);
            WriteWord(ms, 0x03E7);
            WriteDWord(ms, 0);
            SendSnac(so, 0x04, 0x02, ms);
            Exchange(so, 0x09, 0x02);
        }

        // Sends an empty request and waits for its reply, the next subtype.
        private ICQFlap Exchange(StateObject so, int family, int subtype)
        {
            // Used only where the reply subtype is the request subtype plus one. An error reply
            // (subtype 1) from the same family makes WaitSnac throw.
            SendSnac(so, family, subtype, null);
            return WaitSnac(so, family, subtype + 1);
        }

        private void KeepAliveTick(object state)
        {
            // The timer's state is the BOS connection it was started for.
            StateObject so = (StateObject)state;
            // A tick that races with Detach or a newer session finds conn replaced and sends
            // nothing.
            if (!online || so != conn)
                return;
            // A failed send is only logged; the session thread finds the broken socket on its own
            // read.
            try { SendFlap(so, 5, new byte[0]); }
            catch (Exception ex) { Log("#icq keep-alive: " + ex.Message); }
        }
        #endregion

        #region Own status, privacy, xStatus
        public void SendStatus(dalreNorProtocolStatus s)
        {
            // These two are never sent; SrvDisconnect ends a session.
            if (s == dalreNorProtocolStatus.Offline || s == dalreNorProtocolStatus.Unknown)
                return;
            // Remembered even while offline, so the next login starts with this status. Online
            // clears settings_changestatus because Login falls back to Online anyway.
            settings_autostatus_set = s;
            settings_changestatus = s != dalreNorProtocolStatus.Online;
            // While offline, only the stored settings change.
            StateObject so = Bos();
            if (so == null)
                return;
            try
            {
                SendSnac(so, 0x01, 0x1E, StatusBody(s));
                if (s == dalreNorProtocolStatus.Invisible)
                    SyncVisible(so);
            }
            catch (Exception ex)
            {
                Log("#icq SendStatus: " + ex.Message);
                // After a send failure no ChangeProtocolState is posted, so listeners keep the
                // previous status.
                return;
            }
            Notify(dalreNorProtocolState.ChangeProtocolState, s);
        }

        public void Set_xStatus(icqXStatus x)
        {
            // Stored first so the next Handshake sends it; the immediate 02/04 is dropped by Send
            // while offline.
            xstatus = x;
            Send(0x02, 0x04, CapsBody(), 0);
        }

        /// <summary>
        /// Writes privacy_status into the permit/deny item of the server list. While offline it is
        /// applied after the next contact list load.
        /// </summary>
        public void SendPrivacyStatus()
        {
            if (settings_disablesrvlist || privacy_status == icqPrivacyStatus.None || Bos() == null)
                return;
            int iid, subtype;
            lock (sync)
            {
                // An existing permit/deny item is modified (0x09); otherwise one is added (0x08)
                // under a fresh id.
                subtype = pdItemId != 0 ? 0x09 : 0x08;
                if (pdItemId == 0)
                    pdItemId = NewId(ssiIds);
                iid = pdItemId;
                // Updated at once so that a later comparison in Login sees the new mode.
                pdMode = (int)privacy_status;
            }
            MemoryStream tlv = new MemoryStream();
            // TLV 0xCA holds the privacy value as one byte, in a type-4 item with an empty name in
            // group 0.
            Tlv(tlv, 0x00CA, new byte[] { (byte)privacy_status });
            // 13/11 and 13/12 bracket the list change; SaveContact and RemoveContact use the same
            // pattern.
            Send(0x13, 0x11, null, 0);
            Send(0x13, subtype, SsiItem("", 0, iid, 4, tlv.ToArray()), 0);
            Send(0x13, 0x12, null, 0);
        }

        // TLV 6 of 01/1E: the flags (webaware 0x0001, show IP 0x0002) in the high word.
        private MemoryStream StatusBody(dalreNorProtocolStatus s)
        {
            int i = Array.IndexOf(ST_LIST, s);
            MemoryStream ms = new MemoryStream();
            WriteWord(ms, 0x0006);
            WriteWord(ms, 4);
            // With webaware and showip both true the flags word is 0x0003. The status code from
            // ST_CODES follows as the low word.
            WriteWord(ms, (status_webaware ? 0x0001 : 0) | (status_showip ? 0x0002 : 0));
            WriteWord(ms, ST_CODES[i < 0 ? 0 : i]);
            return ms;
        }

        private static dalreNorProtocolStatus DecodeStatus(int code)
        {
            // The invisible bit is checked first and wins over every other bit.
            if ((code & 0x0100) != 0)
                return dalreNorProtocolStatus.Invisible;
            // Extended statuses are matched as exact values before the bit tests. 0x2001, for
            // example, has bit 0 set and would otherwise decode as Away.
            for (int i = 7; i < ST_CODES.Length; i++)
                if (ST_CODES[i] == code)
                    return ST_LIST[i];
            // Bits are tested in priority order. 0x0031 carries the FreeForChat, Occupied and Away
            // bits and decodes as FreeForChat.
            if ((code & 0x0020) != 0) return dalreNorProtocolStatus.FreeForChat;
            if ((code & 0x0002) != 0) return dalreNorProtocolStatus.DND;
            if ((code & 0x0010) != 0) return dalreNorProtocolStatus.Occupied;
            if ((code & 0x0004) != 0) return dalreNorProtocolStatus.NA;
            if ((code & 0x0001) != 0) return dalreNorProtocolStatus.Away;
            return dalreNorProtocolStatus.Online;
        }

        private MemoryStream CapsBody()
        {
            MemoryStream caps = new MemoryStream();
            if (settings_public_utf8_property)
                caps.Write(CAP_UTF8, 0, 16);
            caps.Write(CAP_RELAY, 0, 16);
            if (typing_notify_support)
                caps.Write(CAP_TYPING, 0, 16);
            // The range check keeps CAP_XSTATUS[(int)xstatus - 1] within bounds; xstatus 3 sends
            // the third GUID.
            if (xstatus > icqXStatus.None && (int)xstatus <= CAP_XSTATUS.Length)
                caps.Write(CAP_XSTATUS[(int)xstatus - 1], 0, 16);
            // CAP_OWN always ends the list.
            caps.Write(CAP_OWN, 0, 16);
            MemoryStream ms = new MemoryStream();
            // All capabilities go in one TLV 5 at 16 bytes each. With UTF-8 and typing on and no
            // xStatus, that is 64 bytes.
            Tlv(ms, 0x0005, caps.ToArray());
            return ms;
        }

        // Brings the server's visible list in line with the contacts marked 'view in invisible'.
        private void SyncVisible(StateObject so)
        {
            ArrayList want = new ArrayList(), add = new ArrayList(), remove = new ArrayList();
            foreach (ContactItem ci in Contacts())
                if (ci.invList)
                    want.Add(ci.uin);
            lock (sync)
            {
                // Only the difference from visibleSent is sent. With visibleSent {A, B} and want
                // {B, C}, C goes out in 09/05 and A in 09/06.
                foreach (string u in want)
                    if (!visibleSent.Contains(u))
                        add.Add(u);
                foreach (string u in visibleSent)
                    if (!want.Contains(u))
                        remove.Add(u);
                visibleSent = want;
            }
            SendUinList(so, 0x09, 0x05, add);
            SendUinList(so, 0x09, 0x06, remove);
        }
        #endregion

        #region Messages
        /// <summary>
        /// Sends a channel-1 message: UTF-16BE (charset 2) when unicode, else the codepage
        /// (charset 0). Asks for a server ack and offline storage.
        /// </summary>
        public void SendMessage(string uin, string text, bool unicode)
        {
            // Empty or null text sends nothing.
            if (text == null || text == "")
                return;
            // Unicode text is UTF-16BE, so "hi" becomes 4 bytes; otherwise the text goes through
            // Cp.
            byte[] body = unicode ? Encoding.BigEndianUnicode.GetBytes(text) : Cp.GetBytes(text);
            MemoryStream frag = new MemoryStream();
            // Seven fixed bytes precede the text fragment's length word. OnMessage, reading the
            // same layout, skips any fragment whose id is not 1.
            frag.Write(new byte[] { 0x05, 0x01, 0x00, 0x01, 0x01, 0x01, 0x01 }, 0, 7);
            // The length counts the charset and subset words plus the text, so "hi" in Unicode
            // gives 8.
            WriteWord(frag, body.Length + 4);
            WriteWord(frag, unicode ? 0x0002 : 0x0000);
            WriteWord(frag, 0x0000);
            frag.Write(body, 0, body.Length);
            MemoryStream ms = new MemoryStream();
            byte[] cookie = new byte[8];
            // An eight-byte random cookie opens the message body.
            new Random().NextBytes(cookie);
            ms.Write(cookie, 0, 8);
            // Channel 1, then the byte-length UIN and the text fragments in TLV 2.
            WriteWord(ms, 1);
            bindata.WriteString(ms, uin);
            Tlv(ms, 0x0002, frag.ToArray());
            Tlv(ms, 0x0003, new byte[0]);
            Tlv(ms, 0x0006, new byte[0]);
            // Sent through Send, so a message while offline is dropped and only the log would show
            // a failed send.
            Send(0x04, 0x06, ms, 0);
        }

        // 04/07: channel 1 text fragments, or a channel 4 typed ICQ message.
        private void OnMessage(ICQFlap f)
        {
            MemoryStream ms = new MemoryStream(f.data);
            // Skips the eight-byte cookie to reach the channel word.
            ms.Seek(8, SeekOrigin.Begin);
            int channel = bindata.ReadWord(ms);
            string uin = bindata.ReadString(ms);
            // One word is skipped. The count that follows gives the number of TLVs in a block that
            // is parsed only to move past it.
            bindata.ReadWord(ms);
            int count = bindata.ReadWord(ms);
            if (count > 0)
                new TLVList(ms, count);
            // The remaining TLVs hold the message: TLV 2 on channel 1 and TLV 5 on channel 4.
            TLVList tlvs = new TLVList(ms);
            if (channel == 1 && tlvs[0x0002] != null)
            {
                MemoryStream frag = new MemoryStream(tlvs[0x0002].value);
                // A fragment is an id byte, a version byte, a length word and its data. The loop
                // stops when fewer than four bytes remain.
                while (frag.Length - frag.Position >= 4)
                {
                    int id = frag.ReadByte();
                    frag.ReadByte();
                    int len = bindata.ReadWord(frag);
                    // Only the first text fragment (id 1) is delivered. Other fragments, and text
                    // fragments shorter than four bytes, are skipped by their length.
                    if (id == 0x01 && len >= 4)
                    {
                        int charset = bindata.ReadWord(frag);
                        bindata.ReadWord(frag);
                        byte[] text = new byte[len - 4];
                        frag.Read(text, 0, text.Length);
                        // Charset 2 is UTF-16BE and anything else goes through Cp; trailing NUL
                        // characters are trimmed.
                        Encoding enc = charset == 2 ? Encoding.BigEndianUnicode : Cp;
                        Deliver(uin, dalreNorMessageType.Message, enc.GetString(text).TrimEnd('\0'));
                        return;
                    }
                    frag.Seek(len, SeekOrigin.Current);
                }
            }
            else if (channel == 4 && tlvs[0x0005] != null)
            {
                MemoryStream body = new MemoryStream(tlvs[0x0005].value);
                // Skips four bytes to the type byte; the byte after the type is ignored.
                body.Seek(4, SeekOrigin.Begin);
                int type = body.ReadByte();
                body.ReadByte();
                OnTypedMessage(uin, type, ReadLnts(body));
            }
        }

        // ICQ typed messages (channel 4 and offline): text, URL, auth request/reply, added. Fields
        // of the multi-part types are separated by byte 0xFE; the reason comes last.
        private void OnTypedMessage(string uin, int type, string text)
        {
            // The 0xFE separator is turned into a character through the same code page as the
            // text, so it matches whatever ReadLnts produced for that byte.
            string[] parts = text.Split(Cp.GetString(new byte[] { 0xFE })[0]);
            switch ((icqMessageTypes)type)
            {
                case icqMessageTypes.MTYPE_PLAIN:
                case icqMessageTypes.MTYPE_URL:
                    // Multi-part text is joined with single spaces. Types not listed in this
                    // switch are ignored.
                    Deliver(uin, dalreNorMessageType.Message, String.Join(" ", parts));
                    break;
                case icqMessageTypes.MTYPE_AUTHREQ:
                    // Only the last part, the reason, is passed on; an empty reason becomes the
                    // default text in DeliverAuthRequest.
                    DeliverAuthRequest(uin, parts[parts.Length - 1]);
                    break;
                case icqMessageTypes.MTYPE_AUTHDENY:
                case icqMessageTypes.MTYPE_AUTHOK:
                    // The whole unsplit text becomes the reason.
                    DeliverAuthReply(uin, type == (int)icqMessageTypes.MTYPE_AUTHOK, text);
                    break;
                case icqMessageTypes.MTYPE_ADDED:
                    Deliver(uin, dalreNorMessageType.None, Lang("[icq]youwereadded"));
                    break;
            }
        }

        private void DeliverAuthRequest(string uin, string reason)
        {
            // The default text keeps the request from being dropped by Deliver's empty-text check.
            Deliver(uin, dalreNorMessageType.AuthRequest, reason != "" ? reason : Lang("[icq]authrequest"));
        }

        private void DeliverAuthReply(string uin, bool granted, string reason)
        {
            // Granted with reason "ok" gives the granted text, then ": ok"; with no reason, just
            // the text.
            string text = Lang(granted ? "[icq]authgranted" : "[icq]authdenied");
            Deliver(uin, dalreNorMessageType.None, reason != "" ? text + ": " + reason : text);
        }

        // The time an offline message was sent (local), while it is delivered; else MinValue.
        private DateTime sentTime = DateTime.MinValue;

        // Raises an incoming message from uin, adding an unknown sender to the contact list first,
        // stamped with the time it arrives or, for an offline message, the time it was sent.
        private void Deliver(string uin, dalreNorMessageType type, string text)
        {
            // Empty text is dropped, which is why the auth helpers substitute default texts.
            if (text == null || text == "")
                return;
            dalreNorMessage m = new dalreNorMessage();
            // Both from and to are the sender. GetOrAdd may add the sender to cList and post
            // ContactsChanged before this message.
            m.frommsg = m.tomsg = GetOrAdd(uin);
            m.type = type;
            m.msgtext = text;
            // When interface_showtime is off the time is empty. Otherwise it is the short local
            // time, taken from sentTime while OnMeta delivers an offline message.
            m.msgtime = ConfigParser.Instance.ReadBoolValue("interface_showtime", true) ? (sentTime != DateTime.MinValue ? sentTime : DateTime.Now).ToShortTimeString() : "";
            Post(EvKind.Message, m);
        }

        private void OnTyping(ICQFlap f)
        {
            MemoryStream ms = new MemoryStream(f.data);
            // Skips ten bytes to the byte-length UIN.
            ms.Seek(10, SeekOrigin.Begin);
            ContactItem ci = Find(bindata.ReadString(ms));
            // Typing from senders who are not contacts, and any typing while typing_notify_support
            // is off, is ignored.
            if (ci == null || !typing_notify_support)
                return;
            // Value 2 marks typing as "ON"; any other value clears it.
            ci.TypingNotify = bindata.ReadWord(ms) == 2 ? "ON" : "";
            Post(EvKind.Contact, ci);
        }
        #endregion

        #region Presence
        // 03/0B: status from TLV 6; Unicode support, xStatus and client from the capabilities.
        private void OnUserOnline(ICQFlap f)
        {
            MemoryStream ms = new MemoryStream(f.data);
            // Presence of UINs that are not ICQ contacts in cList is ignored.
            ContactItem ci = Find(bindata.ReadString(ms));
            if (ci == null)
                return;
            bindata.ReadWord(ms);
            int count = bindata.ReadWord(ms);
            // With no TLVs an empty list is parsed, so the lookups below find nothing.
            TLVList tlvs = count > 0 ? new TLVList(ms, count) : new TLVList(new byte[0]);
            TLVData st = tlvs[0x0006];
            // The status word sits at offset 2 of TLV 6, after the flags word. A missing or
            // shorter TLV means plain Online.
            ci.status = st != null && st.Length >= 4 ? DecodeStatus(st.ReadWord(2)) : dalreNorProtocolStatus.Online;
            TLVData caps = tlvs[0x000D];
            // Without TLV 0x0D, the Unicode, xStatus and client values from earlier presence are
            // kept.
            if (caps != null)
            {
                ci.ClientSupportUnicode = HasCap(caps.value, CAP_UTF8);
                ci.xStatus = "";
                // If several xStatus GUIDs appear, the last in table order wins; the stored text
                // is the 1-based index, ';', the enum name and ';'.
                for (int i = 0; i < CAP_XSTATUS.Length; i++)
                    if (HasCap(caps.value, CAP_XSTATUS[i]))
                        ci.xStatus = (i + 1).ToString() + ";" + ((icqXStatus)(i + 1)).ToString() + ";";
                // Marks are searched in the ASCII text of all capabilities together, not GUID by
                // GUID.
                string ascii = Encoding.ASCII.GetString(caps.value);
                ci.ClientID = "";
                for (int i = 0; i < CLIENT_MARKS.Length; i++)
                    if (ascii.IndexOf(CLIENT_MARKS[i]) >= 0)
                        ci.ClientID = CLIENT_IDS[i];
            }
            Post(EvKind.Contact, ci);
        }

        private void OnUserOffline(ICQFlap f)
        {
            ContactItem ci = Find(bindata.ReadString(new MemoryStream(f.data)));
            if (ci == null)
                return;
            ci.status = dalreNorProtocolStatus.Offline;
            // xStatus and typing mean nothing for an offline contact.
            ci.xStatus = ci.TypingNotify = "";
            Post(EvKind.Contact, ci);
        }

        /// <summary>
        /// Starts presence tracking (03/04) for a contact added locally.
        /// </summary>
        public void SendAddedcontact(string uin)
        {
            StateObject so = Bos();
            if (so == null)
                return;
            // A failure is only logged; the contact stays untracked until the next login announces
            // it.
            try { SendUinList(so, 0x03, 0x04, new ArrayList(new string[] { uin })); }
            catch (Exception ex) { Log("#icq SendAddedcontact: " + ex.Message); }
        }

        // Per-contact state that means nothing once the session is gone.
        private void ClearVolatile()
        {
            // Runs after a session ends, whether by SrvDisconnect or by Fail.
            foreach (ContactItem ci in Contacts())
                ci.TypingNotify = ci.xStatus = "";
        }
        #endregion

        #region Info, auth
        /// <summary>
        /// Sends a full-info meta request; the reply is raised as an InfoReply message from ci.
        /// </summary>
        public void RequestInfo(ContactItem ci)
        {
            uint target;
            // Only a numeric UIN fits the meta request; anything else returns without sending.
            if (ci == null || !UInt32.TryParse(ci.uin, out target))
                return;
            // The reply message is built now and filled in by OnMeta, silent and with an empty
            // time.
            dalreNorMessage m = new dalreNorMessage();
            m.frommsg = m.tomsg = ci;
            m.type = dalreNorMessageType.InfoReply;
            m.InterfaceNotification = dalreNorMessageNotificationType.Silent;
            m.msgtime = "";
            m.info = new dalreNorContactInfo();
            m.info.ci = ci;
            // Reflection sets every INFO_FIELDS field to "" so a reply without data leaves no
            // nulls. Each name must be a public field of dalreNorContactInfo, or GetField returns
            // null and SetValue throws.
            foreach (string field in INFO_FIELDS)
                typeof(dalreNorContactInfo).GetField(field).SetValue(m.info, "");
            MemoryStream arg = new MemoryStream();
            // The target UIN is written little-endian, like every value inside the meta block.
            bindata.WriteRDWord(arg, target);
            // The same id becomes the SNAC request id and the meta sequence; OnMeta finds this
            // entry again by the SNAC id.
            uint req = NextReq();
            ci.RequestID = (int)req;
            // Registered before sending so that a quick reply cannot arrive before the entry
            // exists.
            lock (sync)
                pendingInfo[req] = m;
            // When SendMeta reports the request was not sent, because of being offline or a send
            // failure, the entry is removed again.
            if (!SendMeta(0x07D0, 0x04B2, arg, req))
                lock (sync)
                    pendingInfo.Remove(req);
        }

        public void SendAuthRequest(ContactItem ci, string reason)
        {
            MemoryStream ms = new MemoryStream();
            // Layout: byte-length UIN, word-length UTF-8 reason, then a zero word. Send drops it
            // while offline.
            bindata.WriteString(ms, ci.uin);
            WriteWString(ms, reason);
            WriteWord(ms, 0);
            Send(0x13, 0x18, ms, 0);
        }

        public void SendAuthReply(ContactItem ci, string reason, bool grant)
        {
            MemoryStream ms = new MemoryStream();
            bindata.WriteString(ms, ci.uin);
            // 1 grants and 0 refuses; the reason follows.
            ms.WriteByte(grant ? (byte)1 : (byte)0);
            WriteWString(ms, reason);
            Send(0x13, 0x1A, ms, 0);
        }

        // 15/03: offline messages (0x41, end 0x42) and info replies (0x07DA). The white-pages
        // results (0x01A4/0x01AE) belong to SearchEm, which reads them from OnIncomingPacket.
        private void OnMeta(ICQFlap f)
        {
            // Fourteen bytes is the smallest body that holds the ten header bytes and the type and
            // sequence words read below.
            if (f.data.Length < 14)
                return;
            // Bit 0 of the flags marks that more reply parts follow.
            bool more = (f.snacheader[5] & 0x01) != 0;
            uint req = ReqId(f);
            MemoryStream ms = new MemoryStream(f.data);
            // Mirrors SendMeta: TLV 1 type and length, the little-endian inner length and the
            // owner UIN take ten bytes, followed by type and sequence.
            ms.Seek(10, SeekOrigin.Begin);
            int type = bindata.ReadRWord(ms);
            bindata.ReadRWord(ms);
            if (type == 0x0041)
            {
                // The sender UIN is two little-endian words, low word first: words 0x5678 and
                // 0x1234 give 0x12345678.
                uint from = bindata.ReadRWord(ms) | (uint)bindata.ReadRWord(ms) << 16;
                int year = bindata.ReadRWord(ms);
                // Year, then month, day, hour and minute bytes, taken as UTC and converted to
                // local time.
                sentTime = new DateTime(year, ms.ReadByte(), ms.ReadByte(), ms.ReadByte(), ms.ReadByte(), 0, DateTimeKind.Utc).ToLocalTime();
                int mtype = ms.ReadByte();
                ms.ReadByte();
                OnTypedMessage(from.ToString(), mtype, ReadLnts(ms));
                // Reset right after delivery so that later live messages get their arrival time.
                sentTime = DateTime.MinValue;
            }
            // 0x42 ends the offline batch and is answered with a 0x3E meta request.
            if (type == 0x0042)
                SendMeta(0x003E, -1, null, 0);
            if (type != 0x07DA)
                return;
            int subtype = bindata.ReadRWord(ms);
            dalreNorMessage m;
            lock (sync)
            {
                // A multi-part reply keeps its entry until the last part arrives.
                m = (dalreNorMessage)pendingInfo[req];
                if (m != null && !more)
                    pendingInfo.Remove(req);
            }
            // Search results, and replies to requests not made by RequestInfo, are left to
            // OnIncomingPacket handlers.
            if (m == null || subtype == 0x01A4 || subtype == 0x01AE)
                return;
            dalreNorContactInfo info = m.info;
            // A leading byte of 0x0A means the strings follow in INFO_FIELDS order; any other byte
            // marks the contact as not found.
            if (subtype == 0x00C8 && ms.ReadByte() == 0x0A)
                foreach (string field in INFO_FIELDS)
                    typeof(dalreNorContactInfo).GetField(field).SetValue(info, ReadLnts(ms));
            else if (subtype == 0x00C8)
                info.other = Lang("[icq]infonotfound");
            // Earlier parts only fill info; the message is posted once, after the last part.
            if (more)
                return;
            // The message text is the nickname, or the UIN when the reply had no nickname.
            m.msgtext = info.nickname != "" ? info.nickname : m.frommsg.uin;
            Post(EvKind.Message, m);
        }

        // Sends a 15/02 meta request whose sequence is the low word of its SNAC request id (0 = a
        // new one); subtype -1 means none. False when not sent.
        private bool SendMeta(int type, int subtype, MemoryStream args, uint req)
        {
            uint own;
            // A loginUIN that does not parse leaves own as 0.
            UInt32.TryParse(loginUIN, out own);
            if (req == 0)
                req = NextReq();
            MemoryStream meta = new MemoryStream();
            // Inner block: owner, type, sequence and the optional subtype, all little-endian.
            bindata.WriteRDWord(meta, own);
            bindata.WriteRWord(meta, (ushort)type);
            bindata.WriteRWord(meta, (ushort)req);
            if (subtype >= 0)
                bindata.WriteRWord(meta, (ushort)subtype);
            if (args != null)
                args.WriteTo(meta);
            MemoryStream ms = new MemoryStream();
            // Outer TLV 1: its length counts the inner length word plus the block. A 10-byte
            // block, with a subtype and no arguments, gives 12.
            WriteWord(ms, 0x0001);
            WriteWord(ms, (int)meta.Length + 2);
            bindata.WriteRWord(ms, (ushort)meta.Length);
            meta.WriteTo(ms);
            // req is also the SNAC request id, which lets OnMeta match the reply through ReqId.
            return Send(0x15, 0x02, ms, req);
        }
        #endregion

        #region Server contact list
        /// <summary>
        /// Adds ci to the server list in its group, creating the group when the server does not
        /// know it (a locally created group); ci.ID and ci.grouptag are set on success, and the
        /// other contacts of a new group are re-tagged with its id. A contact already on the list
        /// keeps its item id: it is moved out of its old group, or updated in the same group.
        /// </summary>
        public void SaveContact(ContactItem ci)
        {
            if (ci == null || settings_disablesrvlist || Bos() == null)
                return;
            ulong oldTag = ci.grouptag;
            // An empty or null group name becomes "General".
            string group = ci.group != null && ci.group != "" ? ci.group : "General";
            int gid = 0, iid, oldGid = 0;
            bool newGroup = false;
            string oldGroup;
            ArrayList gids = new ArrayList();
            lock (sync)
            {
                // A stored group tag below 0x8000 that the server knows wins; otherwise a group
                // with the same name is looked for.
                if (oldTag > 0 && oldTag < 0x8000 && ssiGroups.ContainsKey((int)oldTag))
                    gid = (int)oldTag;
                foreach (DictionaryEntry de in ssiGroups)
                    if (gid == 0 && (string)de.Value == group)
                        gid = (int)de.Key;
                // No match creates the group locally under a fresh id; the server learns of it in
                // the batch below.
                if (gid == 0)
                {
                    gid = NewId(ssiGroups);
                    ssiGroups[gid] = group;
                    newGroup = true;
                }
                // Re-read so a match by tag uses the server's group name.
                group = (string)ssiGroups[gid];
                // oldGid is the server group that holds ci's item now, or 0 when ci has no known
                // item.
                if (ci.ID != 0 && ssiIds[(int)ci.ID] is int && ssiGroups.ContainsKey(ssiIds[(int)ci.ID]))
                    oldGid = (int)ssiIds[(int)ci.ID];
                // ssiGroups never holds id 0, so oldGroup is null when oldGid is 0; it is only
                // used when oldGid is non-zero.
                oldGroup = (string)ssiGroups[oldGid];
                // A known item keeps its id; otherwise a new one is taken.
                iid = oldGid != 0 ? (int)ci.ID : NewId(ssiIds);
                // Reserved in ssiIds at once, so a concurrent NewId cannot hand it out again.
                ssiIds[iid] = gid;
                // A copy of all group ids, for the root group's member list when a group is added.
                gids.AddRange(ssiGroups.Keys);
            }
            // Member ids of the target group other than ci, with ci's item id added at the end.
            ArrayList members = GroupMembers(gid, ci);
            members.Add(iid);
            uint req = NextReq();
            // The callback runs on the session thread when the 13/0E ack with this id arrives; a
            // result of 0 is success.
            lock (sync)
                pendingSsi[req] = new Action<int>(delegate(int result)
                {
                    if (result != 0)
                        return;
                    // Contacts that shared ci's old tag move to the new group id and name, so a
                    // locally created group takes on its server id.
                    foreach (ContactItem c in Contacts())
                        if (c.grouptag == oldTag && oldTag != (ulong)gid && c != ci)
                        {
                            c.grouptag = (ulong)gid;
                            c.group = group;
                        }
                    ci.ID = (ulong)iid;
                    ci.grouptag = (ulong)gid;
                    ci.group = group;
                    Notify(dalreNorProtocolState.ContactsChanged);
                });
            MemoryStream alias = new MemoryStream();
            // Alias TLV 0x131 holds the nickname in UTF-8, or the UIN when the nickname is empty.
            Tlv(alias, 0x0131, Encoding.UTF8.GetBytes(ci.nickname != null && ci.nickname != "" ? ci.nickname : ci.uin));
            // The batch runs in order: start, new group item, removal from the old group and its
            // shortened member list, the buddy item, the target group's members, the root group
            // when a group was added, and end.
            Send(0x13, 0x11, null, 0);
            if (newGroup)
                Send(0x13, 0x08, SsiItem(group, gid, 0, 1, new byte[0]), 0);
            if (oldGid != 0 && oldGid != gid)
            {
                Send(0x13, 0x0A, SsiItem(ci.uin, oldGid, iid, 0, new byte[0]), 0);
                Send(0x13, 0x09, SsiItem(oldGroup, oldGid, 0, 1, MemberTlv(GroupMembers(oldGid, ci))), 0);
            }
            // Only the buddy item carries req, so the callback follows its ack. The other items
            // get fresh ids with no pending entry. The item is modified when it stays in its group
            // and added otherwise.
            Send(0x13, oldGid == gid ? 0x09 : 0x08, SsiItem(ci.uin, gid, iid, 0, alias.ToArray()), req);
            Send(0x13, 0x09, SsiItem(group, gid, 0, 1, MemberTlv(members)), 0);
            if (newGroup)
                Send(0x13, 0x09, SsiItem("", 0, 0, 1, MemberTlv(gids)), 0);
            Send(0x13, 0x12, null, 0);
        }

        /// <summary>
        /// Deletes ci's buddy item from the server list; ci.ID is reset on success and presence
        /// goes on through the client-side list.
        /// </summary>
        public void RemoveContact(ContactItem ci)
        {
            if (ci == null || ci.ID == 0 || settings_disablesrvlist || Bos() == null)
                return;
            // Only the low 16 bits of the tags serve as server ids.
            int gid = (int)(ci.grouptag & 0xFFFF), iid = (int)(ci.ID & 0xFFFF);
            string group;
            lock (sync)
                group = ssiGroups[gid] != null ? (string)ssiGroups[gid] : ci.group;
            ArrayList members = GroupMembers(gid, ci);
            uint req = NextReq();
            lock (sync)
                pendingSsi[req] = new Action<int>(delegate(int result)
                {
                    // Result 2 counts as done as well as 0, so the local item id is cleared in
                    // both cases.
                    if (result != 0 && result != 2)
                        return;
                    lock (sync)
                        ssiIds.Remove(iid);
                    ci.ID = 0;
                    Notify(dalreNorProtocolState.ContactsChanged);
                    // Presence then goes on through 03/04, as for any contact without a server
                    // item.
                    SendAddedcontact(ci.uin);
                });
            Send(0x13, 0x11, null, 0);
            Send(0x13, 0x0A, SsiItem(ci.uin, gid, iid, 0, new byte[0]), req);
            Send(0x13, 0x09, SsiItem(group, gid, 0, 1, MemberTlv(members)), 0);
            Send(0x13, 0x12, null, 0);
        }

        // Collects the items of one 13/06 packet as object[] { name, gid, iid, type, TLVList }.
        private void ReadRoster(ICQFlap f, ArrayList items)
        {
            MemoryStream ms = new MemoryStream(f.data);
            // One byte is skipped before the item count.
            ms.ReadByte();
            int count = bindata.ReadWord(ms);
            // Stops early when the packet ends before count items have been read.
            for (int i = 0; i < count && ms.Position < ms.Length; i++)
            {
                string name = bindata.ReadWString(ms);
                int gid = bindata.ReadWord(ms), iid = bindata.ReadWord(ms), type = bindata.ReadWord(ms);
                byte[] tlv = new byte[bindata.ReadWord(ms)];
                ms.Read(tlv, 0, tlv.Length);
                items.Add(new object[] { name, gid, iid, type, new TLVList(tlv) });
            }
        }

        // Merges the server list into cList: groups, buddies (ID, group, alias), permit items
        // ('view in invisible') and the permit/deny mode. Contacts not on the list get ID 0.
        private void MergeRoster(ArrayList items)
        {
            Hashtable groups = new Hashtable(), ids = new Hashtable(), buddies = new Hashtable();
            int pdId = 0, pd = 0;
            foreach (object[] it in items)
            {
                int gid = (int)it[1], iid = (int)it[2], type = (int)it[3];
                // Type 1 with a non-zero gid is a group, and the root group is skipped. Every
                // other item with a non-zero id goes into ids.
                if (type == 1 && gid != 0)
                    groups[gid] = it[0];
                else if (iid != 0)
                    ids[iid] = gid;
                TLVData mode = ((TLVList)it[4])[0x00CA];
                // A type-4 item holds the permit/deny mode in TLV 0xCA; if there are several, the
                // last one wins.
                if (type == 4)
                {
                    pdId = iid;
                    pd = mode != null && mode.Length > 0 ? mode.value[0] : 0;
                }
            }
            ConfigParser cfg = ConfigParser.Instance;
            // The lock is held while buddies are matched and new contacts are added.
            lock (cfg.cList.SyncRoot)
            {
                foreach (object[] it in items)
                {
                    string uin = (string)it[0];
                    int gid = (int)it[1], iid = (int)it[2], type = (int)it[3];
                    ContactItem ci = Find(uin);
                    // Type-2 items mark a contact as "view in invisible".
                    if (type == 2 && ci != null)
                        ci.invList = true;
                    // Only buddies (type 0) go further. A repeated UIN keeps its first item, and a
                    // UIN held by another protocol's contact is skipped.
                    if (type != 0 || buddies.ContainsKey(uin) || (ci == null && cfg.cList.ContainsKey(uin)))
                        continue;
                    if (ci == null)
                    {
                        ci = new ContactItem();
                        ci.uin = ci.nickname = uin;
                        ci.status = dalreNorProtocolStatus.Offline;
                        cfg.cList[uin] = ci;
                    }
                    buddies[uin] = ci;
                    ci.pID = PROTOCOL;
                    ci.ID = (ulong)iid;
                    ci.grouptag = (ulong)gid;
                    ci.group = groups[gid] != null ? (string)groups[gid] : "";
                    TLVData alias = ((TLVList)it[4])[0x0131];
                    // The server alias replaces only an empty nickname or one equal to the UIN.
                    if (alias != null && alias.Length > 0 && (ci.nickname == "" || ci.nickname == ci.uin))
                        ci.nickname = Encoding.UTF8.GetString(alias.value);
                    // Moves the contact id counter past every server id, so NewId starts above
                    // them.
                    cfg.settings_max_contact_id = Math.Max(cfg.settings_max_contact_id, (ulong)Math.Max(iid, gid));
                }
            }
            // Contacts absent from the list lose their item id; Login then tracks them with 03/04.
            foreach (ContactItem ci in Contacts())
                if (!buddies.ContainsKey(ci.uin))
                    ci.ID = 0;
            // The tables are replaced whole, so readers under sync never see a half-built list.
            lock (sync)
            {
                ssiGroups = groups;
                ssiIds = ids;
                pdItemId = pdId;
                pdMode = pd;
            }
            Notify(dalreNorProtocolState.ContactsChanged);
        }

        private void OnSsiAck(ICQFlap f)
        {
            Action<int> done;
            lock (sync)
            {
                // The entry is removed even when the ack is too short to carry a result; the
                // callback then does not run.
                done = pendingSsi[ReqId(f)] as Action<int>;
                pendingSsi.Remove(ReqId(f));
            }
            if (done != null && f.data.Length >= 2)
                done(f.data[0] * 256 + f.data[1]);
        }

        private static MemoryStream SsiItem(string name, int gid, int iid, int type, byte[] tlvs)
        {
            // Layout: word-length UTF-8 name, group id, item id, type, TLV length, then the TLVs.
            MemoryStream ms = new MemoryStream();
            WriteWString(ms, name);
            WriteWord(ms, gid);
            WriteWord(ms, iid);
            WriteWord(ms, type);
            WriteWord(ms, tlvs.Length);
            ms.Write(tlvs, 0, tlvs.Length);
            return ms;
        }

        // The item ids of the server contacts in group gid, but for except.
        private ArrayList GroupMembers(int gid, ContactItem except)
        {
            ArrayList members = new ArrayList();
            // Members are taken from the local contacts' ID and grouptag, not from ssiIds.
            foreach (ContactItem c in Contacts())
                if (c.ID != 0 && c.grouptag == (ulong)gid && c != except)
                    members.Add((int)c.ID);
            return members;
        }

        // TLV 0xC8 of a group item: the ids of its members.
        private static byte[] MemberTlv(ArrayList ids)
        {
            MemoryStream list = new MemoryStream(), ms = new MemoryStream();
            foreach (int id in ids)
                WriteWord(list, id);
            Tlv(ms, 0x00C8, list.ToArray());
            return ms.ToArray();
        }

        // A free id in 1..0x7FFF, taken from the contact id counter.
        private static int NewId(Hashtable used)
        {
            ConfigParser cfg = ConfigParser.Instance;
            int id;
            // The shared counter is incremented and masked, so 0x8000 becomes 0, which is skipped;
            // ids cycle through 1 to 0x7FFF, past those already in use.
            do
                id = (int)(++cfg.settings_max_contact_id & 0x7FFF);
            while (id == 0 || used.ContainsKey(id));
            return id;
        }
        #endregion

        #region Raw packets (SearchEm)
        /// <summary>
        /// A new stream holding a FLAP header (sequence and length filled in by PacketSend),
        /// positioned after it.
        /// </summary>
        public MemoryStream CreateFLAP(int channel)
        {
            MemoryStream ms = new MemoryStream();
            // Start byte 0x2A and the channel, then four zero bytes that SendRaw overwrites.
            ms.Write(new byte[] { 0x2A, (byte)channel, 0, 0, 0, 0 }, 0, 6);
            return ms;
        }

        /// <summary>
        /// Sends a stream from CreateFLAP on the BOS connection; dropped while not online.
        /// </summary>
        public void PacketSend(MemoryStream pck)
        {
            StateObject so = Bos();
            if (so == null)
                return;
            // A failure is only logged; the session thread finds a broken socket on its own read.
            try { SendRaw(so, pck); }
            catch (Exception ex) { Log("#icq PacketSend: " + ex.Message); }
        }
        #endregion

        #region Incoming dispatch
        private void Dispatch(ICQFlap f)
        {
            int channel = f.header[1];
            // Closed always throws, outside the try below, so a server goodbye ends the read loop
            // in Run.
            if (channel == 4)
                Closed(f);
            // Only SNACs with at least a ten-byte header are handled; other channels, such as
            // keep-alives, are ignored.
            if (channel != 2 || f.data.Length < 10)
                return;
            try
            {
                ParseSnac(f);
                // ms is read only by the auth and "added" cases; the other handlers build their
                // own streams.
                MemoryStream ms = new MemoryStream(f.data);
                // Family and subtype form one key, so 03/0B becomes 0x0003000B.
                switch (f.FamilyID << 16 | f.SubtypeID)
                {
                    case 0x0003000B: OnUserOnline(f); break;
                    case 0x0003000C: OnUserOffline(f); break;
                    case 0x00040007: OnMessage(f); break;
                    case 0x00040014: OnTyping(f); break;
                    case 0x00150003: OnMeta(f); break;
                    case 0x0013000E: OnSsiAck(f); break;
                    case 0x00130019:
                        DeliverAuthRequest(bindata.ReadString(ms), bindata.ReadWString(ms));
                        break;
                    case 0x0013001B:
                        string uin = bindata.ReadString(ms);
                        bool granted = ms.ReadByte() == 1;
                        // The reason is read only when more than one byte is left after the flag
                        // byte.
                        DeliverAuthReply(uin, granted, ms.Position < ms.Length - 1 ? bindata.ReadWString(ms) : "");
                        break;
                    case 0x0013001C:
                        Deliver(bindata.ReadString(ms), dalreNorMessageType.None, Lang("[icq]youwereadded"));
                        break;
                }
            }
            catch (Exception ex)
            {
                // A malformed packet is logged and skipped without ending the session.
                Log("#icq packet " + f.FamilyID.ToString("X2") + "/" + f.SubtypeID.ToString("X2") + ": " + ex.Message);
            }
        }

        // FLAP channel 4 from the server: a kick (TLV 9) or an error (TLV 8) is a protocol error;
        // anything else is a lost connection.
        private void Closed(ICQFlap f)
        {
            // Both refusal kinds throw ProtocolFailure; every other goodbye throws
            // ConnectionException, which Fail treats as retryable.
            TLVList tlvs = new TLVList(f.data);
            if (tlvs[0x0009] != null)
                throw new ProtocolFailure("anotherlogin");
            if (tlvs[0x0008] != null)
                throw new ProtocolFailure(tlvs[0x0008].ReadWord(0).ToString());
            throw new ConnectionException("closed by the server");
        }

        // Reads until the given SNAC arrives; other packets meanwhile get their normal handling.
        private ICQFlap WaitSnac(StateObject so, int family, int subtype)
        {
            // Used during login, when only one reply matters but presence or messages may already
            // arrive.
            while (true)
            {
                ICQFlap f = ReadFlap(so, 0);
                if (f.header[1] == 2 && f.data.Length >= 10)
                {
                    ParseSnac(f);
                    if (f.FamilyID == family && f.SubtypeID == subtype)
                        return f;
                    // Subtype 1 of the awaited family is an error reply and aborts the login as a
                    // network failure.
                    if (f.FamilyID == family && f.SubtypeID == 0x0001)
                        throw new ConnectionException("SNAC error " + family.ToString("X2") + "/01");
                }
                // A channel-4 FLAP still throws through Dispatch.
                Dispatch(f);
            }
        }

        // Splits off the SNAC header, and the length-prefixed block a 0x8000 flag announces.
        private static void ParseSnac(ICQFlap f)
        {
            // Returns at once for a packet already parsed, so one checked in WaitSnac and then
            // passed to Dispatch is not cut twice.
            if (f.snacheader != null)
                return;
            f.ParseSnacHeader();
            // With the flag bit set, the data starts with a word length and that many bytes; a
            // length of 6 drops the first eight bytes. Min keeps a bad length from reaching past
            // the end.
            if ((f.snacheader[4] & 0x80) != 0 && f.data.Length >= 2)
            {
                int skip = Math.Min(f.data.Length, 2 + f.data[0] * 256 + f.data[1]);
                byte[] rest = new byte[f.data.Length - skip];
                Array.Copy(f.data, skip, rest, 0, rest.Length);
                f.data = rest;
            }
        }

        private static uint ReqId(ICQFlap f)
        {
            byte[] h = f.snacheader;
            // Bytes 6 to 9 of the SNAC header, read big-endian, the same value SendSnac wrote.
            return (uint)(h[6] << 24 | h[7] << 16 | h[8] << 8 | h[9]);
        }
        #endregion

        #region Transport
        // Opens a TCP connection (through the proxy when set) with the connect timeout, and makes
        // it the current one unless the session was closed meanwhile.
        private StateObject Open(string host, int port, bool auth, int my)
        {
            StateObject so = new StateObject();
            so.AuthServ = auth;
            so.ConnectAddr = host;
            so.ConnectPort = port;
            so.pck = new MemoryStream();
            so.s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            so.s.NoDelay = true;
            // The connection becomes conn before connecting, so SrvDisconnect can close it
            // mid-connect. A session already replaced gets no connection.
            lock (sync)
            {
                if (my != session)
                {
                    so.s.Close();
                    throw new ConnectionException("closed while connecting");
                }
                conn = so;
            }
            bool proxy = settings_connectviaproxy && settings_proxyaddress != "";
            // With the defaults, 7 seconds gives 7000 ms; 0 means waiting without limit.
            int ms = settings_enable_connect_timeout && settings_connect_timeout > 0 ? settings_connect_timeout * 1000 : 0;
            try
            {
                // Through a proxy the TCP connect goes to the proxy, and the real host and port
                // are requested afterwards.
                IAsyncResult ar = so.s.BeginConnect(proxy ? settings_proxyaddress : host,
                    proxy ? ParsePort(settings_proxyport, 1080) : port, null, null);
                // On timeout the socket is closed before throwing.
                if (!ar.AsyncWaitHandle.WaitOne(ms > 0 ? ms : Timeout.Infinite))
                {
                    so.s.Close();
                    throw new ConnectionException("connect timeout");
                }
                so.s.EndConnect(ar);
            }
            catch (SocketException ex)
            {
                // Socket errors are wrapped as ConnectionException, so Fail treats them as
                // retryable network errors.
                throw new ConnectionException(ex.Message);
            }
            // The connect timeout also limits each read until Login sets the keep-alive timeout.
            so.s.ReceiveTimeout = ms;
            if (proxy && settings_proxytype.ToLower() == "http")
                HttpConnect(so.s, host, port);
            else if (proxy)
                Socks5Connect(so.s, host, port);
            return so;
        }

        // RFC 1928 CONNECT by host name, with RFC 1929 user/password when a login is set.
        private void Socks5Connect(Socket s, string host, int port)
        {
            // The greeting offers no authentication and, when a login is set, user/password as
            // well.
            s.Send(settings_proxylogin != "" ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 });
            byte[] r = Recv(s, 2);
            // Method 2 chosen by the proxy means user/password follows: version byte 1, then
            // byte-length login and password.
            if (r[1] == 2)
            {
                MemoryStream ms = new MemoryStream();
                ms.WriteByte(1);
                bindata.WriteString(ms, settings_proxylogin);
                bindata.WriteString(ms, settings_proxypass);
                s.Send(ms.ToArray());
                if (Recv(s, 2)[1] != 0)
                    throw new ConnectionException("socks5: authentication refused");
            }
            else if (r[1] != 0)
                throw new ConnectionException("socks5: no acceptable method");
            MemoryStream req = new MemoryStream();
            // CONNECT with address type 3, meaning a byte-length host name, then the port word.
            req.Write(new byte[] { 5, 1, 0, 3 }, 0, 4);
            bindata.WriteString(req, host);
            WriteWord(req, port);
            s.Send(req.ToArray());
            r = Recv(s, 4);
            if (r[1] != 0)
                throw new ConnectionException("socks5: connect refused (" + r[1] + ")");
            // Drains the bound address: 4 bytes for type 1, 16 for type 4, otherwise a length byte
            // and that many bytes, plus 2 for the port. Type 1 reads 6 bytes.
            Recv(s, (r[3] == 1 ? 4 : r[3] == 4 ? 16 : Recv(s, 1)[0]) + 2);
        }

        private void HttpConnect(Socket s, string host, int port)
        {
            string target = host + ":" + port;
            string req = "CONNECT " + target + " HTTP/1.0\r\nHost: " + target + "\r\n";
            if (settings_proxylogin != "")
                req += "Proxy-Authorization: Basic " + Convert.ToBase64String(
                    Encoding.ASCII.GetBytes(settings_proxylogin + ":" + settings_proxypass)) + "\r\n";
            s.Send(Encoding.ASCII.GetBytes(req + "\r\n"));
            StringBuilder head = new StringBuilder();
            // Reads one byte at a time so no tunnel data after the header is consumed; the loop
            // also stops after 8192 characters.
            while (!head.ToString().EndsWith("\r\n\r\n") && head.Length < 8192)
                head.Append((char)Recv(s, 1)[0]);
            // Only the status code is checked: "HTTP/1.0 200 Connection established" passes, and
            // any other code throws.
            string[] status = head.ToString().Split('\r')[0].Split(' ');
            if (status.Length < 2 || status[1] != "200")
                throw new ConnectionException("http proxy: " + String.Join(" ", status));
        }

        private static byte[] Recv(Socket s, int n)
        {
            byte[] b = new byte[n];
            // Loops until exactly n bytes have arrived; a read of zero bytes means the peer
            // closed.
            for (int got = 0, r; got < n; got += r)
                if ((r = s.Receive(b, got, n - got, SocketFlags.None)) <= 0)
                    throw new ConnectionException("connection closed");
            return b;
        }

        // Reads the next FLAP of the given channel (0 = any), skipping keep-alives meanwhile.
        // FLAPs are reassembled across reads in so.pck; each channel-2 payload is also handed to
        // OnIncomingPacket. A read timeout or a closed socket ends the connection.
        private ICQFlap ReadFlap(StateObject so, int channel)
        {
            while (true)
            {
                // GetBuffer returns the stream's backing array without copying, and only its first
                // Length bytes are valid.
                byte[] b = so.pck.GetBuffer();
                // The big-endian payload length sits in header bytes 4 and 5.
                int have = (int)so.pck.Length, len = have >= 6 ? b[4] << 8 | b[5] : 0;
                so.isHeader = have < 6;
                // Every FLAP starts with 0x2A; any other byte means the stream lost its framing.
                if (!so.isHeader && b[0] != 0x2A)
                    throw new ConnectionException("FLAP out of sync");
                // With 20 bytes buffered and a length of 10, a 16-byte FLAP is taken and the
                // remaining 4 bytes go to a fresh so.pck.
                if (!so.isHeader && have >= len + 6)
                {
                    ICQFlap f = new ICQFlap();
                    f.header = new byte[6];
                    f.data = new byte[len];
                    Array.Copy(b, 0, f.header, 0, 6);
                    Array.Copy(b, 6, f.data, 0, len);
                    so.pck = new MemoryStream();
                    so.pck.Write(b, len + 6, have - len - 6);
                    pckCount++;
                    if (ConfigParser.Instance.settings_WriteDebugLog)
                    {
                        Log("#icq in ch" + f.header[1]);
                        bindata.LogBufferInHex(f.data, f.data.Length);
                    }
                    // OnIncomingPacket gets its own copy with a capacity of at least 64 bytes, so
                    // handlers can use GetBuffer without touching f.
                    if (f.header[1] == 2 && OnIncomingPacket != null)
                    {
                        MemoryStream raw = new MemoryStream(Math.Max(len, 64));
                        raw.Write(f.data, 0, len);
                        Post(EvKind.Packet, raw);
                    }
                    if (channel == 0 || f.header[1] == channel)
                        return f;
                    // A channel-4 FLAP while another channel is awaited is a close and throws.
                    if (f.header[1] == 4)
                        Closed(f);
                    // Only keep-alives (channel 5) are skipped; any other unexpected channel
                    // aborts the connection.
                    if (f.header[1] != 5)
                        throw new ConnectionException("unexpected FLAP channel " + f.header[1]);
                    continue;
                }
                int n;
                try
                {
                    // Blocks for at most ReceiveTimeout; so.buffer is the connection's read
                    // buffer.
                    n = so.s.Receive(so.buffer);
                }
                catch (SocketException ex)
                {
                    // Both TimedOut and WouldBlock are reported as an inactivity timeout.
                    throw new ConnectionException(ex.SocketErrorCode == SocketError.TimedOut
                        || ex.SocketErrorCode == SocketError.WouldBlock ? "inactivity timeout" : ex.Message);
                }
                if (n <= 0)
                    throw new ConnectionException("connection closed");
                so.pck.Write(so.buffer, 0, n);
            }
        }

        private void SendFlap(StateObject so, int channel, byte[] data)
        {
            MemoryStream pck = CreateFLAP(channel);
            pck.Write(data, 0, data.Length);
            SendRaw(so, pck);
        }

        private uint SendSnac(StateObject so, int family, int subtype, MemoryStream body) { return SendSnac(so, family, subtype, body, 0); }

        private uint SendSnac(StateObject so, int family, int subtype, MemoryStream body, uint req)
        {
            // A zero req takes a fresh id, and the id used is returned.
            if (req == 0)
                req = NextReq();
            MemoryStream pck = CreateFLAP(2);
            // SNAC header: family, subtype, zero flags, request id.
            WriteWord(pck, family);
            WriteWord(pck, subtype);
            WriteWord(pck, 0);
            WriteDWord(pck, req);
            if (body != null)
                body.WriteTo(pck);
            SendRaw(so, pck);
            return req;
        }

        // Sends a SNAC on the BOS connection when online; false when dropped or failed (the reader
        // then sees the broken socket).
        private bool Send(int family, int subtype, MemoryStream body, uint req)
        {
            // Bos() is read once, so the whole send uses one connection even if the session
            // changes meanwhile.
            StateObject so = Bos();
            try
            {
                if (so != null)
                    SendSnac(so, family, subtype, body, req);
                return so != null;
            }
            catch (Exception ex)
            {
                Log("#icq send " + family.ToString("X2") + "/" + subtype.ToString("X2") + ": " + ex.Message);
                return false;
            }
        }

        // Fills in the FLAP sequence and length and sends the whole stream.
        private void SendRaw(StateObject so, MemoryStream pck)
        {
            byte[] b = pck.ToArray();
            // The length excludes the six header bytes.
            b[4] = (byte)((b.Length - 6) >> 8);
            b[5] = (byte)(b.Length - 6);
            // The sequence number and the socket write share one lock, so FLAPs leave in the order
            // of their numbers.
            lock (sendLock)
            {
                // The ushort wraps from 65535 to 0.
                flapSeq++;
                b[2] = (byte)(flapSeq >> 8);
                b[3] = (byte)flapSeq;
                so.s.Send(b);
            }
            if (ConfigParser.Instance.settings_WriteDebugLog)
            {
                Log("#icq out ch" + b[1]);
                bindata.LogBufferInHex(b, b.Length);
            }
        }

        // Sends byte-length UINs (03/04, 09/05, 09/06) in packets of at most 100.
        private void SendUinList(StateObject so, int family, int subtype, ArrayList uins)
        {
            // 250 UINs go out as three SNACs of 100, 100 and 50; an empty list sends nothing.
            for (int i = 0; i < uins.Count; i += 100)
            {
                MemoryStream ms = new MemoryStream();
                for (int j = i; j < uins.Count && j < i + 100; j++)
                    bindata.WriteString(ms, (string)uins[j]);
                SendSnac(so, family, subtype, ms);
            }
        }

        /// <summary>
        /// Null while logging in, so the public send paths never touch the auth connection or a
        /// login still in progress.
        /// </summary>
        private StateObject Bos() { return online ? conn : null; }

        // Closes a connection, saying goodbye first (FLAP channel 4) when bye is set.
        private void Close(StateObject so, bool bye)
        {
            if (so == null || so.s == null)
                return;
            try
            {
                // A failed goodbye is ignored so that the socket is still closed.
                if (bye)
                    SendFlap(so, 4, new byte[0]);
            }
            catch { }
            try { so.s.Close(); }
            catch { }
        }

        private static void StopTimer(ref Timer t)
        {
            if (t != null)
                t.Dispose();
            t = null;
        }

        /// <summary>
        /// Interlocked keeps ids unique across threads, and the mask keeps them within 31 bits.
        /// </summary>
        private uint NextReq() { return (uint)Interlocked.Increment(ref snacReq) & 0x7FFFFFFF; }

        /// <summary>
        /// Fixed identification TLVs appended to both login requests.
        /// </summary>
        private void ClientIdent(MemoryStream ms)
        {
            TlvString(ms, 0x0003, "ICQ Inc. - Product of ICQ (TM).2003b.5.56.1.3916.85");
            Tlv(ms, 0x0016, new byte[] { 0x01, 0x0A });
            Tlv(ms, 0x0017, new byte[] { 0x00, 0x05 });
            Tlv(ms, 0x0018, new byte[] { 0x00, 0x25 });
            Tlv(ms, 0x0019, new byte[] { 0x00, 0x01 });
            Tlv(ms, 0x001A, new byte[] { 0x0E, 0xA6 });
            Tlv(ms, 0x0014, new byte[] { 0, 0, 0, 0x55 });
            TlvString(ms, 0x000F, "en");
            TlvString(ms, 0x000E, "us");
        }
        #endregion

        #region Events and helpers
        private void Notify(dalreNorProtocolState state) { Notify(state, dalreNorProtocolStatus.Offline, ""); }

        private void Notify(dalreNorProtocolState state, dalreNorProtocolStatus data) { Notify(state, data, ""); }

        private void Notify(dalreNorProtocolState state, dalreNorProtocolStatus data, string message)
        {
            dalreNorProtocolStatusMessage m = new dalreNorProtocolStatusMessage();
            m.protocol = PROTOCOL;
            m.status = state;
            m.data = data;
            m.message = message;
            // Carries the count of received FLAPs with every notice.
            m.idata[0] = pckCount;
            Post(EvKind.Notify, m);
        }

        // Queues an event for the dispatch thread, which is started on demand and ends after a
        // while without events.
        private void Post(EvKind kind, object data)
        {
            // Enqueueing and the dispatcher check share the events lock, so a dispatcher that is
            // about to exit cannot miss a new event.
            lock (events)
            {
                events.Enqueue(new DictionaryEntry(kind, data));
                if (dispatcher == null)
                {
                    dispatcher = new Thread(DispatchEvents);
                    dispatcher.IsBackground = true;
                    dispatcher.Name = "icq events";
                    dispatcher.Start();
                }
                // Wakes a dispatcher waiting in Monitor.Wait.
                Monitor.Pulse(events);
            }
        }

        // Raises the queued events in order; each handler list is read at raise time, and a
        // throwing handler is logged so the rest still run.
        private void DispatchEvents()
        {
            while (true)
            {
                DictionaryEntry e;
                lock (events)
                {
                    // Waits up to 30 seconds for work; a pulse from Post ends the wait early.
                    if (events.Count == 0)
                        Monitor.Wait(events, 30000);
                    // Still empty after the wait: the thread clears dispatcher under the lock and
                    // exits, and the next Post starts a new one.
                    if (events.Count == 0)
                    {
                        dispatcher = null;
                        return;
                    }
                    e = (DictionaryEntry)events.Dequeue();
                }
                // The handler is read when the event is raised, so subscribers added after Post
                // still receive queued events.
                dalreNorEvent handler = null;
                switch ((EvKind)e.Key)
                {
                    case EvKind.Notify: handler = OnProtocolNotify; break;
                    case EvKind.NetError: handler = OnNetworkError; break;
                    case EvKind.Contact: handler = OnContactChangeStatus; break;
                    case EvKind.Message: handler = OnIncomingMessage; break;
                    case EvKind.Packet: handler = OnIncomingPacket; break;
                }
                try
                {
                    if (handler != null)
                        handler(e.Value);
                }
                catch (Exception ex)
                {
                    Log("#icq event " + e.Key + ": " + ex.Message);
                }
            }
        }

        // The ICQ contacts of cList, copied so the caller may iterate while others change it.
        private static ArrayList Contacts()
        {
            Hashtable list = ConfigParser.Instance.cList;
            ArrayList ret = new ArrayList();
            // Only ContactItems whose pID is the ICQ protocol name are copied.
            lock (list.SyncRoot)
                foreach (object o in list.Values)
                    if (o is ContactItem && ((ContactItem)o).pID == PROTOCOL)
                        ret.Add(o);
            return ret;
        }

        private static ContactItem Find(string uin)
        {
            // Looks up the UIN key first; if that entry is missing or belongs to another protocol,
            // FindContact searches by UIN and protocol.
            ContactItem ci = ConfigParser.Instance.cList[uin] as ContactItem;
            return ci != null && ci.pID == PROTOCOL ? ci : ConfigParser.Instance.FindContact(uin, PROTOCOL);
        }

        // The contact for uin; an unknown sender is added as AutoAdded, announced with
        // ContactsChanged and tracked with 03/04.
        private ContactItem GetOrAdd(string uin)
        {
            Hashtable list = ConfigParser.Instance.cList;
            ContactItem ci;
            // Lookup and insert share the list's lock, so two threads cannot add the same sender
            // twice.
            lock (list.SyncRoot)
            {
                ci = Find(uin);
                if (ci != null)
                    return ci;
                ci = new ContactItem();
                ci.uin = ci.nickname = uin;
                ci.status = dalreNorProtocolStatus.Offline;
                ci.AutoAdded = true;
                // If the key is held by another protocol's contact, the new contact is returned
                // but not stored.
                if (!list.ContainsKey(uin))
                    list[uin] = ci;
            }
            // The notice and the tracking request are sent after the lock is released.
            Notify(dalreNorProtocolState.ContactsChanged);
            SendAddedcontact(uin);
            return ci;
        }

        private static bool HasCap(byte[] caps, byte[] cap)
        {
            string all = BitConverter.ToString(caps), one = BitConverter.ToString(cap);
            // BitConverter.ToString writes three characters per byte, so a 16-byte capability
            // spans 48 characters. A true match must start at a multiple of 48, and matches that
            // straddle two GUIDs are skipped.
            for (int i = all.IndexOf(one); i >= 0; i = all.IndexOf(one, i + 1))
                if (i % 48 == 0)
                    return true;
            return false;
        }

        // ICQ LNTS: little-endian length including the trailing zero, then codepage text.
        private string ReadLnts(MemoryStream ms)
        {
            // The length is clamped to the bytes left: a stated 300 with 20 bytes remaining reads
            // 20.
            int len = Math.Max(0, Math.Min(bindata.ReadRWord(ms), (int)(ms.Length - ms.Position)));
            byte[] b = new byte[len];
            ms.Read(b, 0, len);
            return Cp.GetString(b).TrimEnd('\0');
        }

        private Encoding Cp
        {
            get
            {
                // Resolved on each use, so a changed settings_codepage takes effect at once.
                try { return Encoding.GetEncoding(settings_codepage); }
                catch { return Encoding.Default; }
            }
        }

        private static string Lang(string key) { return ConfigParser.Instance.GetLangValue(key); }

        private static void Log(string text) { ConfigParser.Instance.Log(text); }

        private static int ParsePort(string s, int def)
        {
            int p;
            // "5190" gives 5190; "0", "70000" and "abc" give def.
            return Int32.TryParse(s, out p) && p > 0 && p < 65536 ? p : def;
        }

        /// <summary>
        /// The ushort cast keeps the low 16 bits, so 0x12345 is written as 0x2345.
        /// </summary>
        private static void WriteWord(MemoryStream ms, int v) { bindata.WriteWord(ms, (ushort)v); }

        private static void WriteDWord(MemoryStream ms, uint v) { bindata.WriteDWord(ms, v); }

        private static void Tlv(MemoryStream ms, int type, byte[] value)
        {
            // Type and length words, then the value; the length is the value's byte count.
            WriteWord(ms, type);
            WriteWord(ms, value.Length);
            ms.Write(value, 0, value.Length);
        }

        private static void TlvString(MemoryStream ms, int type, string value)
        {
            // ASCII encoding turns characters outside that range into '?'.
            Tlv(ms, type, Encoding.ASCII.GetBytes(value));
        }

        // Big-endian word length, then UTF-8 (the form bindata.ReadWString reads).
        private static void WriteWString(MemoryStream ms, string value)
        {
            // null is written as a zero length.
            byte[] b = Encoding.UTF8.GetBytes(value != null ? value : "");
            WriteWord(ms, b.Length);
            ms.Write(b, 0, b.Length);
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            byte[] r = new byte[a.Length + b.Length];
            a.CopyTo(r, 0);
            b.CopyTo(r, a.Length);
            return r;
        }

        private static byte[] Hex(string s)
        {
            // Two hex digits per byte; an odd trailing digit is ignored.
            byte[] b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            return b;
        }
        #endregion
    }
}
