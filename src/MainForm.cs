/*
 * Runs a desktop client for a local SOCKS5 proxy. A login view collects server and credentials,
 * then worker threads call the API to log in or resume a saved token and to fetch nodes,
 * announcements and version data; their results reach the UI thread through Ui and AppendLog.
 * Connecting starts LocalProxyServer on a loopback port against the chosen node, can point the
 * system proxy at it, and sets _connected; Disconnect, logout and a real exit undo both. A 200 ms
 * UI timer refreshes the status labels and drives two once-a-minute jobs: a traffic heartbeat and
 * a node health check that fails over after two misses. A SelfTest flag and an environment
 * variable each run a test path that writes results to a file and exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BRIVIREX
{
    sealed class MainForm : Form
    {
        /// <summary>
        /// Node list behind the grid. RefreshNodes and SilentResume replace it wholesale on the UI
        /// thread, and grid row i shows _nodes[i]. PickFailoverNode reads it only through Invoke,
        /// so it is touched only on the UI thread.
        /// </summary>
        readonly List<ProxyNode> _nodes = new List<ProxyNode>();
        /// <summary>
        /// The single local listener. StartProxy and the API test start it; Disconnect, logout,
        /// real exit and failover stop it.
        /// </summary>
        readonly LocalProxyServer _proxy = new LocalProxyServer();
        /// <summary>
        /// Loaded once in the constructor and written back with Save after each change to the
        /// token, the selected node or the settings.
        /// </summary>
        AppConfig _cfg;
        /// <summary>
        /// Rebuilt on login, on settings save and in the API test; its Token is copied from _cfg so
        /// resumed sessions reuse the saved login.
        /// </summary>
        ApiClient _api;
        /// <summary>
        /// Null until a login or resume succeeds, and set back to null on logout.
        /// </summary>
        UserInfo _user;
        /// <summary>
        /// Set only after _proxy.Start returns; ConnectSelected returns early while it is true, and
        /// HealthTick runs only while it is true.
        /// </summary>
        bool _connected;
        /// <summary>
        /// True only when this window turned the system proxy on, so Disconnect, logout and exit
        /// switch off only a setting this window made.
        /// </summary>
        bool _sysProxyOn;
        /// <summary>
        /// Byte totals sent with the last heartbeat. HeartbeatTick reports the difference from
        /// these, and StartProxy resets them to zero on each successful start.
        /// </summary>
        long _lastReportedUp;
        long _lastReportedDown;
        /// <summary>
        /// MinValue lets the first timer tick send a heartbeat at once.
        /// </summary>
        DateTime _lastBeat = DateTime.MinValue;

        NotifyIcon _tray;
        ContextMenuStrip _trayMenu;
        /// <summary>
        /// Kept as a field because the tray icon is made from this bitmap's handle; OnClosing
        /// disposes it.
        /// </summary>
        Bitmap _trayBmp;

        // 登录页
        Panel _pnlLogin;
        TextBox _txtServer, _txtUser, _txtPass;
        Button _btnLogin;
        Label _lblLoginTip;

        // 主界面
        Panel _pnlMain;
        DataGridView _grid;
        TextBox _txtNews;
        TextBox _txtLog;
        TextBox _txtSetServer;
        NumericUpDown _numPort;
        CheckBox _chkAutoProxy, _chkTray, _chkAutoStart, _chkFailover;
        Label _lblUser;
        ToolStripStatusLabel _lblState, _lblSessions, _lblTraffic;
        Button _btnConnect, _btnDisconnect, _btnPing, _btnRefresh;
        System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Set by the tray "exit" item so OnClosing does real teardown instead of minimising to the
        /// tray.
        /// </summary>
        bool _reallyExit;
        /// <summary>
        /// Must be set before the form is shown; OnShown checks it first.
        /// </summary>
        public bool SelfTest;

        /// <summary>
        /// MinValue lets the first health check run on the first tick after a connect.
        /// </summary>
        DateTime _lastHealth = DateTime.MinValue;
        /// <summary>
        /// Counts consecutive failed pings of the current node; any successful ping sets it back to
        /// zero.
        /// </summary>
        int _healthFail;
        /// <summary>
        /// Blocks HealthTick from starting a second check while a worker thread still runs one.
        /// </summary>
        bool _healthBusy;

        public MainForm()
        {
            // Config is loaded before the panels are built because BuildLoginPanel and
            // BuildMainPanel prefill their controls from _cfg.
            _cfg = AppConfig.Load();
            _api = new ApiClient(_cfg.ServerUrl);
            _api.Token = _cfg.Token;

            Text = "BRIVIREX 代理 - Windows 客户端 v" + AppConst.VersionName;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(940, 620);
            MinimumSize = new Size(780, 520);
            Font = new Font("Microsoft YaHei UI", 9F);

            BuildLoginPanel();
            BuildMainPanel();
            BuildTray();

            // Both panels fill the client area; the Visible flags decide which one shows, and the
            // login panel starts out visible.
            Controls.Add(_pnlMain);
            Controls.Add(_pnlLogin);
            _pnlMain.Visible = false;
            _pnlLogin.Visible = true;

            _timer = new System.Windows.Forms.Timer();
            // A short interval keeps the session and traffic labels current; the heartbeat and
            // health check limit themselves to once a minute.
            _timer.Interval = 200;
            _timer.Tick += OnTimer;
            _timer.Start();

            // The proxy can raise Log from its own threads; AppendLog moves each message onto the
            // UI thread.
            _proxy.Log += delegate(object s, string m) { AppendLog(m); };
            Shown += OnShown;
            FormClosing += OnClosing;
            Resize += OnResize;
        }

        // ====================== 托盘 ======================
        void BuildTray()
        {
            // The tray icon is drawn at run time as a 32×32 coloured square with a single white
            // letter.
            _trayBmp = new Bitmap(32, 32);
            using (Graphics g = Graphics.FromImage(_trayBmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.FromArgb(40, 184, 148));
                using (Font f = new Font("Microsoft YaHei UI", 17F, FontStyle.Bold))
                {
                    g.DrawString("A", f, Brushes.White, new PointF(4, 3));
                }
            }
            // Icon.FromHandle wraps the handle returned by GetHicon, so the bitmap stays alive in
            // _trayBmp for the life of the window.
            IntPtr h = _trayBmp.GetHicon();
            Icon ico = Icon.FromHandle(h);

            _trayMenu = new ContextMenuStrip();
            _trayMenu.Items.Add("显示主窗口", null, delegate(object s, EventArgs e) { ShowMe(); });
            _trayMenu.Items.Add(new ToolStripSeparator());
            _trayMenu.Items.Add("连接", null, delegate(object s, EventArgs e) { ConnectSelected(); });
            _trayMenu.Items.Add("断开", null, delegate(object s, EventArgs e) { Disconnect(); });
            _trayMenu.Items.Add(new ToolStripSeparator());
            // _reallyExit must be set before Application.Exit, otherwise OnClosing would cancel
            // the close and minimise again.
            _trayMenu.Items.Add("退出", null, delegate(object s, EventArgs e) { _reallyExit = true; Application.Exit(); });

            _tray = new NotifyIcon();
            _tray.Icon = ico;
            _tray.Text = "BRIVIREX 代理";
            _tray.Visible = false;
            _tray.ContextMenuStrip = _trayMenu;
            _tray.DoubleClick += delegate(object s, EventArgs e) { ShowMe(); };
        }

        /// <summary>
        /// Brings the window back from the tray and hides the tray icon, so only one of the two is
        /// visible at a time.
        /// </summary>
        void ShowMe()
        {
            Show();
            WindowState = FormWindowState.Normal;
            BringToFront();
            _tray.Visible = false;
        }

        /// <summary>
        /// Reads _cfg.MinimizeToTray, so the checkbox takes effect only after "save settings".
        /// OnClosing also lands here by setting the window to Minimized.
        /// </summary>
        void OnResize(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized && _cfg.MinimizeToTray)
            {
                Hide();
                _tray.Visible = true;
                _tray.ShowBalloonTip(2500, "BRIVIREX 代理", "已最小化到托盘，双击图标可恢复窗口", ToolTipIcon.Info);
            }
        }

        // ====================== 登录页 ======================
        void BuildLoginPanel()
        {
            // The card sits at a fixed position (280, 90) inside a panel that fills the window.
            _pnlLogin = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            Panel card = new Panel { Width = 360, Height = 340, Left = 280, Top = 90 };
            _pnlLogin.Controls.Add(card);

            Label title = new Label();
            title.Text = "BRIVIREX 代理";
            title.Font = new Font("Microsoft YaHei UI", 18F, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(26, 32, 44);
            title.Width = card.Width; title.Height = 34; title.Top = 0;
            title.TextAlign = ContentAlignment.MiddleCenter;
            card.Controls.Add(title);

            Label sub = new Label();
            sub.Text = "Windows 客户端 · SOCKS5 代理";
            sub.ForeColor = Color.Gray;
            sub.Width = card.Width; sub.Height = 24; sub.Top = 36;
            sub.TextAlign = ContentAlignment.MiddleCenter;
            card.Controls.Add(sub);

            // AddLabeled advances y by 52 for each field: 78, 130 and 182, leaving y at 234, so
            // the button's top is 240.
            int y = 78;
            _txtServer = AddLabeled(card, "服务器地址", ref y, _cfg.ServerUrl);
            _txtUser = AddLabeled(card, "账号", ref y, _cfg.Username);
            // The password is never prefilled from config; only the server and username are
            // stored.
            _txtPass = AddLabeled(card, "密码", ref y, "");
            _txtPass.PasswordChar = '*';

            _btnLogin = new Button { Text = "登录", Width = card.Width, Height = 38, Top = y + 6 };
            _btnLogin.BackColor = Color.FromArgb(40, 184, 148);
            _btnLogin.ForeColor = Color.White;
            _btnLogin.FlatStyle = FlatStyle.Flat;
            _btnLogin.FlatAppearance.BorderSize = 0;
            _btnLogin.Click += OnLoginClick;
            card.Controls.Add(_btnLogin);

            _lblLoginTip = new Label();
            _lblLoginTip.ForeColor = Color.FromArgb(213, 73, 65);
            _lblLoginTip.Width = card.Width; _lblLoginTip.Height = 40;
            _lblLoginTip.Top = _btnLogin.Bottom + 8;
            _lblLoginTip.TextAlign = ContentAlignment.TopCenter;
            card.Controls.Add(_lblLoginTip);

            LinkLabel reg = new LinkLabel();
            reg.Text = "没有账号？前往网页用户中心";
            reg.Width = card.Width; reg.Height = 22;
            reg.Top = _lblLoginTip.Bottom + 2;
            reg.TextAlign = ContentAlignment.MiddleCenter;
            reg.Click += delegate(object s, EventArgs e)
            {
                // A failure to open the browser is ignored and leaves the login form as it was.
                try { Process.Start("https://www.brivirex.example/proxy/user/"); }
                catch (Exception) { }
            };
            card.Controls.Add(reg);
        }

        /// <summary>
        /// Places a label at y and a 360-wide text box 22 pixels below it, then moves y down 52 for
        /// the next field.
        /// </summary>
        TextBox AddLabeled(Control parent, string label, ref int y, string value)
        {
            Label l = new Label();
            l.Text = label; l.Top = y; l.Left = 0; l.Width = 360; l.Height = 20;
            parent.Controls.Add(l);
            TextBox t = new TextBox();
            t.Top = y + 22; t.Left = 0; t.Width = 360;
            t.Text = value;
            parent.Controls.Add(t);
            y += 52;
            return t;
        }

        // ====================== 主界面 ======================
        void BuildMainPanel()
        {
            // Sized now so that the toolbar's right-anchored user label keeps its place when docked.
            _pnlMain = new Panel { Dock = DockStyle.Fill, Size = ClientSize };

            // 顶部工具栏
            Panel bar = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.FromArgb(248, 249, 250) };
            // Docked to the top; the tab control added after it takes the space that is left.
            _pnlMain.Controls.Add(bar);

            // Each BarButton moves bx on by 98 (a 90-pixel width plus an 8-pixel gap), so the four
            // buttons start at 10, 108, 206 and 304.
            int bx = 10;
            _btnRefresh = BarButton(bar, "刷新节点", ref bx);
            _btnRefresh.Click += delegate(object s, EventArgs e) { RefreshNodes(); };
            _btnPing = BarButton(bar, "测速", ref bx);
            _btnPing.Click += delegate(object s, EventArgs e) { PingAll(); };
            _btnConnect = BarButton(bar, "连接", ref bx);
            _btnConnect.Click += delegate(object s, EventArgs e) { ConnectSelected(); };
            _btnDisconnect = BarButton(bar, "断开", ref bx);
            _btnDisconnect.Click += delegate(object s, EventArgs e) { Disconnect(); };

            _lblUser = new Label();
            _lblUser.Width = 240; _lblUser.Height = 24; _lblUser.Top = 12;
            // 686 plus the width of 240 ends at 926; the right anchor then keeps that gap to the
            // panel's right edge as the window resizes.
            _lblUser.Left = 686;
            _lblUser.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _lblUser.TextAlign = ContentAlignment.MiddleRight;
            _lblUser.ForeColor = Color.Gray;
            bar.Controls.Add(_lblUser);

            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            _pnlMain.Controls.Add(tabs);
            // Moving the Fill control to the front makes docking lay it out last, after the top
            // bar and the status strip, so it takes only the space between them.
            tabs.BringToFront();

            TabPage tabNodes = new TabPage("节点");
            // Rows are filled by RenderNodes, and each row's Tag holds its ProxyNode, which
            // SelectedNode reads back. Single full-row selection means at most one node is
            // selected.
            _grid = new DataGridView();
            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.MultiSelect = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.RowHeadersVisible = false;
            _grid.Columns.Add("colName", "名称");
            _grid.Columns.Add("colRegion", "地区");
            _grid.Columns.Add("colProto", "协议");
            _grid.Columns.Add("colLat", "延迟");
            _grid.Columns.Add("colLoad", "负载");
            _grid.Columns.Add("colNote", "备注");
            // Fill weights are relative to the default of 100, so latency and load take about 60%
            // of a normal column's width.
            _grid.Columns["colLat"].FillWeight = 60;
            _grid.Columns["colLoad"].FillWeight = 60;
            _grid.Columns["colProto"].FillWeight = 70;
            tabNodes.Controls.Add(_grid);
            tabs.TabPages.Add(tabNodes);

            TabPage tabNews = new TabPage("公告");
            _txtNews = MakeLogBox();
            tabNews.Controls.Add(_txtNews);
            tabs.TabPages.Add(tabNews);

            TabPage tabLog = new TabPage("日志");
            _txtLog = MakeLogBox();
            tabLog.Controls.Add(_txtLog);
            tabs.TabPages.Add(tabLog);

            TabPage tabSet = new TabPage("设置");
            Panel setBox = new Panel { Dock = DockStyle.Fill };
            tabSet.Controls.Add(setBox);

            int sy = 14;
            Label l1 = new Label(); l1.Text = "服务器地址"; l1.Top = sy; l1.Left = 14; l1.Width = 200; l1.Height = 20;
            setBox.Controls.Add(l1);
            _txtSetServer = new TextBox(); _txtSetServer.Top = sy + 22; _txtSetServer.Left = 14; _txtSetServer.Width = 440;
            _txtSetServer.Text = _cfg.ServerUrl;
            setBox.Controls.Add(_txtSetServer);
            sy += 52;

            Label l2 = new Label(); l2.Text = "本地监听端口"; l2.Top = sy; l2.Left = 14; l2.Width = 200; l2.Height = 20;
            setBox.Controls.Add(l2);
            _numPort = new NumericUpDown(); _numPort.Top = sy + 22; _numPort.Left = 14; _numPort.Width = 140;
            // _cfg.LocalPort must lie in 1024–65535; setting Value outside the Minimum–Maximum
            // range throws.
            _numPort.Minimum = 1024; _numPort.Maximum = 65535;
            _numPort.Value = _cfg.LocalPort;
            setBox.Controls.Add(_numPort);
            sy += 52;

            _chkAutoProxy = new CheckBox { Text = "连接时自动设置为系统代理（断开/退出时自动还原）", Top = sy, Left = 14, Width = 440, Checked = _cfg.AutoSystemProxy };
            setBox.Controls.Add(_chkAutoProxy);
            sy += 28;

            _chkTray = new CheckBox { Text = "关闭窗口时最小化到托盘（代理继续运行）", Top = sy, Left = 14, Width = 440, Checked = _cfg.MinimizeToTray };
            setBox.Controls.Add(_chkTray);
            sy += 28;

            // Auto-start state comes from AppConfig.IsAutoStart rather than a config field, and
            // OnSaveSettings writes it back through AppConfig.SetAutoStart.
            _chkAutoStart = new CheckBox { Text = "开机自动启动", Top = sy, Left = 14, Width = 440, Checked = AppConfig.IsAutoStart() };
            setBox.Controls.Add(_chkAutoStart);
            sy += 28;

            _chkFailover = new CheckBox { Text = "节点失效时自动切换到其它可用节点", Top = sy, Left = 14, Width = 440, Checked = _cfg.Failover };
            setBox.Controls.Add(_chkFailover);
            sy += 34;

            Button btnSave = new Button { Text = "保存设置", Top = sy, Left = 14, Width = 120, Height = 32 };
            btnSave.Click += OnSaveSettings;
            setBox.Controls.Add(btnSave);

            Button btnLogout = new Button { Text = "退出登录", Top = sy, Left = 148, Width = 120, Height = 32 };
            btnLogout.Click += OnLogoutClick;
            setBox.Controls.Add(btnLogout);

            Label tip = new Label();
            tip.Top = sy + 46; tip.Left = 14; tip.Width = 660; tip.Height = 74;
            tip.ForeColor = Color.Gray;
            tip.Text = "说明：本客户端原生支持 SOCKS5（含用户名密码认证），域名会原样透传给节点解析（远程 DNS）。\r\n" +
                       "VMess / VLESS / Trojan 需要额外 Xray 核心，当前版本不支持，这类节点会被标记且无法连接。\r\n" +
                       "登录令牌使用 Windows DPAPI 加密后保存在本用户配置目录，不会明文落盘。";
            setBox.Controls.Add(tip);

            tabs.TabPages.Add(tabSet);

            // 状态栏
            StatusStrip ss = new StatusStrip();
            _lblState = new ToolStripStatusLabel("未登录");
            _lblSessions = new ToolStripStatusLabel("连接数 0");
            _lblTraffic = new ToolStripStatusLabel("↑ 0 B  ↓ 0 B");
            ToolStripStatusLabel spring = new ToolStripStatusLabel("");
            // The spring label takes up the spare width of the strip.
            spring.Spring = true;
            ss.Items.Add(_lblState);
            ss.Items.Add(new ToolStripSeparator());
            ss.Items.Add(_lblSessions);
            ss.Items.Add(new ToolStripSeparator());
            ss.Items.Add(_lblTraffic);
            ss.Items.Add(spring);
            _pnlMain.Controls.Add(ss);
        }

        static TextBox MakeLogBox()
        {
            // Shared by the announcements and log tabs: a read-only, scrolling multi-line box that
            // fills its tab.
            return new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White };
        }

        /// <summary>
        /// Creates one toolbar button at x and moves x on by the button width plus an 8-pixel gap.
        /// </summary>
        static Button BarButton(Panel bar, string text, ref int x)
        {
            Button b = new Button();
            b.Text = text; b.Left = x; b.Top = 9; b.Width = 90; b.Height = 30;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = Color.FromArgb(40, 184, 148);
            b.ForeColor = Color.White;
            bar.Controls.Add(b);
            x += 98;
            return b;
        }

        /// <summary>
        /// The order matters: the two test modes exit before any real work, and a stale system
        /// proxy is cleared before a saved session can start a new proxy.
        /// </summary>
        void OnShown(object sender, EventArgs e)
        {
            AppendLog("客户端启动，版本 v" + AppConst.VersionName);
            if (SelfTest)
            {
                WriteSelfTest();
                Application.Exit();
                return;
            }
            // The API test runs only when the variable equals exactly "1" (ordinal comparison).
            if (string.Equals(Environment.GetEnvironmentVariable("APP_APITEST"), "1", StringComparison.Ordinal))
            { RunApiTest(); return; }

            // 兜底：若上次异常退出导致系统代理仍指向本工具监听端口，在启动代理前先还原
            CleanStaleSystemProxy();

            // 已有令牌则尝试直接进入
            if (!string.IsNullOrEmpty(_cfg.Token))
            {
                AppendLog("检测到已保存的登录状态，正在验证…");
                // Resume runs on a worker thread so the network call does not block the UI; it
                // switches panels through Ui when it succeeds.
                new Thread(delegate() { SilentResume(); }) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Clears the system proxy only when all three checks pass: it is on, it points at this
        /// client's loopback port, and SystemProxy holds a backup. Any failure is logged, not
        /// thrown.
        /// </summary>
        void CleanStaleSystemProxy()
        {
            try
            {
                if (!SystemProxy.IsEnabled()) return;
                string server = SystemProxy.CurrentServer();
                // 只有指向本机代理端口才还原，避免用户自己配置的代理被误改
                if (server.IndexOf("127.0.0.1:" + _cfg.LocalPort, StringComparison.OrdinalIgnoreCase) < 0) return;
                // 仅当本工具自己保存过备份时才还原
                if (!SystemProxy.HasBackup()) return;

                SystemProxy.Disable();
                AppendLog("检测到上次退出时残留的系统代理设置，已自动还原");
            }
            catch (Exception ex)
            {
                AppendLog("清理残留代理设置失败：" + ex.Message);
            }
        }

        // 自测：把关键界面状态写入文件，供自动化验证
        void WriteSelfTest()
        {
            // Writes one key=value line per checked UI fact, starting with READY, for an outside
            // harness to read.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("READY");
            sb.AppendLine("Version=" + AppConst.VersionName);
            sb.AppendLine("Title=" + Text);
            sb.AppendLine("Width=" + Width + " Height=" + Height);
            sb.AppendLine("LoginVisible=" + _pnlLogin.Visible);
            sb.AppendLine("MainVisible=" + _pnlMain.Visible);
            sb.AppendLine("GridColumns=" + _grid.Columns.Count);
            sb.AppendLine("LocalPort=" + _cfg.LocalPort);
            sb.AppendLine("ServerUrl=" + _cfg.ServerUrl);
            sb.AppendLine("TrayIcon=" + (_tray != null && _tray.Icon != null));
            // Reports only whether a token is present in memory ("in-memory" or "none").
            sb.AppendLine("TokenProtected=" + (string.IsNullOrEmpty(_cfg.Token) ? "none" : "in-memory"));
            sb.AppendLine("Exception=none");
            // A failed write is ignored; the caller exits right after in either case.
            try { File.WriteAllText(Program.SelfTestPath, sb.ToString(), Encoding.UTF8); } catch (Exception) { }
        }

        // ====================== 关闭处理 ======================
        void OnClosing(object sender, FormClosingEventArgs e)
        {
            // Only a user close with tray mode on and no _reallyExit is turned into a minimise.
            // Shutdowns and other close reasons always fall through to teardown.
            if (!_reallyExit && e.CloseReason == CloseReason.UserClosing && _cfg.MinimizeToTray)
            {
                // 点右上角 X：改为最小化到托盘，代理继续运行
                e.Cancel = true;
                WindowState = FormWindowState.Minimized;
                return;
            }
            // 真正退出：还原系统代理、停止代理
            try { _timer.Stop(); } catch (Exception) { }
            try { if (_sysProxyOn) SystemProxy.Disable(); } catch (Exception) { }
            try { _proxy.Stop(); } catch (Exception) { }
            // Hiding and disposing the tray icon keeps it from staying in the notification area
            // after the process ends.
            try { if (_tray != null) { _tray.Visible = false; _tray.Dispose(); } } catch (Exception) { }
            try { if (_trayBmp != null) _trayBmp.Dispose(); } catch (Exception) { }
        }

        // ====================== 登录/恢复 ======================
        void OnLoginClick(object sender, EventArgs e)
        {
            // Server and username are trimmed; the password is taken as typed.
            string server = _txtServer.Text.Trim();
            string user = _txtUser.Text.Trim();
            string pass = _txtPass.Text;
            if (server == "" || user == "" || pass == "")
            {
                _lblLoginTip.Text = "请填写服务器、账号与密码";
                return;
            }
            _lblLoginTip.ForeColor = Color.Gray;
            _lblLoginTip.Text = "正在登录…";
            // The button stays disabled until DoLogin enables it again on either success or
            // failure.
            _btnLogin.Enabled = false;
            new Thread(delegate() { DoLogin(server, user, pass); }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs on a worker thread. The client is rebuilt for the typed server with empty
        /// SignSecret and Token, so no stale credentials are sent. Login reports failure by
        /// throwing, which shows the message on the login form.
        /// </summary>
        void DoLogin(string server, string user, string pass)
        {
            try
            {
                _api = new ApiClient(server);
                _api.SignSecret = "";
                _api.Token = "";
                object data = _api.Login(user, pass, _cfg.DeviceId);
                _api.Token = Json.Str(data, "token", "");
                // The config is saved before the UI switches, so a restart can resume with this
                // token even if a later step fails.
                _cfg.ServerUrl = server;
                _cfg.Username = user;
                _cfg.Token = _api.Token;
                _cfg.TokenExpire = Json.Str(data, "expires_at", "");
                _cfg.Save();
                // The user object is read only when the response is a dictionary with a "user"
                // key; otherwise FromJson gets null.
                object u = Json.AsDict(data) != null && Json.AsDict(data).ContainsKey("user") ? Json.AsDict(data)["user"] : null;
                _user = UserInfo.FromJson(u);

                Ui(delegate
                {
                    _pnlLogin.Visible = false;
                    _pnlMain.Visible = true;
                    _lblLoginTip.Text = "";
                    _btnLogin.Enabled = true;
                    _txtSetServer.Text = server;
                    _lblUser.Text = _user.Username + " · " + (_user.Level > 0 ? "VIP" : "普通");
                    AppendLog("登录成功：" + _user.Username);
                });
                // These three each start their own worker thread, so they run alongside each other
                // once the main panel is visible.
                RefreshNodes();
                LoadAnnouncements();
                CheckVersion();
            }
            catch (Exception ex)
            {
                Ui(delegate
                {
                    _btnLogin.Enabled = true;
                    _lblLoginTip.ForeColor = Color.FromArgb(213, 73, 65);
                    _lblLoginTip.Text = "登录失败：" + ex.Message;
                    AppendLog("登录失败：" + ex.Message);
                });
            }
        }

        /// <summary>
        /// Runs on a worker thread using the client built in the constructor with the saved token.
        /// Bootstrap returns the user and the node list in one call.
        /// </summary>
        void SilentResume()
        {
            try
            {
                object data = _api.Bootstrap(AppConst.VersionCode);
                object u = Json.AsDict(data) != null && Json.AsDict(data).ContainsKey("user") ? Json.AsDict(data)["user"] : null;
                _user = UserInfo.FromJson(u);
                List<ProxyNode> list = new List<ProxyNode>();
                // Nodes are parsed off the UI thread and swapped into _nodes only inside Ui.
                foreach (object o in Json.List(data, "nodes")) list.Add(ProxyNode.FromJson(o));
                Ui(delegate
                {
                    _pnlLogin.Visible = false;
                    _pnlMain.Visible = true;
                    if (_user != null) _lblUser.Text = _user.Username + " · " + (_user.Level > 0 ? "VIP" : "普通");
                    _nodes.Clear(); _nodes.AddRange(list);
                    RenderNodes();
                    AppendLog("已恢复登录，节点 " + _nodes.Count + " 个");
                });
                LoadAnnouncements();
                CheckVersion();
            }
            catch (Exception ex)
            {
                Ui(delegate
                {
                    // Any failure clears the saved token, so the next start shows the login form
                    // instead of trying to resume again.
                    _cfg.Token = "";
                    _cfg.Save();
                    _api.Token = "";
                    _lblLoginTip.ForeColor = Color.FromArgb(213, 73, 65);
                    _lblLoginTip.Text = "登录已失效，请重新登录（" + ex.Message + "）";
                    AppendLog("登录已失效：" + ex.Message);
                });
            }
        }

        // ====================== 节点 ======================
        void RefreshNodes()
        {
            // Fetch and parse happen on a worker thread; _nodes changes only on the UI thread, so
            // the grid and list stay in step.
            new Thread(delegate()
            {
                try
                {
                    object data = _api.Nodes();
                    List<ProxyNode> list = new List<ProxyNode>();
                    foreach (object o in Json.List(data, "nodes")) list.Add(ProxyNode.FromJson(o));
                    Ui(delegate
                    {
                        _nodes.Clear();
                        _nodes.AddRange(list);
                        RenderNodes();
                        AppendLog("节点已刷新：" + _nodes.Count + " 个");
                    });
                }
                catch (Exception ex)
                {
                    Ui(delegate { AppendLog("刷新节点失败：" + ex.Message); });
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Rebuilds every row from _nodes in order, then selects the row whose Id matches the saved
        /// SelectedNodeId if one is found.
        /// </summary>
        void RenderNodes()
        {
            _grid.Rows.Clear();
            int selectedRow = -1;
            for (int i = 0; i < _nodes.Count; i++)
            {
                ProxyNode n = _nodes[i];
                string note;
                // Only one note is shown, in this order: unsupported protocol, then exclusive,
                // then VIP.
                if (!n.Supported) note = "需 Xray 核心（暂不支持）";
                else if (n.Exclusive) note = "独享";
                else if (n.IsVip) note = "VIP";
                else note = "";
                // A latency of zero or less shows "-", meaning the node has not been tested.
                int row = _grid.Rows.Add(n.Name, n.Region, n.ProtocolLabel,
                    n.LatencyMs > 0 ? (n.LatencyMs + " ms") : "-",
                    n.LoadPercent + "%",
                    note);
                _grid.Rows[row].Tag = n;
                if (n.Id == _cfg.SelectedNodeId) selectedRow = row;
            }
            if (selectedRow >= 0 && selectedRow < _grid.Rows.Count)
                _grid.Rows[selectedRow].Selected = true;
        }

        /// <summary>
        /// index is the node's position in the list PingAll copied, which matches the grid row
        /// while the grid has not been rebuilt; the bounds check stops writes once rows are
        /// missing.
        /// </summary>
        void UpdateLatencyCell(int index, int ms)
        {
            if (index < 0 || index >= _grid.Rows.Count) return;
            // Unlike RenderNodes, a result of zero or less shows as a timeout, because here a ping
            // has just run.
            _grid.Rows[index].Cells["colLat"].Value = ms > 0 ? (ms + " ms") : "超时";
        }

        ProxyNode SelectedNode()
        {
            if (_grid.SelectedRows.Count == 0) return null;
            return _grid.SelectedRows[0].Tag as ProxyNode;
        }

        /// <summary>
        /// Pings run one after another on a worker thread, each with a 4000 ms timeout. The loop
        /// runs over a copy of the list, so a refresh during the run does not change it.
        /// </summary>
        void PingAll()
        {
            if (_nodes.Count == 0) return;
            _btnPing.Enabled = false;
            AppendLog("开始测速…");
            List<ProxyNode> nodes = new List<ProxyNode>(_nodes);
            new Thread(delegate()
            {
                for (int i = 0; i < nodes.Count; i++)
                {
                    ProxyNode n = nodes[i];
                    string err;
                    int ms = Socks5Upstream.Ping(n, 4000, out err);
                    // The result is written into the shared ProxyNode, where RenderNodes and
                    // PickFailoverNode read it later.
                    n.LatencyMs = ms;
                    int idx = i;
                    Ui(delegate { UpdateLatencyCell(idx, ms); });
                }
                Ui(delegate { _btnPing.Enabled = true; AppendLog("测速完成"); });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Checks run in order: a node is selected, its protocol is supported, no connection is
        /// active, and the port is free. Only then is the choice saved and the start handed to a
        /// worker thread.
        /// </summary>
        void ConnectSelected()
        {
            ProxyNode n = SelectedNode();
            if (n == null)
            {
                MessageBox.Show(this, "请先选择一个节点", "BRIVIREX", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!n.Supported)
            {
                MessageBox.Show(this,
                    "节点「" + n.Name + "」使用 " + n.ProtocolLabel + " 协议。\r\n" +
                    "Windows 客户端原生支持 SOCKS5，该协议需要额外 Xray 核心，暂不支持。\r\n" +
                    "请选择一个 SOCKS5 节点。",
                    "协议暂不支持", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_connected) return;
            int port = (int)_numPort.Value;
            if (PortInUse(port))
            {
                MessageBox.Show(this,
                    "端口 " + port + " 已被其它程序占用。\r\n请在「设置」中更换本地监听端口后重试。",
                    "端口被占用", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                AppendLog("端口 " + port + " 被占用，无法启动本地代理");
                return;
            }
            _cfg.SelectedNodeId = n.Id;
            _cfg.Save();
            // The start runs off the UI thread because the check ping can take up to 8000 ms.
            new Thread(delegate() { StartProxy(n, port, true); }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs on a worker thread (from ConnectSelected or HealthTick). A negative ping result
        /// means the node cannot be reached, and err holds the reason.
        /// </summary>
        void StartProxy(ProxyNode n, int port, bool verifyFirst)
        {
            // 上游连通性校验
            if (verifyFirst)
            {
                string err;
                int ms = Socks5Upstream.Ping(n, 8000, out err);
                if (ms < 0)
                {
                    Ui(delegate
                    {
                        AppendLog("连接失败：" + err);
                        MessageBox.Show(this, "无法连接到节点：" + err, "连接失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    });
                    return;
                }
            }
            try
            {
                _proxy.Start(port, n);
                // _connected is set only after Start succeeds; from then on ConnectSelected
                // ignores clicks until Disconnect.
                _connected = true;
                _healthFail = 0;
                _lastReportedUp = 0;
                _lastReportedDown = 0;
                // Reads the checkbox as it is now, not the saved AutoSystemProxy value.
                if (_chkAutoProxy != null && _chkAutoProxy.Checked)
                {
                    SystemProxy.Enable(port);
                    _sysProxyOn = true;
                }
                Ui(delegate
                {
                    _lblState.Text = "已连接 · " + n.Name;
                    if (_tray != null) _tray.Text = "BRIVIREX 代理 - 已连接 " + n.Name;
                    AppendLog("已连接：" + n.Name + "，本地端口 " + port);
                });
            }
            catch (Exception ex)
            {
                Ui(delegate
                {
                    AppendLog("启动本地代理失败：" + ex.Message);
                    MessageBox.Show(this, "启动本地代理失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                });
            }
        }

        /// <summary>
        /// Called on the UI thread (toolbar, tray, or through Ui from HealthTick), so it sets the
        /// labels directly.
        /// </summary>
        void Disconnect()
        {
            try
            {
                _proxy.Stop();
                _connected = false;
                _healthFail = 0;
                if (_sysProxyOn)
                {
                    SystemProxy.Disable();
                    _sysProxyOn = false;
                }
                _lblState.Text = "未连接";
                if (_tray != null) _tray.Text = "BRIVIREX 代理";
                AppendLog("已断开连接");
            }
            catch (Exception ex)
            {
                AppendLog("断开失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Tests the port by binding it on loopback: a SocketException counts as in use, and a
        /// successful bind is released at once in finally.
        /// </summary>
        static bool PortInUse(int port)
        {
            TcpListener listener = null;
            try
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                return false;
            }
            catch (SocketException)
            {
                return true;
            }
            finally
            {
                try { if (listener != null) listener.Stop(); }
                catch (Exception) { }
            }
        }

        // ====================== 节点健康检查 / 自动切换 ======================
        void HealthTick()
        {
            if (!_connected || !_cfg.Failover) return;
            if (_healthBusy) return;
            if ((DateTime.Now - _lastHealth).TotalSeconds < 60.0) return;
            _lastHealth = DateTime.Now;
            _healthBusy = true;
            // The current node is captured on the UI thread before the worker starts.
            ProxyNode cur = _proxy.Node;
            new Thread(delegate()
            {
                try
                {
                    if (cur == null) return;
                    string err;
                    int ms = Socks5Upstream.Ping(cur, 6000, out err);
                    if (ms >= 0)
                    {
                        _healthFail = 0;
                        return;
                    }
                    // The switch waits for two failures in a row; for example, a failed check at
                    // one minute logs count 1, and a second failure a minute later starts the
                    // switch.
                    _healthFail++;
                    AppendLog("节点巡检失败 " + _healthFail + " 次：" + err);
                    if (_healthFail < 2) return;

                    // Invoke runs the pick on the UI thread, where _nodes changes, and blocks this
                    // worker until it returns the node.
                    ProxyNode next = (ProxyNode)Invoke(new Func<ProxyNode>(delegate { return PickFailoverNode(cur); }));
                    if (next == null)
                    {
                        AppendLog("没有可用的备用节点，保持当前连接");
                        return;
                    }
                    AppendLog("自动切换到节点：" + next.Name);
                    // Uses the saved port, not the value currently in the settings field.
                    int port = _cfg.LocalPort;
                    Ui(delegate { _lblState.Text = "切换中 · " + next.Name; });
                    try { _proxy.Stop(); }
                    catch (Exception) { }
                    // verifyFirst is true, so a dead fallback node logs an error; the connection is
                    // then closed as by Disconnect, which also restores the system proxy.
                    StartProxy(next, port, true);
                    if (!_proxy.Running) Ui(delegate { Disconnect(); });
                    _healthFail = 0;
                }
                finally
                {
                    // Cleared in finally so the next check can run even after an early return or
                    // an exception.
                    _healthBusy = false;
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Picks the supported node, other than exclude, with the lowest positive latency. Untested
        /// nodes count as int.MaxValue, and ties keep the earlier node. For latencies 120, 0 and 80
        /// in that order it returns the 80 ms node; if none are supported it returns null.
        /// </summary>
        ProxyNode PickFailoverNode(ProxyNode exclude)
        {
            ProxyNode best = null;
            foreach (ProxyNode n in _nodes)
            {
                if (n.Supported)
                {
                    if (exclude != null && n.Id == exclude.Id) continue;
                    if (best == null)
                        best = n;
                    else
                    {
                        int a = n.LatencyMs > 0 ? n.LatencyMs : int.MaxValue;
                        int b = best.LatencyMs > 0 ? best.LatencyMs : int.MaxValue;
                        if (a < b) best = n;
                    }
                }
            }
            return best;
        }

        // ====================== 公告 / 版本 ======================
        void LoadAnnouncements()
        {
            // Asks for up to 20 announcements and formats each as a tagged title line, with
            // optional indented content and date, followed by a blank line.
            new Thread(delegate()
            {
                try
                {
                    object data = _api.Announcements(20);
                    StringBuilder sb = new StringBuilder();
                    foreach (object o in Json.List(data, "announcements"))
                    {
                        Announcement a = Announcement.FromJson(o);
                        // "important" and "warning" get their own tags; any other level gets the
                        // general tag.
                        string tag = a.Level == "important" ? "[重要]" : (a.Level == "warning" ? "[提醒]" : "[公告]");
                        if (a.Pinned) tag += "[置顶]";
                        sb.AppendLine(tag + " " + a.Title);
                        if (!string.IsNullOrEmpty(a.Content)) sb.AppendLine("    " + a.Content);
                        if (!string.IsNullOrEmpty(a.PublishedAt)) sb.AppendLine("    " + a.PublishedAt);
                        sb.AppendLine();
                    }
                    // An empty result shows a placeholder instead of an empty tab.
                    string text = sb.Length > 0 ? sb.ToString() : "暂无公告";
                    Ui(delegate { _txtNews.Text = text; });
                }
                catch (Exception ex)
                {
                    Ui(delegate { _txtNews.Text = "公告加载失败：" + ex.Message; });
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Any failure in the check is ignored without a message.
        /// </summary>
        void CheckVersion()
        {
            new Thread(delegate()
            {
                try
                {
                    object data = _api.VersionCheck(AppConst.VersionCode);
                    object latest = Json.AsDict(data) != null && Json.AsDict(data).ContainsKey("latest") ? Json.AsDict(data)["latest"] : null;
                    if (latest == null) return;
                    string name = Json.Str(latest, "version_name", "");
                    int code = Json.Int32(latest, "version_code", 0);
                    // The server reports a newer build when version_code is greater than this
                    // build's.
                    if (code > AppConst.VersionCode)
                    {
                        string url = Json.Str(latest, "apk_url", "");
                        AppendLog("发现新版本 " + name + "，下载地址：" + url);
                        Ui(delegate
                        {
                            if (MessageBox.Show(this, "发现新版本 " + name + "，是否前往下载？", "检查更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                            {
                                Uri link;
                                // The link is opened only if it parses as an absolute http or
                                // https address; anything else closes the dialog without action.
                                if (!Uri.TryCreate(url, UriKind.Absolute, out link) ||
                                    (link.Scheme != Uri.UriSchemeHttp && link.Scheme != Uri.UriSchemeHttps))
                                    return;
                                try { Process.Start(link.AbsoluteUri); }
                                catch (Exception) { }
                            }
                        });
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        // ====================== 设置 ======================
        void OnSaveSettings(object sender, EventArgs e)
        {
            // Saving does not restart an active connection; the new port applies on the next
            // connect. The API client is rebuilt for the new server with the saved token.
            _cfg.ServerUrl = _txtSetServer.Text.Trim();
            _cfg.LocalPort = (int)_numPort.Value;
            _cfg.AutoSystemProxy = _chkAutoProxy.Checked;
            _cfg.MinimizeToTray = _chkTray.Checked;
            _cfg.Failover = _chkFailover.Checked;
            _cfg.Save();
            AppConfig.SetAutoStart(_chkAutoStart.Checked);
            _api = new ApiClient(_cfg.ServerUrl);
            _api.Token = _cfg.Token;
            AppendLog("设置已保存");
            MessageBox.Show(this, "设置已保存。更换服务器后需要重新登录。", "BRIVIREX", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Stops the proxy, restores the system proxy and clears the saved token, then shows the
        /// login panel. _nodes and the grid keep their last contents.
        /// </summary>
        void OnLogoutClick(object sender, EventArgs e)
        {
            try { _proxy.Stop(); } catch (Exception) { }
            try { if (_sysProxyOn) { SystemProxy.Disable(); _sysProxyOn = false; } } catch (Exception) { }
            _connected = false;
            _cfg.Token = "";
            _cfg.Save();
            _api.Token = "";
            _user = null;
            _pnlMain.Visible = false;
            _pnlLogin.Visible = true;
            _lblLoginTip.Text = "";
            _lblState.Text = "未登录";
            AppendLog("已退出登录");
        }

        // ====================== 定时器 ======================
        void OnTimer(object sender, EventArgs e)
        {
            // Exceptions are swallowed so one failed update does not bring down the UI thread
            // through the timer.
            try
            {
                _lblSessions.Text = "连接数 " + _proxy.Sessions;
                _lblTraffic.Text = "↑ " + HumanSize(_proxy.TotalUp) + "  ↓ " + HumanSize(_proxy.TotalDown);
                HeartbeatTick();
                HealthTick();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs while a token is saved, connected or not, at most once every 60 s, and sends only
        /// the bytes since the last report; for example, an up total of 5000 after a report at 3000
        /// sends 2000.
        /// </summary>
        void HeartbeatTick()
        {
            if (string.IsNullOrEmpty(_cfg.Token)) return;
            if ((DateTime.Now - _lastBeat).TotalSeconds < 60.0) return;
            _lastBeat = DateTime.Now;
            long up = _proxy.TotalUp;
            long down = _proxy.TotalDown;
            long du = up - _lastReportedUp;
            long dd = down - _lastReportedDown;
            // A delta below zero, when totals fall under the last report, is sent as 0.
            if (du < 0) du = 0;
            if (dd < 0) dd = 0;
            // The baseline moves before the send, so a failed heartbeat drops that interval's
            // bytes from later reports.
            _lastReportedUp = up;
            _lastReportedDown = down;
            new Thread(delegate()
            {
                try { _api.Heartbeat(du, dd); }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Safe to call from any thread: off the UI thread it posts itself back with BeginInvoke
        /// and returns at once.
        /// </summary>
        void AppendLog(string msg)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(delegate { AppendLog(msg); }));
                return;
            }
            _txtLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + msg + Environment.NewLine);
            // Once the log passes 60,000 characters, only the last 30,000 are kept.
            if (_txtLog.TextLength > 60000) _txtLog.Text = _txtLog.Text.Substring(_txtLog.TextLength - 30000);
        }

        /// <summary>
        /// BeginInvoke does not wait, so a worker thread continues before the action runs.
        /// </summary>
        void Ui(MethodInvoker action)
        {
            if (InvokeRequired) { BeginInvoke(action); return; }
            action();
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or reaches TB. Bytes print as whole
        /// numbers and larger units with one decimal: 500 gives "500 B", 1536 gives "1.5 KB".
        /// </summary>
        internal static string HumanSize(long bytes)
        {
            string[] units = new string[] { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int idx = 0;
            while (v >= 1024 && idx < units.Length - 1) { v /= 1024; idx++; }
            if (idx == 0) return ((long)v) + " " + units[idx];
            return v.ToString("0.0") + " " + units[idx];
        }

        // ====================== 自测（无界面） ======================
        void RunApiTest()
        {
            // Everything runs on a worker thread that writes a key=value report next to the
            // application and then exits, whatever the outcome.
            new Thread(delegate()
            {
                StringBuilder sb = new StringBuilder();
                string outFile = Path.Combine(Program.AppDir, "app-apitest.txt");
                try
                {
                    string user = Environment.GetEnvironmentVariable("APP_USER") ?? "";
                    string pass = Environment.GetEnvironmentVariable("APP_PASS") ?? "";
                    _api = new ApiClient(_cfg.ServerUrl);
                    _api.SignSecret = "";
                    _api.Token = "";
                    object data = _api.Login(user, pass, _cfg.DeviceId);
                    string tok = Json.Str(data, "token", "");
                    sb.AppendLine("LOGIN=OK");
                    sb.AppendLine("TokenLen=" + tok.Length);
                    // 保存令牌后检查配置文件中的存储形式
                    _api.Token = tok;
                    _cfg.Token = tok;
                    _cfg.Save();
                    try
                    {
                        // Reads the saved config file back to check that it holds the "DPAPI:"
                        // marker and does not contain the token text itself.
                        string cfgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRIVIREX", "config.json");
                        string raw = File.ReadAllText(cfgPath, Encoding.UTF8);
                        bool enc = raw.IndexOf("DPAPI:", StringComparison.Ordinal) >= 0;
                        bool leak = tok.Length > 0 && raw.IndexOf(tok, StringComparison.Ordinal) >= 0;
                        sb.AppendLine("TokenEncryptedAtRest=" + enc);
                        sb.AppendLine("TokenPlaintextLeaked=" + leak);
                    }
                    catch (Exception ex) { sb.AppendLine("TokenEncryptCheck=ERR " + ex.Message); }
                    object nodeData = _api.Nodes();
                    List<object> nodeList = Json.List(nodeData, "nodes");
                    sb.AppendLine("NODES=" + nodeList.Count);
                    // Only the first node is pinged and tested through the local proxy.
                    if (nodeList.Count > 0)
                    {
                        ProxyNode first = ProxyNode.FromJson(nodeList[0]);
                        sb.AppendLine("Node0=" + first.Name + " " + first.Host + ":" + first.Port + " proto=" + first.ProtocolLabel + " supported=" + first.Supported);
                        string err;
                        int ms = Socks5Upstream.Ping(first, 6000, out err);
                        sb.AppendLine("Ping0=" + ms + " err=" + (err == null ? "" : err));
                        TestThroughLocalProxy(first, 11080, sb);
                    }
                }
                catch (Exception ex) { sb.AppendLine("LOGIN=FAIL " + ex.Message); }
                try { File.WriteAllText(outFile, sb.ToString(), Encoding.UTF8); } catch (Exception) { }
                Application.Exit();
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Starts the local proxy on the fixed port 11080 and fetches a test page through it twice,
        /// once with a SOCKS5 handshake and once with an HTTP CONNECT tunnel, so both client styles
        /// are exercised on the same port.
        /// </summary>
        void TestThroughLocalProxy(ProxyNode node, int port, StringBuilder sb)
        {
            try
            {
                _proxy.Start(port, node);
                sb.AppendLine("LocalProxyStarted=" + _proxy.Running);
                // A short pause before the first client connects.
                Thread.Sleep(200);
                sb.AppendLine("ViaSocks5=" + Socks5Fetch(port, "example.com", 80));
                sb.AppendLine("ViaHttpConnect=" + HttpTunnelFetch(port, "example.com", 80));
                _proxy.Stop();
                sb.AppendLine("LocalProxyStopped=" + (!_proxy.Running));
            }
            catch (Exception ex) { sb.AppendLine("LocalProxyTest=ERR " + ex.Message); }
        }

        static string Socks5Fetch(int localPort, string host, int targetPort)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                s.ReceiveTimeout = 20000; s.SendTimeout = 20000;
                s.Connect(IPAddress.Loopback, localPort);
                NetworkStream ns = new NetworkStream(s, true);
                // Greeting: version 5, one method, method 0 (no authentication). The proxy must
                // answer 5, 0.
                Socks5Upstream.WriteBytes(ns, new byte[] { 5, 1, 0 });
                byte[] g = Socks5Upstream.ReadExact(ns, 2);
                if (g == null || g[0] != 5 || g[1] != 0) return "GREET-FAIL";

                byte[] hostBytes = Encoding.UTF8.GetBytes(host);
                MemoryStream req = new MemoryStream();
                // CONNECT request: version 5, command 1 (connect), reserved 0, address type 3
                // (domain name), then length, name and big-endian port; port 80 is written as
                // 0x00, 0x50.
                req.WriteByte(5); req.WriteByte(1); req.WriteByte(0); req.WriteByte(3);
                // The length is stored in one byte, so the host name must be at most 255 bytes.
                req.WriteByte((byte)hostBytes.Length);
                req.Write(hostBytes, 0, hostBytes.Length);
                req.WriteByte((byte)((targetPort >> 8) & 0xFF)); req.WriteByte((byte)(targetPort & 0xFF));
                Socks5Upstream.WriteBytes(ns, req.ToArray());

                byte[] rep = Socks5Upstream.ReadExact(ns, 4);
                if (rep == null) return "REPLY-NULL";
                if (rep[1] != 0) return "CONNECT-FAIL-0x" + rep[1].ToString("x2");
                int addrLen;
                // The bound address after the 4-byte header is 4 bytes for IPv4, 16 for IPv6, or
                // length-prefixed for a domain. It and the 2-byte port are read and discarded so
                // the stream is positioned at the tunnelled data.
                if (rep[3] == 0x01) addrLen = 4;
                else if (rep[3] == 0x04) addrLen = 16;
                else
                {
                    byte[] l = Socks5Upstream.ReadExact(ns, 1);
                    if (l == null) return "ADDR-FAIL";
                    addrLen = l[0];
                }
                Socks5Upstream.ReadExact(ns, addrLen + 2);

                byte[] http = Encoding.ASCII.GetBytes("GET / HTTP/1.0\r\nHost: " + host + "\r\n\r\n");
                ns.Write(http, 0, http.Length); ns.Flush();
                return ReadStatusLine(ns);
            }
            catch (Exception ex) { return "ERR " + ex.Message; }
            finally { try { s.Close(); } catch (Exception) { } }
        }

        static string HttpTunnelFetch(int localPort, string host, int targetPort)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                s.ReceiveTimeout = 20000; s.SendTimeout = 20000;
                s.Connect(IPAddress.Loopback, localPort);
                NetworkStream ns = new NetworkStream(s, true);
                string req = "CONNECT " + host + ":" + targetPort + " HTTP/1.1\r\nHost: " + host + ":" + targetPort + "\r\n\r\n";
                byte[] rb = Encoding.ASCII.GetBytes(req);
                ns.Write(rb, 0, rb.Length); ns.Flush();

                List<byte> resp = new List<byte>();
                byte[] b = new byte[1];
                int n;
                // Reads one byte at a time until the blank line (CR LF CR LF) ends the response
                // header, so no tunnelled bytes are taken by mistake.
                while ((n = ns.Read(b, 0, 1)) > 0)
                {
                    resp.Add(b[0]);
                    int c = resp.Count;
                    if (c >= 4 && resp[c - 4] == 13 && resp[c - 3] == 10 && resp[c - 2] == 13 && resp[c - 1] == 10)
                        break;
                }
                string head = Encoding.ASCII.GetString(resp.ToArray());
                string first = head.Length > 0 ? head.Split('\n')[0].Trim() : "(empty)";
                // The tunnel counts as open if "200" appears anywhere in the first response line.
                if (first.IndexOf("200", StringComparison.Ordinal) < 0) return "TUNNEL-FAIL: " + first;

                byte[] http = Encoding.ASCII.GetBytes("GET / HTTP/1.0\r\nHost: " + host + "\r\n\r\n");
                ns.Write(http, 0, http.Length); ns.Flush();
                string body = ReadStatusLine(ns);
                return first + " | " + body;
            }
            catch (Exception ex) { return "ERR " + ex.Message; }
            finally { try { s.Close(); } catch (Exception) { } }
        }

        /// <summary>
        /// Takes whatever a single Read of up to 4096 bytes returns and gives back its first line,
        /// trimmed.
        /// </summary>
        static string ReadStatusLine(Stream ns)
        {
            byte[] buf = new byte[4096];
            int n = ns.Read(buf, 0, buf.Length);
            if (n <= 0) return "EMPTY";
            string txt = Encoding.ASCII.GetString(buf, 0, n);
            return txt.Length > 0 ? txt.Split('\n')[0].Trim() : "(empty)";
        }
    }
}
