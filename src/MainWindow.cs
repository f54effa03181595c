/*
 * Builds the store's main window and runs its right-hand live panel. The constructor loads the
 * store state from a JSON file. If reading throws, it falls back to an empty store and flags the
 * failure. It then wires the optional login-based services, styles a borderless resizable window,
 * builds the layout, starts the live panel and opens the home page. A screenshot path instead
 * gives a fixed-size capture that closes itself once rendered. DrawLive rebuilds the friends panel
 * from scratch each time from the fields liveList, liveError, liveFollowTab and liveExpanded,
 * which loaders and click handlers set. Avatars load asynchronously into a per-URL cache, and
 * starting a store game creates a LiveWatcher that announces and later withdraws the player's live
 * status through the online client.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using Microsoft.Win32;

namespace ObvoRia {
    public partial class MainWindow : Window {
        /// <summary>
        /// The whole store state. It is replaced by an empty StoreData when the state file cannot
        /// be read.
        /// </summary>
        private StoreData data;
        private string dataFile;
        /// <summary>
        /// Set only in the constructor's catch, when loading throws. The message shown then tells
        /// the user the existing file stays untouched and will not be overwritten.
        /// </summary>
        private bool dataLoadFailed;
        private readonly string baseDir = Ui.BaseDir;
        private UserContext user;
        private LoginService login;
        private DownloadService downloads;
        private StoreOnline online;
        /// <summary>
        /// testing is true in screenshot mode. It stops InitLive before the timer starts and, like
        /// uiTesting, stops StartLiveWatch from announcing anything.
        /// </summary>
        private bool testing, uiTesting;
        private string lastAlert = "";
        private bool? nextLogin;

        private string page = "หน้าแรก";
        private string query = "";
        private readonly List<string> history = new List<string>();
        /// <summary>
        /// Starts at -1, which is before any entry in history.
        /// </summary>
        private int historyIndex = -1;
        private int heroIndex;
        private Grid shell;
        private StackPanel nav;
        private Border profile;
        private TextBox search;
        private StackPanel content, friends;
        private TextBlock toast, cartLabel;

        /// <summary>
        /// A non-null transferGame counts as a running transfer in the TransferRunning check
        /// registered by the constructor.
        /// </summary>
        private string transferGame, transferTitle;
        private TransferProgress transferState;
        private System.Threading.CancellationTokenSource transferCts;
        private ProgressBar transferBar;
        private TextBlock transferText;
        private bool publishingLauncher;
        private List<ReleaseInfo> releases;
        private bool releasesLoading;
        private string releasesError;

        private MembershipInfo membership;
        private bool membershipLoading;
        private string membershipError, membershipFor;
        private PayUi payUi;
        /// <summary>
        /// Payment polling interval in milliseconds; 5000 is five seconds.
        /// </summary>
        private int payPollMs = 5000;
        /// <summary>
        /// The process launcher is kept in a field, defaulting to StartProcess, so it can be
        /// swapped without touching callers.
        /// </summary>
        private Action<ProcessStartInfo> startProcess = StartProcess;

        /// <summary>
        /// null means the list has not loaded yet, which DrawLive shows as loading or as an error.
        /// An empty list means the load succeeded and nobody is live.
        /// </summary>
        private List<LiveStreamer> liveList;
        private bool liveLoading;
        private string liveError;
        /// <summary>
        /// liveFollowTab picks the "following" tab. liveExpanded shows the whole list instead of
        /// the first six; it is reset whenever the tab changes.
        /// </summary>
        private bool liveFollowTab, liveExpanded;
        private System.Windows.Threading.DispatcherTimer liveTimer;
        private LiveWatcher liveWatcher;
        /// <summary>
        /// Id of the game the current LiveWatcher announces. It is cleared on the UI thread when
        /// that watcher ends.
        /// </summary>
        private string liveWatchGame;
        /// <summary>
        /// Decoded avatar images keyed by URL, so a redraw reuses them instead of downloading
        /// again.
        /// </summary>
        private readonly Dictionary<string, ImageSource> avatarCache = new Dictionary<string, ImageSource>();
        /// <summary>
        /// URLs with a download in flight. LoadAvatar uses this set so repeated redraws never start
        /// a second request for the same URL.
        /// </summary>
        private readonly HashSet<string> avatarLoading = new HashSet<string>();

        private const string AdminPageName = "หลังบ้าน";
        private string adminTab = "ภาพรวม";
        private bool adminLoading;
        private string adminError;
        private AdminOverview adminOverview;
        private List<AdminPayment> adminPayments;
        private List<AdminUser> adminUsers;
        private bool adminUsersLoading;
        private string adminUsersError;
        private string adminQuery = "";

        public bool? NextLogin { get { return nextLogin; } private set { nextLogin = value; } }

        /// <summary>
        /// Per-user key into the store data; MyCart and the account lookups in StartLiveWatch index
        /// by it.
        /// </summary>
        private string Key { get { return user.StateKey; } }

        private List<string> MyCart { get { return data.CartFor(user.StateKey); } }

        /// <summary>
        /// Passing a screenshot path turns on testing mode. A stateOverride points at another state
        /// file. Without a context the window runs local-only, and without a login service there is
        /// no download or online client.
        /// </summary>
        public MainWindow(string screenshot, string stateOverride = null, UserContext context = null, LoginService service = null) {
            testing = screenshot != null;
            // The default state file is Data/store.json under the program's base folder.
            dataFile = stateOverride ?? Path.Combine(baseDir, "Data", "store.json");
            user = context ?? UserContext.LocalOnly();
            login = service;
            try {
                data = Storage.Load(dataFile);
            } catch (Exception ex) {
                data = new StoreData();
                dataLoadFailed = true;
                System.Windows.MessageBox.Show("อ่านข้อมูลเดิมไม่ได้ ไฟล์เดิมยังอยู่ครบและโปรแกรมจะไม่บันทึกทับ: " + ex.Message, "ObvoRia Store");
            }
            RememberAccount();
            // Downloads need the login service, so downloads stays null in local-only runs.
            downloads = login != null ? new DownloadService(login, baseDir) : null;
            // The global "transfer running" check is registered only in a normal run. It stays
            // untouched when a screenshot or an alternate state file is in use. It reports true
            // while a game transfer or a launcher publish is under way.
            if (screenshot == null && stateOverride == null)
                LauncherUpdateUi.TransferRunning = () => transferGame != null || publishingLauncher;
            Closing += OnClosingWindow;
            Title = "ObvoRia Store";
            Icon = LoadImage(Path.Combine(baseDir, "Assets", "obvoria-logo.png"));
            Width = 1500;
            Height = 880;
            MinWidth = 1120;
            MinHeight = 720;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            // WindowStyle.None together with a WindowChrome whose CaptionHeight is 0 removes the
            // system title bar. ResizeBorderThickness of 6 keeps draggable resize edges.
            WindowStyle = System.Windows.WindowStyle.None;
            ResizeMode = System.Windows.ResizeMode.CanResize;
            Background = B("#101112");
            Foreground = White;
            FontFamily = new System.Windows.Media.FontFamily("Leelawadee UI, Segoe UI");
            FontSize = 16;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            WindowChrome.SetWindowChrome(this, new WindowChrome {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                NonClientFrameEdges = NonClientFrameEdges.None,
                UseAeroCaptionButtons = false
            });
            // The dark frame is applied in SourceInitialized, which is the first point at which
            // the window has a native handle.
            SourceInitialized += delegate { ApplyDarkFrame(); };
            Resources = Ui.Theme();
            // Build runs before InitLive because it creates the friends panel. DrawLive returns
            // early while that panel is null, so the order matters for the first live draw.
            Build();
            InitLive();
            Go("หน้าแรก");
            // Screenshot runs use a fixed 1672×941 window at the top-left corner, so each capture
            // has the same size.
            if (screenshot != null) {
                Width = 1672;
                Height = 941;
                Left = 0;
                Top = 0;
                Loaded += delegate { CaptureScreenshot(screenshot); };
            }
        }

        private void ApplyDarkFrame() {
            Ui.ApplyDarkFrame(this);
        }

        // Screenshot mode: once layout and rendering are done, save the window as PNG and close.
        private void CaptureScreenshot(string path) {
            // ApplicationIdle priority delays the capture until pending layout and render work on
            // the dispatcher is done, so the image shows the finished page.
            Dispatcher.BeginInvoke(new Action(delegate {
                Ui.SavePng(this, path);
                Close();
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        // Redraw the profile card and the page (after the avatar changes).
        private void Rebuild() {
            UpdateProfile();
            Render();
        }

        // The live panel loads with an online client, in online mode, with a session.
        private bool LiveOnline {
            // All three conditions must hold. A usable online client without a session, or a
            // session in a non-online mode, still shows the hint instead of the list.
            get { return online != null && user.Mode == AccessMode.Online && user.Session != null; }
        }

        private TextBlock T(string s, double size, Brush color = null, bool bold = false) {
            return Ui.T(s, size, color, bold);
        }

        private StackPanel Row() {
            return Ui.Row();
        }

        // แถบ "กำลังไลฟ์" (ฝั่งขวา) ทำงาน 3 อย่าง:
        //   1) ดึงรายชื่อคนไลฟ์ + สถานะติดตามของฉัน จากเซิร์ฟเวอร์ (ทุก 30 วินาที)
        //   2) แท็บ "ติดตาม" แสดงเฉพาะคนที่ติดตาม
        //   3) ขณะผู้ใช้กำลังเล่นเกมของร้าน โปรแกรมเป็นตัวประกาศ "กำลังใช้ TikTok LIVE"
        private void InitLive() {
            // The online client exists only when the login service has a usable config. Otherwise
            // online stays null, and LoadAvatar and StartLiveWatch return without doing anything.
            online = (login != null && login.Config != null && login.Config.Usable) ? new StoreOnline(login) : null;
            if (testing) return;
            liveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            liveTimer.Tick += delegate {
                // A tick is skipped only when the window is minimized and not active. In every
                // other state the list refreshes every 30 seconds.
                if (IsActive || WindowState != System.Windows.WindowState.Minimized) LoadLive();
            };
            liveTimer.Start();
            // On close, both the refresh timer and any active game watcher are stopped so neither
            // keeps running after the window is gone.
            Closed += delegate {
                if (liveTimer != null) liveTimer.Stop();
                if (liveWatcher != null) liveWatcher.Stop();
            };
            LoadLive();
        }

        private void DrawLive() {
            if (friends == null) return;
            friends.Children.Clear();
            // Substitutes an empty list so counting and filtering work even before the first load.
            var live = liveList ?? new List<LiveStreamer>();

            var title = Row();
            title.Children.Add(LiveIcon("broadcast", 30));
            // The count in parentheses appears only once the list has loaded in online mode; while
            // loading or offline the title has no number.
            var titleText = T("กำลังไลฟ์" + (LiveOnline && liveList != null ? " (" + live.Count + ")" : ""), 24, null, true);
            titleText.TextWrapping = TextWrapping.NoWrap;
            title.Children.Add(titleText);
            friends.Children.Add(title);

            // ยังไม่ตั้งค่าออนไลน์ / ยังไม่เข้าระบบ = บอกวิธีเปิด
            if (!LiveOnline) {
                friends.Children.Add(Spacer(18));
                var hint = T(user.Mode == AccessMode.LocalOnly
                    ? "ยังไม่ได้ตั้งค่าระบบออนไลน์"
                    : "เข้าสู่ระบบออนไลน์เพื่อดูว่าใครกำลังไลฟ์เกมของร้าน",
                    15, LiveMuted);
                friends.Children.Add(hint);
                return;
            }

            var tabs = Row();
            tabs.Margin = new Thickness(0, 16, 0, 10);
            // Both tab handlers reset liveExpanded, so the new tab always opens collapsed to six
            // rows.
            tabs.Children.Add(LiveTab("ทั้งหมด", !liveFollowTab, delegate { liveFollowTab = false; liveExpanded = false; DrawLive(); }));
            var followTab = LiveTab("ติดตาม", liveFollowTab, delegate { liveFollowTab = true; liveExpanded = false; DrawLive(); });
            followTab.Margin = new Thickness(8, 0, 0, 0);
            tabs.Children.Add(followTab);
            friends.Children.Add(tabs);

            // An error replaces the list only when nothing has loaded yet. After one successful
            // load, a failed refresh keeps showing the last list.
            if (liveError != null && liveList == null) {
                friends.Children.Add(T(liveError, 14, Ui.ErrorText));
                var retry = Ui.Link("ลองอีกครั้ง", LoadLive, Alert);
                retry.Margin = new Thickness(0, 10, 0, 0);
                friends.Children.Add(retry);
            } else if (liveList == null) {
                friends.Children.Add(T("กำลังโหลด…", 14, LiveMuted));
            } else {
                // The following tab keeps only entries whose Following flag is set. The all tab
                // uses the full list as is.
                var visible = liveFollowTab ? live.Where(x => x.Following).ToList() : live;
                if (visible.Count == 0) {
                    var empty = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
                    empty.Children.Add(T(liveFollowTab ? "คนที่คุณติดตามยังไม่ได้ไลฟ์ตอนนี้" : "ยังไม่มีใครไลฟ์เกมของร้านตอนนี้", 16, null, true));
                    var emptyHint = T(liveFollowTab ? "กดรูปหัวใจที่ชื่อสตรีมเมอร์ในแท็บ ทั้งหมด เพื่อติดตาม" : "เปิดเกมจากร้านแล้วเชื่อม TikTok LIVE ในเกม ชื่อของคุณจะขึ้นที่นี่อัตโนมัติ", 13, LiveMuted);
                    emptyHint.Margin = new Thickness(0, 8, 0, 0);
                    empty.Children.Add(emptyHint);
                    friends.Children.Add(empty);
                    return;
                }

                // แสดง 6 คนแรก แล้วค่อย "ดูไลฟ์ทั้งหมด"
                var shown = liveExpanded ? visible.Count : Math.Min(6, visible.Count);
                // Every row but the last gets a divider line beneath it.
                for (int i = 0; i < shown; i++) friends.Children.Add(LiveRowUi(visible[i], i < shown - 1));
                if (visible.Count > 6) {
                    var foot = Row();
                    foot.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    foot.Margin = new Thickness(0, 14, 0, 0);
                    var more = Ui.Link(liveExpanded ? "ย่อรายการ" : "ดูไลฟ์ทั้งหมด (" + visible.Count + ")", delegate { liveExpanded = !liveExpanded; DrawLive(); }, Alert);
                    ((TextBlock)more.Content).FontSize = 17;
                    ((TextBlock)more.Content).Foreground = LiveGame;
                    foot.Children.Add(more);
                    var chev = LiveIcon("chevron", 16);
                    chev.Margin = new Thickness(6, 0, 0, 0);
                    foot.Children.Add(chev);
                    friends.Children.Add(foot);
                }
            }
        }

        private static Border Spacer(double h) {
            return new Border { Height = h };
        }

        /// <summary>
        /// Builds a pill-shaped tab button. The active tab gets dark text on an orange gradient; an
        /// inactive one gets white text with a grey outline on a transparent background.
        /// </summary>
        private Button LiveTab(string text, bool active, Action click) {
            var label = T(text, 14, active ? Ui.B("#141414") : Ui.White, true);
            label.TextAlignment = TextAlignment.Center;
            var button = new Button {
                Content = label,
                Width = 96, Height = 36,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(1),
                Foreground = Ui.White,
                BorderBrush = active ? Ui.B("#FF9800") : Ui.B("#5a5a5a"),
                Background = active ? Ui.Gradient("#FF9800", "#E66D00", 90) : System.Windows.Media.Brushes.Transparent
            };
            // The custom template replaces the default button chrome. A corner radius of 18 is
            // half of the 36 height, which gives fully rounded ends. Background, border brush and
            // thickness still come from the button through template bindings.
            var tpl = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(18));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(presenter);
            tpl.VisualTree = border;
            button.Template = tpl;
            button.Click += delegate { click(); };
            button.ToolTip = text;
            return button;
        }

        // แถบคนไลฟ์ = อวาตาร์ + แหวนแดง + LIVE, ชื่อสตรีมเมอร์ + ไอคอนจอย + ชื่อเกม,
        // จำนวนผู้ชม + ปุ่มหัวใจ (= ติดตาม) สีแดงเมื่อกดแล้ว
        private FrameworkElement LiveRowUi(LiveStreamer x, bool divider) {
            // The whole grid is the click target for opening the live, so its transparent
            // background makes the empty gaps between texts clickable too.
            var g = new Grid {
                Margin = new Thickness(0, 8, 0, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "ดูไลฟ์ @" + x.Tiktok + " บน TikTok"
            };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // อวาตาร์
            g.ColumnDefinitions.Add(new ColumnDefinition());                             // ชื่อ + เกม
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // จำนวนผู้ชม(+หัวใจ)
            // Row 0 holds the streamer's content and row 1 the optional divider line.
            g.RowDefinitions.Add(new RowDefinition());
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.Children.Add(LiveAvatar(x));

            var mid = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(10, 0, 6, 0) };
            Grid.SetColumn(mid, 1);
            g.Children.Add(mid);
            // The user's own entry gets a "(you)" suffix and, further down, no follow button.
            var name = T(x.Name + (x.IsMe ? " (คุณ)" : ""), 18, null, true);
            name.TextWrapping = TextWrapping.NoWrap;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            mid.Children.Add(name);
            var gameRow = Row();
            gameRow.Margin = new Thickness(0, 4, 0, 0);
            var gamepad = LiveIcon("gamepad", 20);
            gamepad.Margin = new Thickness(0, 0, 6, 0);
            gameRow.Children.Add(gamepad);
            var gameText = T(x.GameTitle, 15, LiveGame, true);
            gameText.TextWrapping = TextWrapping.NoWrap;
            gameText.TextTrimming = TextTrimming.CharacterEllipsis;
            gameRow.Children.Add(gameText);
            mid.Children.Add(gameRow);

            var right = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            Grid.SetColumn(right, 2);
            g.Children.Add(right);
            var viewers = Row();
            viewers.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            var friendsIcon = Glyph("friends", LiveMuted, 18);
            friendsIcon.Margin = new Thickness(0, 0, 6, 0);
            viewers.Children.Add(friendsIcon);
            viewers.Children.Add(T(x.ViewersDisplay, 15, LiveMuted));
            // The row shows the short ViewersDisplay text, while the tooltip gives the exact count
            // with thousands separators.
            viewers.ToolTip = x.Viewers.ToString("N0") + " คนกำลังดู";
            right.Children.Add(viewers);
            if (!x.IsMe) {
                var heart = new Button {
                    Content = Glyph("heart", x.Following ? LiveRed : LiveMuted, 18),
                    Background = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(4),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Margin = new Thickness(0, 6, 0, 0),
                    ToolTip = x.Following ? "เลิกติดตาม" : "ติดตาม"
                };
                // The glyph's own margin is reset so the icon sits directly inside the button.
                var heartIcon = (FrameworkElement)heart.Content;
                heartIcon.Margin = new Thickness(0);
                // ไอคอนตรงกลางปุ่ม — ไม่มีขอบ/พื้น (เห็นแค่รูปหัวใจ)
                var plain = new ControlTemplate(typeof(Button));
                // A template made of nothing but a ContentPresenter strips all button visuals,
                // leaving a clickable icon.
                plain.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));
                heart.Template = plain;
                heart.Click += delegate { ToggleFollow(x); };
                right.Children.Add(heart);
            }

            if (divider) {
                // A left margin of 86 starts the line where the text column begins: the 76-wide
                // avatar plus the middle panel's 10 left margin.
                var line = new Border { Height = 1, Background = LiveDivider, Margin = new Thickness(86, 8, 0, 0) };
                Grid.SetRow(line, 1);
                Grid.SetColumnSpan(line, 3);
                g.Children.Add(line);
            }
            // Hover highlight; leaving restores Transparent rather than null so the row stays
            // hit-testable.
            g.MouseEnter += delegate { g.Background = Ui.B("#15171a"); };
            g.MouseLeave += delegate { g.Background = System.Windows.Media.Brushes.Transparent; };
            g.MouseLeftButtonUp += delegate {
                // row นี้ฟังทั้งแถว — ไม่งั้นกดหัวใจแล้วจะเปิดไลฟ์ไปด้วย
                if (!IsInsideButton(System.Windows.Input.Mouse.DirectlyOver as DependencyObject)) OpenLive(x);
            };
            // Only admins get the hide menu, and never on their own entry.
            if (IsAdmin && !x.IsMe) {
                var ctx = new System.Windows.Controls.ContextMenu();
                var hide = new MenuItem { Header = "ซ่อนสตรีมเมอร์นี้จากรายการไลฟ์ (แอดมิน)" };
                hide.Click += delegate { HideStreamer(x); };
                ctx.Items.Add(hide);
                g.ContextMenu = ctx;
            }
            return g;
        }

        /// <summary>
        /// Walks up from the element under the mouse until a Button is found. Visual and Visual3D
        /// nodes follow the visual tree. Other nodes, such as text content elements, have no visual
        /// parent, so they follow the logical tree instead. It returns false when the walk reaches
        /// the top without finding a button.
        /// </summary>
        private static bool IsInsideButton(DependencyObject d) {
            while (d != null) {
                if (d is Button) return true;
                d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        /// <summary>
        /// The image circle is 66 wide at top offset 5, so its centre is at 38. The red ring is 74
        /// wide at offset 1, so its centre is also at 38. This keeps the ring concentric around the
        /// picture, while the LIVE badge sits at the bottom of the 84-high box.
        /// </summary>
        private FrameworkElement LiveAvatar(LiveStreamer x) {
            var root = new Grid { Width = 76, Height = 84 };
            ImageSource avatar = null;
            if (!string.IsNullOrEmpty(x.AvatarUrl)) {
                // A cache miss leaves avatar null. The grey circle and user glyph are drawn now,
                // and the real picture appears on a later redraw.
                avatarCache.TryGetValue(x.AvatarUrl, out avatar);
                if (avatar == null) LoadAvatar(x.AvatarUrl);   // โหลดแยก → วาดใหม่เมื่อเสร็จ
            }
            var circle = new System.Windows.Shapes.Ellipse {
                Width = 66, Height = 66,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 5, 0, 0),
                Fill = avatar != null ? new ImageBrush(avatar) { Stretch = Stretch.UniformToFill } : Ui.B("#2a2a2a")
            };
            root.Children.Add(circle);
            if (avatar == null) {
                var glyph = Glyph("user", LiveMuted, 30);
                glyph.Margin = new Thickness(0, 23, 0, 0);
                glyph.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                glyph.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                root.Children.Add(glyph);
            }
            // แหวนแดง + ป้าย LIVE
            root.Children.Add(new System.Windows.Shapes.Ellipse {
                Width = 74, Height = 74,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 0, 0),
                Stroke = LiveRed,
                StrokeThickness = 3
            });
            var badge = new Border {
                Background = LiveRed, CornerRadius = new CornerRadius(5),
                Padding = new Thickness(7, 1, 7, 2),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                BorderBrush = Ui.B("#101010"), BorderThickness = new Thickness(1.5)
            };
            var badgeText = T("LIVE", 12, Ui.White, true);
            badge.Child = badgeText;
            root.Children.Add(badge);
            return root;
        }

        /// <summary>
        /// A download is skipped when there is no online client or when one for this URL is already
        /// in flight. On success the bitmap is cached and the panel redrawn. Failures and empty
        /// responses are ignored. The finally block frees the URL, so the next DrawLive tries
        /// again.
        /// </summary>
        private async void LoadAvatar(string url) {
            if (online == null || !avatarLoading.Add(url)) return;
            try {
                var bytes = await online.AvatarBytes(url);
                if (bytes != null && bytes.Length > 0) {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole stream during EndInit. Freeze then makes the bitmap
                    // immutable so the cache can share it across every redraw.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = new MemoryStream(bytes);
                    bmp.EndInit();
                    bmp.Freeze();
                    avatarCache[url] = bmp;
                    DrawLive();
                }
            } catch (Exception) {
            } finally {
                avatarLoading.Remove(url);
            }
        }

        // กดแถว = เปิดไลฟ์ TikTok ของเขาในเบราว์เซอร์
        private void OpenLive(LiveStreamer x) {
            // Only absolute http or https URLs are opened; anything else returns without a
            // message.
            if (x.LiveUrl == null) return;
            Uri uri;
            if (!Uri.TryCreate(x.LiveUrl, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return;
            try {
                Process.Start(new ProcessStartInfo(x.LiveUrl) { UseShellExecute = true });
                Notify("เปิดไลฟ์ @" + x.Tiktok + " ในเบราว์เซอร์");
            } catch (Exception e) {
                Alert("เปิดเบราว์เซอร์ไม่ได้: " + e.Message);
            }
        }

        private async void ToggleFollow(LiveStreamer x) {
            // The session and online client are captured before the await, and the server call
            // runs on a worker thread via Task.Run.
            var s = user.Session;
            var on = online;
            // The requested state is the opposite of what the row currently shows.
            bool follow = !x.Following;
            try {
                // Local state changes only after the server call returns. If it throws, Following
                // keeps its old value and the finally block redraws the unchanged row.
                await System.Threading.Tasks.Task.Run(() => on.Follow(s, x.StreamerId, follow));
                x.Following = follow;
                Notify(x.Following ? "ติดตาม @" + x.Tiktok + " แล้ว" : "เลิกติดตาม @" + x.Tiktok + " แล้ว");
            } catch (Exception e) {
                Alert("ทำรายการไม่สำเร็จ — " + e.Message);
            } finally {
                DrawLive();
            }
        }

        // แอดมินซ่อนสตรีมเมอร์จากรายการไลฟ์ทั้งระบบ
        private async void HideStreamer(LiveStreamer x) {
            // Nothing is sent unless the admin picks Yes in this warning dialog.
            var confirm = System.Windows.MessageBox.Show(
                "ซ่อน @" + x.Tiktok + " ออกจากรายการไลฟ์ของทุกคนทั้งระบบใช่หรือไม่?\nเมื่อสตรีมเมอร์คนนั้นเลิกไลฟ์แล้วช่วงไหน ก็จะหายไปเอง",
                "JalneTix", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            var s = user.Session;
            var on = online;
            try {
                await System.Threading.Tasks.Task.Run(() => on.HideStreamer(s, x.StreamerId, true, ""));
                // Every local entry with that streamer id is removed at once, so the row
                // disappears without waiting for the next 30-second refresh.
                liveList.RemoveAll(c => c.StreamerId == x.StreamerId);
                DrawLive();
                Notify("ซ่อน @" + x.Tiktok + " จากรายการไลฟ์แล้ว");
            } catch (Exception e) {
                Alert("ซ่อนไม่สำเร็จ — " + e.Message);
            }
        }

        // เปิดเกมของร้าน = ประกาศ "กำลังใช้ TikTok LIVE" ผ่านเซิร์ฟเวอร์ ระหว่างที่เกมยังเปิดอยู่
        // เกมปิด = ถอนประกาศ
        private void StartLiveWatch(Game g, string executable) {
            // No announcement happens in testing modes, without an online client, or when the
            // account has chosen to hide its live status.
            if (online == null || testing || uiTesting || data.Account(Key).HideMyLive) return;   // เปิดเอง หรือซ่อนชื่อในรายการไลฟ์
            // Any previous watcher is stopped first, so at most one game is announced at a time.
            if (liveWatcher != null) { liveWatcher.Stop(); liveWatcher = null; }
            var s = user.Session;
            var on = online;
            var gameId = g.Id;
            var path = executable;
            // first is shared across heartbeat calls of this watcher only; each StartLiveWatch
            // gets a fresh copy.
            bool first = true;
            liveWatchGame = gameId;
            // w is declared before the assignment so the end callback can compare itself with the
            // current liveWatcher. An old watcher ending after a new one started then does not
            // withdraw the new announcement.
            LiveWatcher w = null;
            // The watcher receives three callbacks in order: a check that returns false once the
            // game exe stops or the account hides its live status, a per-update announce, and an
            // end handler, plus the bridge port.
            w = liveWatcher = new LiveWatcher(
                delegate {            // เกมยังเปิดอยู่ และบัญชีนี้ยังไม่ซ่อนชื่อ
                    if (data.Account(Key).HideMyLive) return false;
                    return GameRunning(path);
                },
                delegate(BridgeLive bl) {
                    try {
                        // UI work is posted through the Dispatcher instead of run directly. A
                        // server failure is swallowed, so the watcher keeps going and the next
                        // callback tries again.
                        on.Heartbeat(s, gameId, bl);
                        // The notice appears only after the first announcement the server accepts.
                        // Later callbacks still re-announce silently.
                        if (first) {
                            first = false;
                            Dispatcher.BeginInvoke((Action)delegate { Notify("ประกาศ \u201cกำลังใช้ TikTok LIVE\u201d แล้ว — ชื่อของคุณขึ้นที่แถบกำลังไลฟ์ในหน้าเกม และที่นี่"); });
                        }
                        Dispatcher.BeginInvoke((Action)LoadLive);     // ประทับลง state ทันที ไม่ต้องรอรอบ 30 วิ
                    } catch (Exception) {}
                },
                delegate {            // เกมปิด ไลฟ์จบ หรือซ่อนชื่อ → ถอนประกาศ แล้วรีเฟรชรายการ
                    if (liveWatcher != w) return;     // เกมใหม่เริ่มดูต่อแล้ว ไม่ถอนประกาศ
                    // Withdrawal errors are swallowed; the list reload below still runs.
                    try { on.LiveEnd(s); } catch (Exception) {}
                    Dispatcher.BeginInvoke((Action)delegate { liveWatchGame = null; LoadLive(); });
                },
                Live.BridgePort);
            liveWatcher.Start();
        }

        /// <summary>
        /// Looks up processes by the exe name without extension and compares each main module path
        /// case-insensitively with the full path. Example: for Games\X\run.exe, every process named
        /// "run" is checked against that full path. A process whose path cannot be read counts as
        /// running. A failure of the whole lookup returns false, and each Process object is
        /// disposed.
        /// </summary>
        private static bool GameRunning(string executable) {
            try {
                string name = Path.GetFileNameWithoutExtension(executable);
                string full = Path.GetFullPath(executable);
                foreach (Process p in Process.GetProcessesByName(name)) {
                    using (p) {
                        try { if (string.Equals(p.MainModule.FileName, full, StringComparison.OrdinalIgnoreCase)) return true; }
                        catch (Exception) { return true; }    // อ่านพาธไม่ได้ (สิทธิ์) ระวังไว้ว่ายังเปิด
                    }
                }
            } catch (Exception) {}
            return false;
        }

        // ไอคอนเวกเตอร์ของแถบไลฟ์: คลื่นวิทยุ / จอย / ลูกศร
        private static FrameworkElement LiveIcon(string kind, double size) {
            var g = new DrawingGroup();
            if (kind == "broadcast") {
                // พื้นโปร่ง 40×40 กำหนดขนาดไอคอน
                g.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 40, 40))));
                var pen = new Pen(LiveRed, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                g.Children.Add(new GeometryDrawing(null, pen,
                    Geometry.Parse("M12 8 A16 16 0 0 0 12 32 M28 8 A16 16 0 0 1 28 32 M16 13 A9 9 0 0 0 16 27 M24 13 A9 9 0 0 1 24 27")));
                g.Children.Add(new GeometryDrawing(LiveRed, null, new EllipseGeometry(new System.Windows.Point(20, 20), 3, 3)));
            } else if (kind == "gamepad") {
                // พื้นที่กำหนดขนาดไอคอน ไม่ใส่พื้น
                g.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 24, 24))));
                g.Children.Add(new GeometryDrawing(LiveGame, null,
                    Geometry.Parse("M6.5 5.5h11c2 0 3.2 1.8 3.7 3.8l2 8.2c.5 2.4-1.6 3.2-3.1 1.9L15.5 16h-7l-4.6 3.4C2.4 20.7.3 19.9.8 17.5l2-8.2c.5-2 1.7-3.8 3.7-3.8Z")));
                var cut = new Pen(Ui.B("#171717"), 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                g.Children.Add(new GeometryDrawing(null, cut, Geometry.Parse("M7 8.5v6m-3-3h6")));
                g.Children.Add(new GeometryDrawing(Ui.B("#171717"), null, new EllipseGeometry(new System.Windows.Point(16, 9.5), 1.2, 1.2)));
                g.Children.Add(new GeometryDrawing(Ui.B("#171717"), null, new EllipseGeometry(new System.Windows.Point(19, 12.5), 1.2, 1.2)));
            } else {
                g.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 16, 16))));
                g.Children.Add(new GeometryDrawing(null, new Pen(LiveGame, 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round },
                    Geometry.Parse("M5 3L10 8 5 13")));
            }
            // Freezing the finished drawing makes it immutable before it is wrapped in the image.
            g.Freeze();
            // The default right margin of 10 spaces the icon from the following text; callers
            // override it where needed.
            return new Image {
                Source = new DrawingImage(g), Width = size, Height = size,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
            };
        }

        private static Brush B(string color) { return Ui.B(color); }
    }
}
