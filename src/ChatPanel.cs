/*
 * Hosts the chat either as a web page inside a WebView2 control or, when that cannot be set up, as
 * a built-in chat driven by a 2.5-second timer. Activate picks the mode: TryWeb runs at most once
 * and caches its result, after which the panel either shows the browser with its own top bar or
 * starts polling. In web mode, InitWeb adds headers to site requests, filters navigation, sends
 * outside links to the system browser and turns page messages into the WebUnread event. WebFailed
 * tears the browser down and switches to polling even mid-session. In built-in mode, PollTick
 * fetches newer messages each tick, does a full comparison every eighth tick and reloads state
 * every fourth, and HandleDmNotifications turns DM thread ids into toasts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Update
{
    /// <summary>Чат панел: уеб чатът в WebView2, а при неуспех — вграденият чат.</summary>
    internal sealed partial class ChatPanel : Panel
    {
        /// <summary>
        /// Source of every network call and of the sign-in token; PollTick does nothing while it is
        /// null, and the web request hook reads its Token on each request.
        /// </summary>
        public LauncherApi Api;
        public event EventHandler CloseRequested;
        /// <summary>
        /// Empty string unless a direct-message conversation is open, so callers can test for DM
        /// mode by checking for an empty value.
        /// </summary>
        public string ActiveDmTarget { get { return _scope == "dm" ? _target : ""; } }

        private int LeftW = 232, RightW = 210;
        private const int HeadH = 52, InputH = 62, MineH = 56;

        private readonly Panel _left = new Panel(), _right = new Panel(), _brand = new Panel();
        private readonly FlowLayoutPanel _leftList = new FlowLayoutPanel();
        private readonly MineBar _mine;
        private readonly Panel _header = new Panel();
        private readonly ChatPanel.NoJumpPanel _msgHost = new ChatPanel.NoJumpPanel();
        private readonly Panel _inputWrap = new Panel();
        private readonly RoundBox _inputBox;
        private readonly Label _headTitle = new Label(), _headTopic = new Label(), _memHdr = new Label();
        private readonly Button _close = new Button(), _admin = new Button(), _send = new Button(), _emoji = new Button(), _attach = new Button(), _attachVid = new Button(), _attachFile = new Button(), _dmDelete = new Button();
        private readonly TextBox _input = new TextBox();
        private readonly Label _note = new Label();
        private readonly FlowLayoutPanel _memList = new FlowLayoutPanel();
        private readonly Timer _poll = new Timer();
        // падащ списък за @-упоменавания във входа
        private readonly System.Windows.Forms.ListBox _mnac = new System.Windows.Forms.ListBox();
        private List<ChatMember> _mnacItems;
        private bool _mnacBusy;
        private int _mnacStart = -1;
        private ChatState _state = new ChatState();
        /// <summary>
        /// _scope is compared against "dm" to tell direct messages from channels; an empty _target
        /// means no conversation is open, and PollTick then skips message fetching.
        /// </summary>
        private string _scope = "channel", _target = "", _targetTitle = "";
        /// <summary>
        /// Only Touch updates this; IsActive compares it against a five-minute window.
        /// </summary>
        private DateTime _lastActivity = DateTime.Now;
        private readonly List<ChatMessage> _shown = new List<ChatMessage>();
        private readonly Dictionary<long, string> _trans = new Dictionary<long, string>();
        private readonly HashSet<long> _reported = new HashSet<long>();
        /// <summary>
        /// _busy stops overlapping polls while a previous tick is still awaiting; _stick records
        /// whether the view was near the bottom after the last wheel scroll.
        /// </summary>
        private bool _busy, _stick = true;
        /// <summary>
        /// Passed to the incremental fetch as the id to fetch after; the periodic full fetch passes
        /// 0 instead.
        /// </summary>
        private long _lastId = 0;
        /// <summary>
        /// Both maps hold the last DM message id per account, keyed case-insensitively so
        /// differently cased account strings share an entry.
        /// </summary>
        private readonly Dictionary<string, long> _dmSeen = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> _dmNotified = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly Timer _blink = new Timer();
        private bool _blinkOn;
        private string _setupPreset = "", _setupAvatar = "", _leftTab = "channels";
        private Form _imgZoom;
        private int _inputH = 62, _tick = 0;
        private bool _dmInit;
        // Counts sign-outs, so a state load that began for the account before is dropped.
        private int _signOuts;
        private Panel _pop;
        private Panel _setup;
        private int _setupKind;
        private Panel _adminView;
        private Button _tabChats, _tabChannels, _tabFriends;
        private System.Windows.Forms.Control _web;
        private Panel _webBar;
        /// <summary>
        /// _webTried makes TryWeb a one-shot decision; _webOk is true while a browser exists;
        /// _webLoaded reflects whether the last navigation succeeded.
        /// </summary>
        private bool _webTried, _webOk, _webLoaded;
        /// <summary>
        /// Holds a DM account requested before the page finished loading; NavigationCompleted
        /// replays it once and clears it.
        /// </summary>
        private string _webPendingDm;
        /// <summary>
        /// The built-in chat's counterpart: a DM asked for by OpenDm before the first state has
        /// loaded; ApplyState opens it.
        /// </summary>
        private string _pendingDm;
        /// <summary>
        /// Server time returned by the previous incremental poll, sent back so the server can
        /// report edits since then; it starts empty, and the full fetch passes null instead.
        /// </summary>
        private string _syncSince = "";
        private Dictionary<int, Panel> _shopCards = new Dictionary<int, Panel>();

        private Label _actName;
        private long _editingId;
        private readonly Dictionary<string, List<int>> _shopOrder = new Dictionary<string, List<int>>();
        private string _shopTab = "frame";
        private Panel _hovered;
        private Panel _actions;
        private long _selA, _selB, _selPending;
        private bool _selDrag;
        private Point _selDown;
        private Panel _vidBar;
        private Label _vidLabel;
        private System.Threading.CancellationTokenSource _vidCts;
        private string _adminTab = "reports";
        private string _adminQuery = "";
        private Panel _shopView;
        private ChatShopState _shop;
        private FlowLayoutPanel _shopList;
        private Label _shopBalLabel;
        private Panel _shopPrev;
        private bool _setupIsBan;
        private ChatAdminData _adminData;
        private readonly ToolTip _tip = new ToolTip();
        private readonly List<Control> _animCtls = new List<Control>();
        private bool _maxed;
        private Size _preSize;
        private Point _preLoc;
        private Timer _frmTimer;

        public ChatPanel()
        {
            DoubleBuffered = true;
            BackColor = Bg;

            _left.BackColor = _right.BackColor = Rail;
            _brand.BackColor = Rail;
            _brand.Height = HeadH;
            // The second label is placed from the measured width of the first, so the two words
            // sit 8 px apart at any font size; for a measured width of 90 the second label starts
            // at x = 114.
            int alnovioW = TextRenderer.MeasureText("ALNOVIO", Black(13f)).Width;
            Label brand1 = new Label { Text = "ALNOVIO", ForeColor = Ink, Font = Black(13f), AutoSize = false, Location = new Point(16, 14), Size = new Size(alnovioW + 6, 22) };
            Label brand2 = new Label { Text = "CHAT", ForeColor = Accent, Font = Black(13f), AutoSize = false, Location = new Point(16 + alnovioW + 8, 14), Size = new Size(90, 22) };
            _brand.Controls.Add(brand2); _brand.Controls.Add(brand1);
            _brand.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Line))
                    e.Graphics.DrawLine(p, 0, _brand.Height - 1, _brand.Width, _brand.Height - 1);
            };
            _leftList.AutoScroll = true; _leftList.FlowDirection = FlowDirection.TopDown; _leftList.WrapContents = false;
            _leftList.BackColor = Rail;
            _leftList.Padding = new Padding(10, 8, 8, 10);
            _mine = new MineBar(this);
            _left.Controls.Add(_leftList); _left.Controls.Add(_mine); _left.Controls.Add(_brand);

            _memHdr.ForeColor = Faint; _memHdr.Font = Tiny();
            _memHdr.Dock = DockStyle.Top; _memHdr.Height = HeadH;
            _memHdr.Padding = new Padding(16, 20, 0, 0);
            _memHdr.Text = "ХОРА";
            _memList.AutoScroll = true; _memList.FlowDirection = FlowDirection.TopDown; _memList.WrapContents = false;
            _memList.Dock = DockStyle.Fill; _memList.BackColor = _right.BackColor;
            _memList.Padding = new Padding(8, 0, 6, 10);
            // Adding the fill list before the top-docked header makes WinForms dock the header
            // first, so the list fills only the space below it.
            _right.Controls.Add(_memList); _right.Controls.Add(_memHdr);

            _header.BackColor = Head;
            _header.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Line))
                    e.Graphics.DrawLine(p, 0, _header.Height - 1, _header.Width, _header.Height - 1);
            };
            _headTitle.ForeColor = Ink; _headTitle.Font = Bold(12.5f); _headTitle.AutoSize = false; _headTitle.AutoEllipsis = true;
            _headTitle.Location = new Point(18, 10);
            _headTopic.ForeColor = Soft; _headTopic.Font = Reg(8.5f); _headTopic.AutoSize = false; _headTopic.AutoEllipsis = true;
            _headTopic.Location = new Point(18, 30);
            IconBtn(_dmDelete, "🗑"); _dmDelete.ForeColor = Color.FromArgb(255, 154, 159); _dmDelete.Visible = false;
            _dmDelete.Click += delegate { ConfirmDmClear(); };
            IconBtn(_admin, "🛠"); _admin.ForeColor = Gold; _admin.Visible = false;
            _admin.Click += delegate { OpenAdmin(); };
            _tip.SetToolTip(_admin, "Админ панел");
            IconBtn(_close, "✕"); _close.ForeColor = Color.FromArgb(255, 154, 159);
            // Copying the handler to a local before the null check means an unsubscribe between
            // the check and the call cannot leave a null delegate to invoke.
            _close.Click += delegate { var h = CloseRequested; if (h != null) h(this, EventArgs.Empty); };
            _tip.SetToolTip(_close, Tr("chat.close"));
            _header.Controls.AddRange(new Control[] { _headTitle, _headTopic, _dmDelete, _admin, _close });

            _msgHost.BackColor = Bg;
            _msgHost.AutoScroll = true;
            _msgHost.Padding = new Padding(4, 8, 4, 8);
            _msgHost.MouseMove += delegate(object s, MouseEventArgs e) { HostMove(e.Location); };
            _msgHost.MouseLeave += delegate { ClearHover(); };
            // The wheel event arrives before the control has scrolled, so the check is posted with
            // BeginInvoke to run after the scroll is applied; the try swallows the error raised
            // when there is no window handle yet.
            _msgHost.MouseWheel += delegate
            {
                try { BeginInvoke((Action)(() => { _stick = NearBottom(); })); } catch { }
            };

            _inputWrap.BackColor = Bg;
            _inputBox = new RoundBox(InputBg, 10);
            _input.Multiline = true; _input.BorderStyle = BorderStyle.None;
            _input.BackColor = InputBg; _input.ForeColor = Ink; _input.Font = Reg(10.5f);
            // Caps typed or pasted input at 8000 characters.
            _input.MaxLength = 8000;
            _input.ScrollBars = ScrollBars.Vertical;
            _input.KeyDown += Input_KeyDown;
            _input.Enter += delegate { Touch(); };
            // Each edit both resizes the input area and refreshes the @-mention drop-down.
            _input.TextChanged += delegate { UpdateInputHeight(); MnacUpdate(); };
            _emoji.Text = "😊"; StyleInputBtn(_emoji); _emoji.Click += delegate { ShowEmoji(); };
            _attach.Text = "🖼"; StyleInputBtn(_attach); _attach.Click += async delegate { await AttachImage(); };
            _attachVid.Text = "🎬"; StyleInputBtn(_attachVid); _attachVid.Click += async delegate { await AttachVideo(); };
            _attachFile.Text = "📎"; StyleInputBtn(_attachFile); _attachFile.Visible = false;
            _attachFile.Click += async delegate { await AttachFile(); };
            RoundFlat(_send, Accent, 9);
            _send.ForeColor = Color.White; _send.Font = Bold(9.5f);
            _send.Text = "➤";
            _send.Click += async delegate { await DoSend(); };
            _note.ForeColor = Afk; _note.Font = Reg(8.5f); _note.AutoSize = false;
            _note.TextAlign = ContentAlignment.MiddleCenter; _note.Visible = false;
            _inputBox.Controls.Add(_input);
            _inputWrap.Controls.Add(_inputBox);
            _inputWrap.Controls.Add(_emoji); _inputWrap.Controls.Add(_attach); _inputWrap.Controls.Add(_attachVid); _inputWrap.Controls.Add(_attachFile); _inputWrap.Controls.Add(_send); _inputWrap.Controls.Add(_note);

            // The mention list is a child of the panel itself rather than of the input box, so it
            // can extend over the message area.
            _mnac.Visible = false;
            _mnac.DrawMode = DrawMode.OwnerDrawFixed; _mnac.ItemHeight = 24;
            _mnac.BackColor = Card; _mnac.ForeColor = Ink; _mnac.BorderStyle = BorderStyle.FixedSingle; _mnac.Font = Reg(9.5f);
            _mnac.IntegralHeight = false;
            _mnac.DrawItem += Mnac_DrawItem;
            _mnac.Click += delegate { if (_mnac.SelectedIndex >= 0) MnacAccept(_mnac.SelectedIndex); };

            Controls.Add(_msgHost);
            Controls.Add(_inputWrap);
            Controls.Add(_header);
            Controls.Add(_left);
            Controls.Add(_right);
            Controls.Add(_mnac);

            // With a 2500 ms interval, the tick counters in PollTick give roughly 10 s for state
            // reloads (every 4th tick) and 20 s for full comparisons (every 8th).
            _poll.Interval = 2500;
            _poll.Tick += async delegate { await PollTick(); };

            _blink.Interval = 600;
            // Toggles every 600 ms, so one on/off cycle of the chats tab highlight takes 1.2 s.
            _blink.Tick += delegate { _blinkOn = !_blinkOn; PaintChatsTab(); };
            // Any mouse press on the panel or its main regions counts as activity for IsActive and
            // closes an open popup.
            MouseEventHandler touchH = delegate { Touch(); if (_pop != null) HidePop(); };
            MouseDown += touchH;
            foreach (Control c in new Control[] { _msgHost, _leftList, _memList, _header, _inputWrap, _brand }) c.MouseDown += touchH;

            _tip.ShowAlways = true;
            _tip.InitialDelay = 350;
            _tip.ReshowDelay = 120;
            _tip.AutoPopDelay = 6000;
            // These calls replace the tooltip texts set earlier in the constructor, so the
            // translated strings are the ones shown.
            _tip.SetToolTip(_admin, Tr("chat.admin"));
            _tip.SetToolTip(_close, Tr("chat.close"));
            _tip.SetToolTip(_dmDelete, Tr("chat.dm.clear"));
            _tip.SetToolTip(_emoji, Tr("chat.emoji"));
            _tip.SetToolTip(_attach, Tr("chat.attach"));
            _tip.SetToolTip(_attachVid, Tr("chat.vid.attach"));
            _tip.SetToolTip(_attachFile, Tr("chat.file.attach"));
            _tip.SetToolTip(_send, Tr("chat.send"));
            SetDoubleBuffered(_msgHost);
            SetDoubleBuffered(_leftList);
            SetDoubleBuffered(_memList);
            // Called last, once every control it may retitle exists.
            Retranslate();
        }

        /// <summary>
        /// Turning on prefers web mode and stops the poll timer so both modes never run together;
        /// otherwise it marks activity, starts polling and loads state at once instead of waiting
        /// for the first tick. Turning off stops polling and closes overlays but leaves any browser
        /// control in place.
        /// </summary>
        public void Activate(bool on)
        {
            if (on && TryWeb()) { _poll.Stop(); ShowWeb(); return; }
            if (on)
            {
                Touch();
                // Laid out again now it shows: a layout made while hidden reads the member column
                // as hidden (a control under a hidden parent reports Visible false) and gives it no width.
                DoLayout();
                _poll.Start();
                LoadStateNow();
            }
            else
            {
                _poll.Stop();
                HideOverlays();
                CloseAdmin();
            }
        }

        // ============================== WEB РЕЖИМ ==============================
        public event EventHandler WebUnread;
        public bool WebMode { get { return _webOk; } }
        /// <summary>
        /// Decides the mode only once. A marker file next to the executable forces the built-in
        /// chat, and an error while checking for it is ignored. Only synchronous errors from
        /// CreateWeb land in the catch here; failures in the asynchronous setup arrive later
        /// through WebFailed.
        /// </summary>
        private bool TryWeb()
        {
            if (_webTried) return _webOk;
            _webTried = true;
            try
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(Application.StartupPath, "oldchat.txt"))) return false;
            }
            catch { }
            // _webOk is set first: when the browser setup fails at once (no WebView2 runtime, whose
            // CreateAsync hands back an already failed task), InitWeb's WebFailed runs inside
            // CreateWeb and must find the browser on, or it would leave the dead one showing.
            try { _webOk = true; CreateWeb(); }
            catch { _webOk = false; RemoveWeb(); }
            return _webOk;
        }
        /// <summary>
        /// Each removal has its own try, so a failure disposing the browser still lets the bar be
        /// removed; clearing _webOk also makes WebMode report false.
        /// </summary>
        private void RemoveWeb()
        {
            try { if (_web != null) { Controls.Remove(_web); _web.Dispose(); } } catch { }
            try { if (_webBar != null) { Controls.Remove(_webBar); _webBar.Dispose(); } } catch { }
            _web = null; _webBar = null; _webOk = false;
        }
        /// <summary>
        /// Reached when asynchronous browser setup throws. If the panel is hidden, nothing starts
        /// now, but because _webTried stays true and _webOk is false, the next Activate(true)
        /// chooses the built-in chat.
        /// </summary>
        private void WebFailed()
        {
            if (!_webOk) return; // вече паднал
            RemoveWeb();
            if (Visible) { Touch(); _poll.Start(); LoadStateNow(); } // падане насред работа → вграденият чат
        }
        private void ShowWeb()
        {
            if (_webBar != null) { _webBar.Visible = true; _webBar.BringToFront(); }
            if (_web != null) { _web.Visible = true; _web.BringToFront(); }
            LayoutWeb();
        }
        /// <summary>
        /// The bar takes the top 34 px and the browser the rest, with the height clamped at zero; a
        /// client height of 20 gives a browser at y = 34 with height 0.
        /// </summary>
        private void LayoutWeb()
        {
            if (!_webOk || _webBar == null || _web == null) return;
            int w = ClientSize.Width, h = ClientSize.Height;
            _webBar.Bounds = new Rectangle(0, 0, w, 34);
            _web.Bounds = new Rectangle(0, 34, w, Math.Max(0, h - 34));
        }
        /// <summary>
        /// Builds and adds the browser and its bar, then starts InitWeb without awaiting it;
        /// InitWeb is async void, so this returns before the browser is ready.
        /// </summary>
        private void CreateWeb()
        {
            var web = new Microsoft.Web.WebView2.WinForms.WebView2();
            web.DefaultBackgroundColor = Bg;
            // Тъмна лента като панела, с бутон ✕ за затваряне.
            _webBar = new Panel { BackColor = Rail };
            var title = new Label { Text = "ALNOVIO CHAT", ForeColor = Ink, Font = Bold(10f), AutoSize = true, Location = new Point(12, 8), BackColor = Rail };
            var close = new Button { Text = "✕", Size = new Size(34, 26), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            RoundFlat(close, Card, 7); close.ForeColor = Color.FromArgb(255, 154, 159);
            close.Click += delegate { var h = CloseRequested; if (h != null) h(this, EventArgs.Empty); };
            _webBar.Controls.Add(title); _webBar.Controls.Add(close);
            // Keeps the 34 px close button 10 px from the right edge; an 800 px bar puts it at x =
            // 756.
            _webBar.Resize += delegate { close.Location = new Point(_webBar.Width - 44, 4); };
            _web = web;
            Controls.Add(_webBar); Controls.Add(web);
            LayoutWeb();
            InitWeb(web);
        }
        /// <summary>
        /// Allow list for navigation inside the browser: blank pages, anything under the chat path,
        /// and a file-download address whose t parameter is exactly 64 lowercase hex digits with
        /// nothing after. Prefix tests are ordinal, so case differences are rejected.
        /// </summary>
        private static bool WebAllowed(string u)
        {
            if (string.IsNullOrEmpty(u)) return false;
            if (u == "about:blank") return true;
            if (u.StartsWith("https://alnovio.com/chat/", StringComparison.Ordinal)) return true;
            // Линковете към файловете в чата (chatfileget.php с подпис).
            return System.Text.RegularExpressions.Regex.IsMatch(u, @"^https://alnovio\.com/api/launcher/chatfileget\.php\?t=[0-9a-f]{64}$");
        }
        /// <summary>
        /// Only absolute http or https addresses are passed to the shell; other schemes and
        /// malformed strings are dropped without notice, and launch errors are swallowed.
        /// </summary>
        private static void OpenOutside(string u)
        {
            try
            {
                Uri uri;
                if (Uri.TryCreate(u, UriKind.Absolute, out uri) &&
                    (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                    System.Diagnostics.Process.Start(uri.AbsoluteUri);
            }
            catch { }
        }
        /// <summary>
        /// Uses a browser data folder under the user's local application data. Dev tools, browser
        /// shortcuts, autofill, password saving and host objects are turned off, and the launcher
        /// version is added to the user agent. Any exception in this setup hands control to
        /// WebFailed.
        /// </summary>
        private async void InitWeb(Microsoft.Web.WebView2.WinForms.WebView2 web)
        {
            try
            {
                string data = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoVio", "WebView2");
                try { System.IO.Directory.CreateDirectory(data); } catch { }
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, data, null);
                await web.EnsureCoreWebView2Async(env);
                var core = web.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.UserAgent = core.Settings.UserAgent + " AlnoVioLauncher/" + LauncherApi.AppVersion();

                // The device id is read once here and captured by the request handler below.
                string dev = LauncherApi.DeviceId();
                // The filter limits request events to the site's host; the handler below checks
                // the prefix again before touching headers.
                core.AddWebResourceRequestedFilter("https://alnovio.com/*", Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += delegate (object s, Microsoft.Web.WebView2.Core.CoreWebView2WebResourceRequestedEventArgs e)
                {
                    try
                    {
                        string u = e.Request.Uri;
                        if (!u.StartsWith("https://alnovio.com/", StringComparison.Ordinal)) return;
                        e.Request.Headers.SetHeader("X-Device", dev);
                        // The token is read at every request, so a sign-in or sign-out after setup
                        // applies to later requests. Authorization goes only to API and chat
                        // paths, while every site request gets the device header.
                        string tok = Api != null ? Api.Token : null;
                        if (!string.IsNullOrEmpty(tok) && (u.StartsWith("https://alnovio.com/api/launcher/", StringComparison.Ordinal) || u.StartsWith("https://alnovio.com/chat/", StringComparison.Ordinal)))
                            e.Request.Headers.SetHeader("Authorization", "Bearer " + tok);
                    }
                    catch { }
                };
                // Top-level navigation off the allow list is cancelled and handed to the system
                // browser; frame navigations at the next handler are only cancelled.
                core.NavigationStarting += delegate (object s, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
                {
                    if (!WebAllowed(e.Uri)) { e.Cancel = true; OpenOutside(e.Uri); }
                };
                core.FrameNavigationStarting += delegate (object s, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
                {
                    if (!WebAllowed(e.Uri)) e.Cancel = true;
                };
                // New windows are never opened inside the panel; the address goes to OpenOutside,
                // which drops anything that is not http or https.
                core.NewWindowRequested += delegate (object s, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e)
                {
                    e.Handled = true;
                    OpenOutside(e.Uri);
                };
                core.WebMessageReceived += delegate (object s, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
                {
                    try
                    {
                        // Only chat pages may raise events. The unread signal is detected by a
                        // substring test on the message JSON rather than by parsing, and the event
                        // carries no details.
                        if (!e.Source.StartsWith("https://alnovio.com/chat/", StringComparison.Ordinal)) return;
                        string m = e.WebMessageAsJson ?? "";
                        var h = WebUnread;
                        if (m.Contains("\"t\":\"unread\"") && h != null) h(this, EventArgs.Empty);
                    }
                    catch { }
                };
                core.NavigationCompleted += delegate (object s, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
                {
                    // A failed navigation leaves _webLoaded false, so a pending DM keeps waiting
                    // for a later successful load.
                    _webLoaded = e.IsSuccess;
                    if (_webLoaded && _webPendingDm != null)
                    {
                        string acc = _webPendingDm; _webPendingDm = null;
                        WebOpenDm(acc);
                    }
                };
                core.Navigate(WebUrl());
            }
            catch { WebFailed(); }
        }
        /// <summary>
        /// Falls back to "en" if the current language cannot be read, and escapes the value before
        /// adding it to the query.
        /// </summary>
        private static string WebUrl()
        {
            string lg = "en";
            try { lg = LauncherText.CurrentIso; } catch { }
            return "https://alnovio.com/chat/?pc=1&lang=" + Uri.EscapeDataString(lg);
        }
        /// <summary>
        /// Accepts only a 'u' or 'x' followed by 16 lowercase hex digits, so the value placed
        /// inside the quoted script argument contains no other characters. Before the page has
        /// loaded, only the latest request is kept. The script calls the page function only if it
        /// exists, and its result is not awaited.
        /// </summary>
        private void WebOpenDm(string acc)
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(acc ?? "", "^[ux][0-9a-f]{16}$")) return;
            if (!_webLoaded) { _webPendingDm = acc; return; }
            try { ((Microsoft.Web.WebView2.WinForms.WebView2)_web).CoreWebView2.ExecuteScriptAsync("window.AlnoVioOpenDm&&window.AlnoVioOpenDm('" + acc + "')"); } catch { }
        }
        /// <summary>
        /// Clearing _webLoaded before navigating makes DM requests made during the reload wait for
        /// the new page.
        /// </summary>
        public void WebReload()
        {
            if (!_webOk || _web == null) return;
            try { var core = ((Microsoft.Web.WebView2.WinForms.WebView2)_web).CoreWebView2; if (core != null) { _webLoaded = false; core.Navigate(WebUrl()); } } catch { }
        }

        /// <summary>
        /// On sign-out: closes the overlays and forgets the account before, its conversation, DM
        /// target, state (with the lists and bar drawn from it), translations and seen-DM marks,
        /// so the next account's first state starts the chat as at start-up.
        /// </summary>
        public void SignedOut()
        {
            Activate(false); _signOuts++;
            _scope = "channel"; _target = ""; _targetTitle = ""; _pendingDm = null; _headTitle.Text = ""; _headTopic.Text = "";
            _state = new ChatState(); _trans.Clear(); _dmSeen.Clear(); _dmNotified.Clear(); _dmInit = false;
            _mine.Set(_state.Me); _admin.Visible = false;
            ResetConversation(); RebuildLeft(); RebuildMembers(); UpdateInputBar();
        }

        /// <summary>
        /// async void with every error swallowed, including the one thrown while Api is still null.
        /// </summary>
        private async void LoadStateNow()
        {
            try { int n = _signOuts; var st = await Api.LoadChatAsync(IsActive()); if (n == _signOuts) ApplyState(st); } catch { }
        }

        /// <summary>
        /// Opens the direct conversation with an account (the card's unread-DM badge asks for
        /// it). Call after Activate(true). The web chat opens it in the page; the built-in chat
        /// opens it at once, or after its first state load when none has arrived yet.
        /// </summary>
        public void OpenDm(string acc)
        {
            if (string.IsNullOrEmpty(acc)) return;
            if (_webOk) { WebOpenDm(acc); return; }
            if (_state.Me.Account == "") { _pendingDm = acc; return; }
            ChatDmThread t = _state.Dms.Find(x => string.Equals(x.Account, acc, StringComparison.OrdinalIgnoreCase));
            ChatMember m = _state.Friends.Find(x => x.Account == acc) ?? _state.Members.Find(x => x.Account == acc);
            _leftTab = "chats";
            SelectDm(t != null ? t.Account : acc, t != null ? t.Name : m != null ? m.Name : acc);
        }

        /// <summary>
        /// Takes a loaded chat state into the panel: the user's own bar, the admin button, DM
        /// notices, then the lists. With no conversation open (or the open channel gone) the first
        /// channel is selected, which rebuilds the lists itself. An empty state, which
        /// LoadChatAsync answers on any bad reply, is ignored so a passing error never wipes the
        /// lists.
        /// </summary>
        private void ApplyState(ChatState st)
        {
            if (st == null || (st.Me.Account == "" && st.Channels.Count == 0)) return;
            _state = st;
            _mine.Set(st.Me);
            _admin.Visible = st.Me.CanAdmin;
            // The first state only records every thread as seen (no notices); that must happen
            // before the lists ask DmUnread.
            if (!_dmInit) HandleDmNotifications();
            if (_scope == "channel" && _target != "" && !st.Channels.Exists(c => c.Id.ToString() == _target)) _target = "";
            if (_pendingDm != null) { string acc = _pendingDm; _pendingDm = null; OpenDm(acc); }
            else if (_target == "" && st.Channels.Count > 0) SelectChannel(st.Channels[0]);
            else { RebuildLeft(); RebuildMembers(); UpdateInputBar(); }
            // Last, so UpdateInputBar above does not hide the notice's toast.
            HandleDmNotifications();
        }

        /// <summary>
        /// The timer keeps firing while a tick awaits, so _busy makes later ticks return at once;
        /// the finally block clears it on every path, including the early return after a
        /// conversation switch.
        /// </summary>
        private async Task PollTick()
        {
            if (_busy || Api == null || !Visible) return;
            _busy = true;
            try
            {
                // Counts only ticks that got past the guards; on tick 8 all three steps run, while
                // on tick 4 only the incremental fetch and the state reload run.
                _tick++;
                if (_target != "" && !_state.Me.NeedSetup)
                {
                    string tgt = _target;
                    var newer = await Api.FetchChatAsync(_scope, _target, _lastId, IsActive(), ChannelVisibleNow(), _syncSince);
                    // The target is captured before the await; if the user switched conversations
                    // meanwhile, the reply is discarded rather than appended to the wrong view.
                    if (tgt != _target) return; // сменен е разговорът по време на искането — не пипай състоянието му
                    if (newer != null && newer.Count > 0) AppendMessages(newer);
                    // Only a ChatMessageList reply carries edited messages and the server time; a
                    // plain list skips both, and an empty Now keeps the previous sync point.
                    var lst = newer as ChatMessageList;
                    if (lst != null)
                    {
                        if (lst.Changed.Count > 0) ApplyChanged(lst.Changed);
                        if (lst.Now != "") _syncSince = lst.Now;
                    }
                }
                if (_tick % 8 == 0 && _target != "" && !_state.Me.NeedSetup) // на ~20 с
                {
                    // Refetches the whole conversation from id 0 with no sync point and redraws
                    // only if it differs from what is on screen.
                    var all = await Api.FetchChatAsync(_scope, _target, 0, IsActive(), ChannelVisibleNow(), null);
                    if (ChangedSinceShown(all)) RefreshConversation();
                }
                if (_tick % 4 == 0) // присъствие / списъци на ≈10 с
                {
                    int n = _signOuts; var st = await Api.LoadChatAsync(IsActive());
                    if (n == _signOuts) ApplyState(st);
                }
            }
            catch { }
            finally { _busy = false; }
        }

        /// <summary>
        /// True when less than five minutes have passed since Touch; 4 min 59 s counts as active, 5
        /// min does not.
        /// </summary>
        private bool IsActive() { return (DateTime.Now - _lastActivity).TotalMinutes < 5; }
        private void Touch() { _lastActivity = DateTime.Now; }

        /// <summary>
        /// False without an open conversation, when the panel is hidden or after five idle minutes.
        /// A panel with no parent form counts as visible, and a minimized form does not; any
        /// exception also gives false.
        /// </summary>
        private bool ChannelVisibleNow()
        {
            try
            {
                if (string.IsNullOrEmpty(_target) || !Visible || !IsActive()) return false;
                Form f = FindForm();
                return f == null || f.WindowState != FormWindowState.Minimized;
            }
            catch { return false; }
        }

        /// <summary>
        /// The DM notification sound. ChatSound uses WPF's MediaPlayer, which may be missing
        /// (Mono): kept in its own method so that failure, even while loading the type, surfaces at
        /// this call, where the caller catches it, and never stops the chat.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void PlayDmSound() { ChatSound.Play(); }

        /// <summary>
        /// On the first call, every thread's current last id is recorded as seen and notified, so
        /// existing threads do not toast at start-up. Later, a thread being viewed is marked as
        /// read, and other threads toast when their last message is not from the user and is newer
        /// than the one last notified; an account missing from the map counts as 0.
        /// </summary>
        private void HandleDmNotifications()
        {
            foreach (ChatDmThread t in _state.Dms)
            {
                bool viewing = _scope == "dm" && _target == t.Account;
                if (!_dmInit) { _dmSeen[t.Account] = t.LastId; _dmNotified[t.Account] = t.LastId; continue; }
                if (viewing) { _dmSeen[t.Account] = t.LastId; _dmNotified[t.Account] = t.LastId; continue; }
                long notified;
                _dmNotified.TryGetValue(t.Account, out notified);
                if (!t.LastFromMe && t.LastId > notified)
                {
                    // The id is recorded even when presence 1 suppresses the toast, so that
                    // message never toasts later.
                    _dmNotified[t.Account] = t.LastId;
                    if (_state.Me.Presence != 1)
                    {
                        // A 50-character body becomes its first 40 characters plus "…"; an empty
                        // body leaves just the name.
                        string bodyP = string.IsNullOrEmpty(t.LastBody) ? "" : ": " + (t.LastBody.Length > 40 ? t.LastBody.Substring(0, 40) + "…" : t.LastBody);
                        Toast("💬 " + t.Name + bodyP);
                        try { PlayDmSound(); } catch { }
                    }
                }
            }
            // Set after the loop even when there were no threads, so a thread that first appears
            // later, say with last id 12 from someone else, compares against 0 and toasts.
            _dmInit = true;
        }
    }
}
