/*
 * Drives the sign-in window, which rebuilds one central form for each step of an email account
 * flow: sign in, sign up, email confirmation, password reset, or an automatic resume of a
 * remembered session. SetMode clears the form and rebuilds it with the builder helpers. Each of
 * those helpers appends to the form, so the order of calls sets the on-screen order. The Do*
 * actions check input locally, then hand the service call to Work. Work runs it off the UI thread
 * and ignores the result if the generation counter moved on meanwhile. Finish stores the chosen
 * UserContext in Result and closes the window. UiTest drives the same window against a local fake
 * server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObvoRia
{
    /// <summary>
    /// Sign-in / sign-up / confirmation / password reset.
    /// Result is set to Online after a successful sign-in, Offline from the offline button when an
    /// account server is configured (with the remembered account, if any), or LocalOnly when no
    /// server is configured and the user chose the local mode.
    /// </summary>
    public class LoginWindow : Window
    {
        private readonly LoginService svc;
        private readonly bool autoLogin;                // requested by the caller and no screenshot is taken
        /// <summary>
        /// Session loaded from the service's remembered store at construction. It prefills the
        /// email, labels the offline button and feeds auto-login; it is cleared when the server
        /// reports that session invalid.
        /// </summary>
        private AuthSession cached;
        private StackPanel form;
        private TextBlock status;
        private Button offlineBtn;
        /// <summary>
        /// Name of the view being shown. The same string is passed to SetMode, which treats any
        /// unknown value as "signin".
        /// </summary>
        private string mode = "signin";
        /// <summary>
        /// Email carried between views, so that confirm and reset know which account they act on
        /// and the email fields start filled in.
        /// </summary>
        private string pendingEmail = "";
        /// <summary>
        /// True while a Work call is in flight. It blocks a second Work and the Enter shortcut;
        /// SetMode resets it.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set by the Closed handler so that a Work call finishing after the window closed touches
        /// nothing.
        /// </summary>
        private bool closed;
        private int generation;                          // invalidates a background task after the window moved on

        // fields of the current mode
        private TextBox emailBox, nameBox, codeBox;
        private PasswordBox passBox, pass2Box;
        private CheckBox remember;
        /// <summary>
        /// Set by Primary to the same delegate as the main button, so that Enter and the tests can
        /// trigger the current mode's main action. SetMode nulls it before rebuilding.
        /// </summary>
        private Action primaryAction;
        private Button primaryBtn;

        /// <summary>
        /// Stays null when the window is closed by its own close button or by the screenshot path;
        /// it is only set through Finish.
        /// </summary>
        public UserContext Result { get; private set; }

        public LoginWindow(LoginService service, bool tryAutoLogin, string screenshot = null)
        {
            svc = service;
            // A screenshot run never auto-signs in, so the captured image always shows the plain
            // sign-in view.
            autoLogin = tryAutoLogin && screenshot == null;
            Title = "ObvoRia Store — เข้าสู่ระบบ";
            Icon = Ui.LoadImage(Path.Combine(Ui.BaseDir, "Assets", "obvoria-logo.png"));
            Width = 1080; Height = 720; MinWidth = 900; MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Ui.DarkChrome(this);

            // Reading the remembered session happens before BuildShell and SetMode, because both
            // the offline button label and the prefilled email come from it.
            cached = svc.Remembered();
            if (cached != null) pendingEmail = cached.Email;

            Content = BuildShell();
            SetMode("signin");

            // Enter submits the current mode
            KeyDown += (o, e) =>
            {
                // Enter is ignored while a request runs, when the mode has no main action, or when
                // its button is disabled. This covers the unconfigured view, whose button is
                // turned off.
                if (e.Key == Key.Return && !busy && primaryAction != null && primaryBtn != null && primaryBtn.IsEnabled)
                {
                    // Marked handled so the key does not also reach the focused control.
                    e.Handled = true;
                    primaryAction();
                }
            };
            Closed += (s, e) => closed = true;
            Loaded += (s, e) =>
            {
                // Auto-login needs all three: the caller asked for it, the service reports online,
                // and a remembered session exists. Otherwise keyboard focus goes to the first
                // useful field.
                if (autoLogin && svc.Online && cached != null) AutoLogin();
                else FocusFirst();
            };

            if (screenshot != null)
            {
                // A second Loaded handler, queued at ApplicationIdle so that layout and rendering
                // have finished before the window is saved as an image and closed.
                Loaded += (s, e) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    Ui.SavePng(this, screenshot);
                    Close();
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        private void Alert(string s)
        {
            MessageBox.Show(this, s, "ObvoRia Store", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private Button Btn(string text, Action a, bool primary = false, string glyph = null)
        {
            // Every button goes through the shared Ui.Btn with Alert as its last argument, so this
            // window's message box is what that helper is given.
            return Ui.Btn(text, a, primary, glyph, Alert);
        }

        // ---------------------------------------------------------------------------
        // layout

        private UIElement BuildShell()
        {
            // Two columns: a fixed 400-unit brand panel, and a form panel that takes the rest of
            // the width.
            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // ---- left panel: brand
            var left = new Grid { Background = Ui.Gradient("#101010", "#191613", 90) };
            root.Children.Add(left);
            left.Children.Add(new Border { BorderBrush = Ui.Line, BorderThickness = new Thickness(0, 0, 1, 0) });

            // Decorative bands drawn at the bottom of the brand panel. Hit testing is off so the
            // shapes never take mouse input, and clipping keeps the points past the canvas edge
            // hidden.
            var wave = new Canvas { Height = 260, VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false,
                ClipToBounds = true, Margin = new Thickness(0, 0, 0, 40) };
            wave.Children.Add(new System.Windows.Shapes.Polygon
            {
                Points = new PointCollection { new Point(0, 200), new Point(400, 40), new Point(140, 210), new Point(400, 110), new Point(400, 260), new Point(0, 260) },
                Fill = Ui.B("#402714")
            });
            wave.Children.Add(new System.Windows.Shapes.Polygon
            {
                Points = new PointCollection { new Point(0, 250), new Point(400, 120), new Point(400, 176), new Point(0, 290) },
                Fill = Ui.B("#c96000")
            });
            left.Children.Add(wave);

            var brand = new StackPanel { Margin = new Thickness(28, 36, 28, 0) };
            left.Children.Add(brand);
            brand.Children.Add(new Image { Source = Ui.LoadImage(Path.Combine(Ui.BaseDir, "Assets", "obvoria-logo.png")),
                Height = 250, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(0, 0, 0, 18) });
            var headline = Ui.T("ร้านเกมและคลังเกมของคุณ", 22, null, true);
            headline.TextAlignment = TextAlignment.Center;
            brand.Children.Add(headline);
            var sub = Ui.T("เข้าสู่ระบบด้วยบัญชี ObvoRia\nหรือใช้แบบออฟไลน์เพื่อเปิดเกมในเครื่อง", 15, Ui.Muted, false);
            sub.TextAlignment = TextAlignment.Center;
            sub.Margin = new Thickness(0, 10, 0, 0);
            brand.Children.Add(sub);

            var foot = Ui.T("OBVORIA STORE", 15, null, true);
            foot.VerticalAlignment = VerticalAlignment.Bottom;
            foot.HorizontalAlignment = HorizontalAlignment.Left;
            foot.Margin = new Thickness(28, 0, 0, 12);
            left.Children.Add(foot);

            // ---- right panel: form
            var right = new Grid();
            Grid.SetColumn(right, 1);
            root.Children.Add(right);
            // Right side rows: a 56-unit custom title bar, the scrolling form area, and a 42-unit
            // footer.
            right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(56) });
            right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(42) });

            // The transparent background lets the empty title bar receive mouse clicks; without a
            // brush the grid would not be hit-testable and could not start a drag.
            var titleBar = new Grid { Background = Brushes.Transparent };
            right.Children.Add(titleBar);
            var winBtns = Ui.Row();
            winBtns.HorizontalAlignment = HorizontalAlignment.Right;
            winBtns.Margin = new Thickness(0, 0, 10, 0);
            titleBar.Children.Add(winBtns);
            winBtns.Children.Add(IconBtn("—", () => WindowState = WindowState.Minimized, "ย่อหน้าต่าง"));
            winBtns.Children.Add(IconBtn("×", Close, "ปิดโปรแกรม"));
            // A drag starts only when the click lands on the bare grid, so presses on the minimize
            // and close buttons keep working as buttons.
            titleBar.MouseLeftButtonDown += (o, e) => { if (e.OriginalSource is Grid) DragMove(); };

            form = new StackPanel { Width = 430, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 24) };
            // The vertical scrollbar is hidden but scrolling still works. Status relies on this,
            // calling BringIntoView to scroll a message into sight on a short window.
            var scroller = new ScrollViewer
            {
                Content = form,
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            var centerHost = new Grid();
            centerHost.Children.Add(scroller);
            form.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(centerHost, 1);
            right.Children.Add(centerHost);

            var bottom = new Grid { Margin = new Thickness(24, 0, 18, 0) };
            Grid.SetRow(bottom, 2);
            right.Children.Add(bottom);
            bottom.Children.Add(new Border { Height = 1, Background = Ui.B("#b85d12"), VerticalAlignment = VerticalAlignment.Top });
            var serverRow = Ui.Row();
            // The dot and text reflect svc.Online once, when the shell is built; they are not
            // refreshed when the mode changes.
            serverRow.Children.Add(new System.Windows.Shapes.Ellipse { Width = 9, Height = 9,
                Fill = svc.Online ? Ui.OnlineDot : Ui.OfflineDot, Margin = new Thickness(0, 0, 8, 0) });
            serverRow.Children.Add(Ui.T(
                svc.Online ? "ระบบบัญชีออนไลน์พร้อมใช้งาน" : "ยังไม่ได้ตั้งค่าระบบบัญชีออนไลน์",
                12, Ui.Muted, false));
            bottom.Children.Add(serverRow);
            var ver = Ui.T("ObvoRia Store 1.1", 12, Ui.Muted, false);
            ver.HorizontalAlignment = HorizontalAlignment.Right;
            bottom.Children.Add(ver);

            // mini wave on the right
            var wave2 = new Canvas { Width = 52, Height = 28, HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 140, 0) };
            wave2.Children.Add(new System.Windows.Shapes.Polygon
            {
                Points = new PointCollection { new Point(0, 28), new Point(23, 0), new Point(33, 0), new Point(10, 28) },
                Fill = Ui.B("#ff8500")
            });
            wave2.Children.Add(new System.Windows.Shapes.Polygon
            {
                Points = new PointCollection { new Point(16, 28), new Point(39, 0), new Point(49, 0), new Point(26, 28) },
                Fill = Ui.B("#af5200")
            });
            bottom.Children.Add(wave2);

            return root;
        }

        private Button IconBtn(string icon, Action a, string tip)
        {
            // Passes the icon character as the glyph with empty text, then strips the default
            // button look so only the symbol shows in a fixed 42-unit slot.
            var b = Btn("", a, false, icon);
            b.Background = Brushes.Transparent;
            b.BorderThickness = new Thickness(0);
            b.Padding = new Thickness(8);
            b.ToolTip = tip;
            b.Width = 42;
            return b;
        }

        /// <summary>Premium input: icon prefix, orange focus ring, rounded dark field.</summary>
        private Border Field(string label, System.Windows.Controls.Control input, string glyph)
        {
            // Adds its caption and bordered box straight to the current form. Calling Field twice
            // therefore stacks two labelled inputs in call order.
            var caption = Ui.T(label, 14, Ui.Muted, false);
            caption.Margin = new Thickness(2, 12, 0, 5);
            form.Children.Add(caption);
            var host = new Grid();
            input.Background = Brushes.Transparent;
            input.Foreground = Ui.White;
            input.BorderThickness = new Thickness(0);
            // The 44-unit left padding leaves room for the icon drawn on top at a 14-unit margin,
            // so typed text starts to the right of it.
            input.Padding = new Thickness(44, 10, 12, 10);
            input.FontSize = 16;
            input.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            host.Children.Add(input);
            var icon = Ui.Glyph(glyph, Ui.Muted, 20);
            icon.HorizontalAlignment = HorizontalAlignment.Left;
            icon.Margin = new Thickness(14, 0, 0, 0);
            // The icon overlays the input; with hit testing off, a click on it still reaches the
            // input underneath.
            icon.IsHitTestVisible = false;
            host.Children.Add(icon);
            var box = Ui.Box(host, Ui.B("#1c1c1c"), 12);
            box.BorderBrush = Ui.B("#5a5a5a");
            // The border turns orange while the input holds keyboard focus and returns to grey
            // when focus leaves.
            input.GotKeyboardFocus += (o, e) => box.BorderBrush = Ui.Orange;
            input.LostKeyboardFocus += (o, e) => box.BorderBrush = Ui.B("#5a5a5a");
            form.Children.Add(box);
            return box;
        }

        private TextBox Text(string label, string value, string glyph)
        {
            // A null value becomes an empty box. FocusFirst relies on Text.Length to tell an empty
            // email field from a prefilled one.
            var t = new TextBox { Text = value ?? "", CaretBrush = Ui.Orange, SelectionBrush = Ui.Orange };
            Field(label, t, glyph);
            return t;
        }

        private PasswordBox Pass(string label)
        {
            // Password input is capped at 72 characters.
            var p = new PasswordBox { CaretBrush = Ui.Orange, SelectionBrush = Ui.Orange, MaxLength = 72 };
            Field(label, p, "lock");
            return p;
        }

        private void Heading(string title, string sub)
        {
            form.Children.Add(Ui.T(title, 32, null, true));
            if (sub != null)
            {
                var t = Ui.T(sub, 15, Ui.Muted, false);
                t.Margin = new Thickness(0, 8, 0, 0);
                form.Children.Add(t);
            }
        }

        private void Tabs()
        {
            var row = new Grid { Margin = new Thickness(0, 20, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition());
            // The active tab is drawn as a primary button, because the third argument is true only
            // for the current mode.
            var signIn = Btn("เข้าสู่ระบบ", () => SetMode("signin"), mode == "signin");
            var signUp = Btn("สมัครสมาชิก", () => SetMode("signup"), mode == "signup");
            foreach (var b in new[] { signIn, signUp })
            {
                // This compares brush references. A button whose border is exactly Ui.Line, as
                // Ui.Btn presumably gives inactive buttons, loses its background and border so it
                // reads as flat text inside the pill.
                if (b.BorderBrush == Ui.Line)
                {
                    b.Background = Brushes.Transparent;
                    b.BorderThickness = new Thickness(0);
                }
                b.Margin = new Thickness(3);
            }
            Grid.SetColumn(signUp, 1);
            row.Children.Add(signIn);
            row.Children.Add(signUp);
            var box = Ui.Box(row, Ui.B("#1a1a1a"), 14);
            box.Padding = new Thickness(2);
            form.Children.Add(box);
        }

        private void Primary(string text, Action a, string glyph)
        {
            // The same delegate backs both the click and the Enter handler, so the two paths
            // cannot drift apart.
            primaryAction = a;
            primaryBtn = Btn(text, a, true, glyph);
            primaryBtn.Margin = new Thickness(0, 22, 0, 0);
            primaryBtn.Padding = new Thickness(16, 13, 16, 13);
            // make the text in the button a bit larger for this main action
            ((primaryBtn.Content as StackPanel).Children.OfType<TextBlock>().First()).FontSize = 17;
            form.Children.Add(primaryBtn);
        }

        /// <summary>Remember device + optional forgot-password link.</summary>
        private void RememberRow(bool withForgot)
        {
            var grid = new Grid { Margin = new Thickness(0, 16, 0, 0) };
            // Checked by default, so a user who never touches it is remembered. UiTest's later
            // auto-login and offline checks depend on that default.
            remember = new CheckBox
            {
                Content = "จดจำการเข้าสู่ระบบในเครื่องนี้",
                IsChecked = true,
                ToolTip = "เก็บเซสชันแบบเข้ารหัส (Windows DPAPI) ใน Data/session.dat เพื่อเข้าสู่ระบบอัตโนมัติและใช้แบบออฟไลน์ได้"
            };
            grid.Children.Add(remember);
            if (withForgot)
            {
                // Copies whatever is typed in the email box into pendingEmail before switching, so
                // the forgot view opens with the same address. If no email box exists, the current
                // pendingEmail is kept.
                var b = Ui.Link("ลืมรหัสผ่าน?", () => { pendingEmail = emailBox != null ? emailBox.Text.Trim() : pendingEmail; SetMode("forgot"); }, Alert);
                b.HorizontalAlignment = HorizontalAlignment.Right;
                grid.Children.Add(b);
            }
            form.Children.Add(grid);
        }

        private void LinkRow(params KeyValuePair<string, Action>[] links)
        {
            var row = Ui.Row();
            row.Margin = new Thickness(0, 16, 0, 0);
            row.HorizontalAlignment = HorizontalAlignment.Center;
            // A separator goes before every link except the first, so n links get n−1 dots.
            for (int i = 0; i < links.Length; i++)
            {
                if (i > 0)
                {
                    var sep = Ui.T("•", 14, Ui.Muted, false);
                    sep.Margin = new Thickness(12, 0, 12, 0);
                    row.Children.Add(sep);
                }
                row.Children.Add(Ui.Link(links[i].Key, links[i].Value, Alert));
            }
            form.Children.Add(row);
        }

        private static KeyValuePair<string, Action> L(string t, Action a)
        {
            return new KeyValuePair<string, Action>(t, a);
        }

        private void OfflineSection()
        {
            var sep = new Grid { Margin = new Thickness(0, 22, 0, 0) };
            sep.ColumnDefinitions.Add(new ColumnDefinition());
            sep.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            sep.ColumnDefinitions.Add(new ColumnDefinition());
            sep.Children.Add(new Border { Height = 1, Background = Ui.Line });
            var or = Ui.T("หรือ", 13, Ui.Muted, false);
            or.Margin = new Thickness(14, 0, 14, 0);
            Grid.SetColumn(or, 1);
            sep.Children.Add(or);
            var line2 = new Border { Height = 1, Background = Ui.Line };
            Grid.SetColumn(line2, 2);
            sep.Children.Add(line2);
            form.Children.Add(sep);

            string label;
            // The label has three cases. With no config file, it is the local mode button. With a
            // config and a remembered session, it shows that account's name. With a config but no
            // session, it is a guest entry.
            if (!svc.Config.Exists) label = "เข้าใช้งานโหมดในเครื่อง";
            else if (cached != null) label = "ใช้แบบออฟไลน์ (" + cached.ShownName() + ")";
            else label = "ใช้แบบออฟไลน์ (ผู้เยี่ยมชม)";
            // Clicking always calls GoOffline, which makes the same config-file check to decide
            // between the local-only and offline results.
            offlineBtn = Btn(label, GoOffline, false, svc.Config.Exists ? "game" : "home");
            offlineBtn.Margin = new Thickness(0, 18, 0, 0);
            offlineBtn.Padding = new Thickness(16, 12, 16, 12);
            offlineBtn.ToolTip = !svc.Config.Exists
                ? "ยังไม่ได้ตั้งค่าเซิร์ฟเวอร์บัญชี จึงใช้แบบเดิม: ข้อมูลทั้งหมดอยู่ในเครื่อง"
                : "เปิดร้านและเล่นเกมที่ติดตั้งในเครื่องได้ แก้ไขรายการเกมได้เฉพาะบัญชีแอดมินที่จำไว้";
            form.Children.Add(offlineBtn);
        }

        private void StatusLine()
        {
            // Recreated on every mode change, so a message written before SetMode disappears
            // unless it is copied and written again (see DoSignIn).
            status = Ui.T("", 14, Ui.Muted, false);
            status.Margin = new Thickness(2, 12, 0, 0);
            form.Children.Add(status);
        }

        private void NotConfigured()
        {
            var box = new StackPanel();
            var head = Ui.Row();
            head.Children.Add(Ui.Glyph("info", Ui.Orange, 22));
            head.Children.Add(Ui.T("ยังเข้าสู่ระบบออนไลน์ไม่ได้", 17, null, true));
            box.Children.Add(head);
            // If a config file exists, its reported problem is shown; otherwise a fixed setup hint
            // is shown.
            var msg = svc.Config.Exists
                ? svc.Config.Problem
                : "ยังไม่มีไฟล์ Config/online.json\n" +
                  "ผู้ดูแลร้านตั้งค่าโปรเจกต์ Supabase ตามคู่มือ Online/SETUP-SUPABASE-th.txt";
            var t = Ui.T(msg, 14, Ui.Muted, false);
            t.Margin = new Thickness(0, 8, 0, 0);
            box.Children.Add(t);
            var card = Ui.Box(box, Ui.B("#1f1710"), 12);
            card.BorderBrush = Ui.B("#b85d12");
            card.Padding = new Thickness(16);
            card.Margin = new Thickness(0, 20, 0, 0);
            form.Children.Add(card);
        }

        // ---------------------------------------------------------------------------
        // modes

        public void SetMode(string next)
        {
            mode = next;
            // Also bumped by Finish. Work compares the value it captured with this field before
            // touching the UI.
            generation++;                 // any request still running in the previous mode is ignored when it finishes
            // Clearing busy lets the new view start its own request right away, even while the
            // previous one is still running in the background.
            busy = false;
            form.IsEnabled = true;
            form.Children.Clear();
            // Every field reference is dropped before rebuilding, so handlers and FocusFirst only
            // see controls that exist in the new view.
            emailBox = nameBox = codeBox = null;
            passBox = pass2Box = null; remember = null; primaryAction = null; primaryBtn = null;

            // With the service offline, every mode except "auto" shows the same read-only sign-in
            // view with disabled inputs and a disabled button, leaving only the offline section
            // usable.
            if (!svc.Online && next != "auto")
            {
                Heading("เข้าสู่ระบบ", "บัญชีออนไลน์ ObvoRia");
                NotConfigured();
                emailBox = Text("อีเมล", "", "mail");
                passBox = Pass("รหัสผ่าน");
                emailBox.IsEnabled = false;
                passBox.IsEnabled = false;
                // This action only writes the config problem to the status. It is reachable only
                // if the disabled button is turned on again, because the Enter handler also checks
                // IsEnabled.
                Primary("เข้าสู่ระบบ", () => Status(svc.Config.Problem ?? "ยังไม่ได้ตั้งค่าเซิร์ฟเวอร์บัญชี", true), "user");
                primaryBtn.IsEnabled = false;
                StatusLine();
                OfflineSection();
                return;
            }

            switch (next)
            {
                case "signup":
                    Heading("สมัครสมาชิก", "สร้างบัญชี ObvoRia ด้วยอีเมล");
                    Tabs();
                    nameBox = Text("ชื่อที่แสดง", "", "user");
                    emailBox = Text("อีเมล", pendingEmail, "mail");
                    passBox = Pass("รหัสผ่าน (อย่างน้อย 8 ตัวอักษร)");
                    pass2Box = Pass("ยืนยันรหัสผ่าน");
                    RememberRow(false);
                    Primary("สร้างบัญชี", DoSignUp, "check");
                    StatusLine();
                    OfflineSection();
                    break;
                case "confirm":
                    Heading("ยืนยันอีเมล", "ส่งอีเมลยืนยันไปที่ " + pendingEmail +
                        "\nใส่รหัสจากอีเมล หรือกดลิงก์ในอีเมลแล้วกลับมาเข้าสู่ระบบ");
                    codeBox = Text("รหัสยืนยันจากอีเมล", "", "shield");
                    // Combined with the check in DoConfirm, this allows confirmation codes of 6 to
                    // 10 digits.
                    codeBox.MaxLength = 10;
                    RememberRow(false);
                    Primary("ยืนยันและเข้าสู่ระบบ", DoConfirm, "check");
                    StatusLine();
                    LinkRow(L("ส่งอีเมลอีกครั้ง", DoResend),
                            L("ยืนยันผ่านลิงก์แล้ว", () => SetMode("signin")),
                            L("กลับ", () => SetMode("signup")));
                    break;
                case "forgot":
                    Heading("ลืมรหัสผ่าน", "ใส่อีเมลของบัญชี ระบบจะส่งรหัสสำหรับตั้งรหัสผ่านใหม่");
                    emailBox = Text("อีเมล", pendingEmail, "mail");
                    Primary("ส่งรหัสไปที่อีเมล", DoForgot, "mail");
                    StatusLine();
                    // Moves to the reset view only when the typed email passes CheckEmail;
                    // otherwise the validation message is shown and the view stays.
                    LinkRow(L("มีรหัสแล้ว", () => { pendingEmail = emailBox.Text.Trim(); if (LoginService.CheckEmail(pendingEmail) != null) Status(LoginService.CheckEmail(pendingEmail), true); else SetMode("reset"); }),
                            L("กลับไปเข้าสู่ระบบ", () => SetMode("signin")));
                    break;
                case "reset":
                    Heading("ตั้งรหัสผ่านใหม่", "ใส่รหัสจากอีเมลที่ส่งไป " + pendingEmail);
                    codeBox = Text("รหัสจากอีเมล", "", "shield");
                    codeBox.MaxLength = 10;
                    passBox = Pass("รหัสผ่านใหม่ (อย่างน้อย 8 ตัวอักษร)");
                    pass2Box = Pass("ยืนยันรหัสผ่านใหม่");
                    RememberRow(false);
                    Primary("บันทึกรหัสใหม่และเข้าสู่ระบบ", DoReset, "check");
                    StatusLine();
                    LinkRow(L("ส่งรหัสอีกครั้ง", DoForgotResend),
                            L("กลับไปเข้าสู่ระบบ", () => SetMode("signin")));
                    break;
                case "auto":
                    // The subtitle shows the remembered account when there is one; with none, the
                    // heading stands alone.
                    Heading("กำลังเข้าสู่ระบบ…",
                        cached != null ? cached.ShownName() + " • " + cached.Email : null);
                    var hint = Ui.T("กำลังตรวจสอบบัญชีที่จำไว้กับเซิร์ฟเวอร์", 15, Ui.Muted, false);
                    hint.Margin = new Thickness(0, 18, 0, 0);
                    form.Children.Add(hint);
                    StatusLine();
                    LinkRow(L("ใช้บัญชีอื่น", () => SetMode("signin")));
                    // Kept in the auto view so the user can go offline while the resume request is
                    // still running; AutoLogin runs Work without locking the form.
                    OfflineSection();
                    break;
                default:
                    // Normalises any unknown mode name to "signin", so the mode field always names
                    // a real view.
                    mode = "signin";
                    Heading("เข้าสู่ระบบ", "ยินดีต้อนรับกลับสู่ ObvoRia Store");
                    Tabs();
                    emailBox = Text("อีเมล", pendingEmail, "mail");
                    passBox = Pass("รหัสผ่าน");
                    RememberRow(true);
                    Primary("เข้าสู่ระบบ", DoSignIn, "user");
                    StatusLine();
                    OfflineSection();
                    break;
            }
            // Before the window is loaded, focus is left to the Loaded handler instead.
            if (IsLoaded) FocusFirst();
        }

        private void FocusFirst()
        {
            // Picks the first field that needs typing. The display name comes first, then a code,
            // then an empty email, then the password, then a prefilled email. For example, sign-in
            // with a remembered email skips the filled email box and focuses the password.
            Control target = null;
            if (nameBox != null) target = nameBox;
            else if (codeBox != null) target = codeBox;
            else if (emailBox != null && emailBox.IsEnabled && emailBox.Text.Length == 0) target = emailBox;
            else if (passBox != null && passBox.IsEnabled) target = passBox;
            else if (emailBox != null && emailBox.IsEnabled) target = emailBox;
            if (target != null)
                Dispatcher.BeginInvoke(new Action(() => { target.Focus(); Keyboard.Focus(target); }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void Status(string s, bool error)
        {
            // A view with no status line silently drops the message.
            if (status == null) return;
            status.Text = s ?? "";
            status.Foreground = error ? Ui.ErrorText : Ui.OkText;
            // Scrolls the message into view inside the hidden-scrollbar viewer; an empty message
            // does not scroll.
            if (!string.IsNullOrEmpty(s)) status.BringIntoView();
        }

        private bool Remember()
        {
            // False when the current view has no checkbox, as in the forgot and auto views.
            // IsChecked is a nullable bool, so it is compared to true.
            return remember != null && remember.IsChecked == true;
        }

        // ---------------------------------------------------------------------------
        // busy/work

        /// <summary>
        /// Run a network call on a background thread, show a busy state, and handle the result
        /// on the UI thread. Never runs two at once. If the window moved on while the request
        /// was running, the result is ignored. On failure the error message is shown.
        /// </summary>
        private async void Work(string busyText, Func<object> background, Action<object> done,
            Action<AuthException> failed = null, bool lockForm = true)
        {
            // A second call while one is in flight is dropped, not queued.
            if (busy) return;
            busy = true;
            // The generation is captured before awaiting. Any SetMode or Finish during the request
            // makes the check after the await fail.
            var g = generation;
            // A locked form disables every input while the request runs. AutoLogin passes false so
            // its links and offline button stay clickable.
            if (lockForm) form.IsEnabled = false;
            if (status != null) { status.Text = busyText; status.Foreground = Ui.Muted; status.BringIntoView(); }
            object result = null;
            Exception fault = null;
            // Exceptions from the background delegate come back here through the awaited task and
            // are handled on the UI thread.
            try { result = await Task.Run(background); }
            catch (Exception e) { fault = e; }
            // When the window moved on, busy and the form state are left alone on purpose: the
            // newer view already reset them.
            if (closed || g != generation) return;              // the window already moved on
            busy = false;
            form.IsEnabled = true;
            if (fault == null)
            {
                if (status != null) status.Text = "";
                done(result);
                return;
            }
            var ae = fault as AuthException;
            // A custom failure handler gets only AuthException. Any other exception always falls
            // through to the generic message below, prefixed with an error label.
            if (ae != null && failed != null) { failed(ae); return; }
            Status(ae != null ? ae.Message : "เกิดข้อผิดพลาด: " + fault.Message, true);
        }

        // ---------------------------------------------------------------------------
        // actions

        private void DoSignIn()
        {
            // The email is trimmed but the password is not, so surrounding spaces in a password
            // are kept.
            var email = emailBox.Text.Trim();
            var pw = passBox.Password;
            var check = LoginService.CheckEmail(email);
            if (check != null) { Status(check, true); emailBox.Focus(); return; }
            if (pw.Length == 0) { Status("กรุณาใส่รหัสผ่าน", true); passBox.Focus(); return; }
            var rem = Remember();
            pendingEmail = email;
            Work("กำลังเข้าสู่ระบบ…",
                () => svc.SignIn(email, pw, rem),
                r => Finish(UserContext.Online((AuthSession)r)),
                e =>
                {
                    Status(e.Message, true);
                    // An unconfirmed account sends the user to the confirm view. The message is
                    // copied first because SetMode replaces the status line; it is written again
                    // afterwards.
                    if (e.Code == "email_not_confirmed")
                    {
                        pendingEmail = email;
                        var msg = status.Text;
                        SetMode("confirm");
                        Status(msg, true);
                    }
                });
        }

        private void DoSignUp()
        {
            var name = nameBox.Text.Trim();
            var email = emailBox.Text.Trim();
            // Checks run in order and the first problem wins: display name, then email, then
            // password rules.
            var probs = LoginService.CheckDisplayName(name) ?? LoginService.CheckEmail(email) ?? LoginService.CheckNewPassword(passBox.Password, pass2Box.Password);
            if (probs != null) { Status(probs, true); return; }
            var pw = passBox.Password;
            var rem = Remember();
            pendingEmail = email;
            Work("กำลังสร้างบัญชี…",
                () => svc.SignUp(email, pw, name, rem),
                r =>
                {
                    var sr = (SignUpResult)r;
                    // A sign-up that returns a session finishes at once. Without one, the server
                    // expects email confirmation, and the user goes to the confirm view with
                    // pendingEmail already set above.
                    if (sr.Session != null)
                    {
                        Finish(UserContext.Online(sr.Session));
                    }
                    else
                    {
                        SetMode("confirm");
                        Status("สร้างบัญชีแล้ว กรุณายืนยันอีเมลก่อนเข้าสู่ระบบ", false);
                    }
                });
        }

        private void DoConfirm()
        {
            var code = codeBox.Text.Trim();
            // The code must have at least six characters, and every one must be a digit according
            // to char.IsDigit. For example, "12345" and "12a456" are rejected, while "123456"
            // passes.
            if (code.Length < 6 || !code.All(char.IsDigit)) { Status("กรุณาใส่รหัสตัวเลขจากอีเมล", true); return; }
            var rem = Remember();
            // The email comes from pendingEmail, not a field, because the confirm view has no
            // email box.
            var email = pendingEmail;
            Work("กำลังยืนยันอีเมล…",
                () => svc.ConfirmSignUp(email, code, rem),
                r => Finish(UserContext.Online((AuthSession)r)));
        }

        private void DoResend()
        {
            var email = pendingEmail;
            // No remember flag or form field is involved; the resend goes to the address stored
            // when the user signed up or signed in.
            Work("กำลังส่งอีเมลยืนยันอีกครั้ง…",
                () => { svc.ResendSignUp(email); return null; },
                r => Status("ส่งอีเมลยืนยันอีกครั้งแล้ว", false));
        }

        private void DoForgot()
        {
            var email = emailBox.Text.Trim();
            var check = LoginService.CheckEmail(email);
            if (check != null) { Status(check, true); return; }
            pendingEmail = email;
            Work("กำลังส่งรหัส…",
                () => { svc.SendPasswordReset(email); return null; },
                r =>
                {
                    // The reset view is opened even when the server did not confirm an account
                    // exists. The message is worded for either case.
                    SetMode("reset");
                    Status("ถ้าอีเมลนี้มีบัญชี ระบบจะส่งรหัสไปให้ ตรวจกล่องจดหมายและจดหมายขยะ", false);
                });
        }

        private void DoForgotResend()
        {
            var email = pendingEmail;
            Work("กำลังส่งรหัสอีกครั้ง…",
                () => { svc.SendPasswordReset(email); return null; },
                r => Status("ส่งรหัสอีกครั้งแล้ว", false));
        }

        private void DoReset()
        {
            var code = codeBox.Text.Trim();
            // Same rule as DoConfirm. After it, the new password is checked against its
            // confirmation.
            if (code.Length < 6 || !code.All(char.IsDigit)) { Status("กรุณาใส่รหัสตัวเลขจากอีเมล", true); return; }
            var probs = LoginService.CheckNewPassword(passBox.Password, pass2Box.Password);
            if (probs != null) { Status(probs, true); return; }
            var pw = passBox.Password;
            var rem = Remember();
            var email = pendingEmail;
            Work("กำลังตั้งรหัสผ่านใหม่…",
                () => svc.ResetPassword(email, code, pw, rem),
                r => Finish(UserContext.Online((AuthSession)r)));
        }

        private void AutoLogin()
        {
            // Switching to the auto view first bumps the generation, so the Work started next
            // captures the auto view's generation.
            SetMode("auto");
            // The session is copied to a local so the background delegate keeps using it even if
            // the cached field is cleared later.
            var c = cached;
            Work("กำลังเข้าสู่ระบบอัตโนมัติ…",
                () => svc.Resume(c, false),
                r =>
                {
                    var s = (AuthSession)r;
                    // The resumed session is saved here in the UI callback, so the store holds the
                    // session returned by the server, not the older remembered one.
                    svc.Store.Save(s);
                    Finish(UserContext.Online(s));
                },
                e =>
                {
                    // An invalid session is dropped from the store and from memory before SetMode,
                    // so the rebuilt offline button shows the guest label instead of the stale
                    // account.
                    if (e.SessionInvalid) { svc.Store.Clear(); cached = null; }
                    SetMode("signin");
                    if (e.SessionInvalid) Status("เซสชันที่จำไว้หมดอายุแล้ว กรุณาเข้าสู่ระบบอีกครั้ง", true);
                    else if (e.IsNetwork) Status("เชื่อมต่อเซิร์ฟเวอร์ไม่ได้ กด \"ใช้แบบออฟไลน์\" เพื่อใช้บัญชีที่จำไว้ หรือลองเข้าสู่ระบบอีกครั้ง", true);
                    else Status(e.Message, true);
                }, false);
        }

        private void GoOffline()
        {
            // Without a config file the result is local-only. With a config, the remembered
            // session is passed only while the service reports online; otherwise the offline
            // result carries no account.
            if (!svc.Config.Exists)
            {
                // no server configured: the old local-only mode
                Finish(UserContext.LocalOnly());
            }
            else Finish(UserContext.Offline(svc.Online ? cached : null));
        }

        private void Finish(UserContext ctx)
        {
            // Result must be set before Close, since the caller reads it after the window closes.
            Result = ctx;
            // Bumped so that any request still running is ignored when it finishes.
            generation++;
            Close();                                            // background request results are ignored from now on
        }

        // ---------------------------------------------------------------------------
        // UI test support: render every login view against a local fake server

        /// <summary>Walk through the login UI with a local fake server. Writes results to 'results'.</summary>
        public static void UiTest(string dir, List<string> results)
        {
            // The fake server is disposed when this block ends; the unconfigured check below runs
            // outside it.
            using (var fake = new FakeSupabase())
            {
                // With confirmation off, sign-up returns a session at once, so the window should
                // finish Online without going through the confirm view.
                fake.ConfirmRequired = false;
                var store = new SessionStore(Path.Combine(dir, "ui-session.dat"));
                // The session file is cleared, so the first window starts with nothing remembered.
                store.Clear();
                var svc = new LoginService(OnlineConfig.FromValues(fake.Url, "sb_publishable_testkey", null), store);

                var w = new LoginWindow(svc, false);
                w.Show();

                // every view renders without throwing
                foreach (var m in new[] { "signin", "signup", "confirm", "forgot", "reset" })
                {
                    // A fake email is set before each mode so the confirm and reset headings have
                    // an address to show.
                    w.pendingEmail = "player@example.com";
                    w.SetMode(m);
                    Pump(150);
                    // Fewer than three children in the form is treated as a view that failed to
                    // build.
                    if (w.form.Children.Count < 3) throw new Exception("Login view empty: " + m);
                    Ui.SavePng(w, Path.Combine(dir, "ui-login-" + m + ".png"));
                }
                results.Add("PASS: login views (sign-in, sign-up, confirm, forgot, reset) construct and render");

                // the server address does not appear in the window
                if (HasHost(w, fake.Url.Replace("http://", ""))) throw new Exception("Server address is shown in the login window");
                results.Add("PASS: login window does not show the server address");

                // sign-up: short password
                w.SetMode("signup");
                w.nameBox.Text = "ทดสอบหน้าจอ";
                w.emailBox.Text = "ui.player@example.com";
                w.passBox.Password = "123456";
                w.pass2Box.Password = "123456";
                // Validation runs synchronously in the action, so the status is set before any
                // request; the pump only lets layout update before the position check.
                w.primaryAction();
                Pump(200);
                if (w.status.Text.IndexOf("อย่างน้อย 8", StringComparison.Ordinal) < 0) throw new Exception("Short password not reported: " + w.status.Text);
                // the message is right under the Sign up button — inside the visible window
                var pos = w.status.TranslatePoint(new Point(0, 0), w);
                // Checks that the status line, translated into window coordinates, lies fully
                // within the window's height.
                if (pos.Y < 0 || pos.Y + w.status.ActualHeight > w.ActualHeight)
                    throw new Exception("Sign-up message is outside the visible window (y=" + pos.Y + ")");
                Ui.SavePng(w, Path.Combine(dir, "ui-login-signup-error.png"));
                results.Add("PASS: sign-up validation message (short password) is visible right under the button");

                // sign-up: mismatch, then success
                w.passBox.Password = "password123";
                w.pass2Box.Password = "password321";
                // Called with no pump after it: a mismatch is caught by local validation, which
                // sets the status at once.
                w.primaryAction();
                if (w.status.Text.IndexOf("ไม่ตรงกัน", StringComparison.Ordinal) < 0) throw new Exception("Password mismatch not reported");
                w.pass2Box.Password = "password123";
                w.primaryAction();
                // Waits up to 8 seconds for the fake server round trip and Finish.
                PumpUntil(() => w.Result != null, 8000);
                if (w.Result == null || w.Result.Mode != AccessMode.Online || w.Result.Session.DisplayName != "ทดสอบหน้าจอ")
                    throw new Exception("Sign-up through the window failed: " + w.status.Text);
                results.Add("PASS: sign-up through the window (validation message, then account created and window returns Online context)");

                // sign-in with the account above: wrong password, then success
                var w2 = new LoginWindow(svc, false);
                w2.Show();
                Pump(100);
                w2.emailBox.Text = "ui.player@example.com";
                w2.passBox.Password = "wrong-pass";
                w2.primaryAction();
                // Waits until the status shows the exact wrong-password text, then checks it
                // again, so a timeout is reported with whatever text is actually shown.
                PumpUntil(() => w2.status.Text == "อีเมลหรือรหัสผ่านไม่ถูกต้อง", 8000);
                if (w2.status.Text != "อีเมลหรือรหัสผ่านไม่ถูกต้อง") throw new Exception("Wrong password message: " + w2.status.Text);
                w2.passBox.Password = "password123";
                w2.primaryAction();
                PumpUntil(() => w2.Result != null, 8000);
                if (w2.Result == null || !w2.Result.HasAccount) throw new Exception("Sign-in through the window failed");
                results.Add("PASS: sign-in through the window (wrong password message, then success)");

                // now auto-login
                var w3 = new LoginWindow(svc, true);
                w3.Show();
                PumpUntil(() => w3.Result != null, 8000);
                if (w3.Result == null || w3.Result.Mode != AccessMode.Online) throw new Exception("Auto sign-in with remembered session failed");
                results.Add("PASS: automatic sign-in with remembered session");

                // offline with the remembered account
                var w4 = new LoginWindow(svc, false);
                w4.Show();
                Pump(100);
                // Called directly instead of through the button; the result is checked right away
                // because GoOffline starts no background work.
                w4.GoOffline();
                if (w4.Result == null || w4.Result.Mode != AccessMode.Offline || !w4.Result.HasAccount) throw new Exception("Offline with remembered account failed");
                results.Add("PASS: offline button uses the remembered account without contacting the server");
            }

            // unconfigured: no server at all -> explains, offers offline only
            var nocfg = new LoginService(OnlineConfig.Load(Path.Combine(dir, "missing-online.json")), new SessionStore(Path.Combine(dir, "ui-session-none.dat")));
            // Auto-login is requested here, but the service is not online, so the window shows the
            // disabled sign-in view instead.
            var w5 = new LoginWindow(nocfg, true);
            w5.Show();
            Pump(150);
            Ui.SavePng(w5, Path.Combine(dir, "ui-login-not-configured.png"));
            if (w5.primaryBtn.IsEnabled) throw new Exception("Sign-in enabled without config");
            w5.GoOffline();
            if (w5.Result == null || w5.Result.Mode != AccessMode.LocalOnly) throw new Exception("Local mode without config failed");
            results.Add("PASS: without Config/online.json the window explains setup and opens local mode");
        }

        private static bool HasHost(DependencyObject root, string host)
        {
            var t = root as TextBlock;
            // Also flags any text naming the hosted provider's public domain. This catches a real
            // project address as well as the fake one.
            if (t != null && t.Text != null && (t.Text.Contains(host) || t.Text.Contains("supabase.co"))) return true;
            // Walks the logical tree, so it sees TextBlocks added directly as content but not ones
            // created inside control templates.
            foreach (var c in LogicalTreeHelper.GetChildren(root))
            {
                var d = c as DependencyObject;
                if (d != null && HasHost(d, host)) return true;
            }
            return false;
        }

        public static void Pump(int ms)
        {
            // A condition that is never true makes this wait the whole time while still processing
            // window messages.
            PumpUntil(() => false, ms);
        }

        public static void PumpUntil(Func<bool> done, int timeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // The condition is checked between slices of about 20 ms. An 8000 ms timeout is
            // therefore roughly 400 slices at most, and it ends early once the condition holds.
            while (!done() && DateTime.UtcNow < end)
            {
                // Each slice pushes a nested dispatcher frame that a one-shot background-priority
                // timer ends. Bindings, layout and awaited continuations, such as those in Work,
                // can run while the test thread waits.
                var frame = new DispatcherFrame();
                var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(20) };
                timer.Tick += (s, e) => { timer.Stop(); frame.Continue = false; };
                timer.Start();
                Dispatcher.PushFrame(frame);
            }
        }
    }
}
