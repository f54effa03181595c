/*
 * Builds the main window's interface in code and drives page navigation and rendering. Build lays
 * out a three-column, three-row grid: a sidebar with the logo, navigation buttons and a profile
 * card; a header with history arrows, a live search box and window controls; a scrolling content
 * column; a right-hand dock that DrawLive fills; and a footer status line. Go and NavigateHistory
 * set the page name and maintain a back/forward history list. Render then clears the content panel
 * and either hands off to a page-specific builder or draws a filtered, responsive grid of game
 * cards. Render does nothing until Build has created the content panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ObvoRia
{
    public partial class MainWindow : Window
    {
        private FrameworkElement Glyph(string name, System.Windows.Media.Brush color = null, double size = 22) { return Ui.Glyph(name, color, size); }
        /// <summary>
        /// Forwards to Ui.Btn with a callback that routes any message string from the button to
        /// this window's Alert.
        /// </summary>
        private Button Btn(string text, Action action, bool primary = false, string glyph = null) { return Ui.Btn(text, action, primary, glyph, m => Alert(m)); }
        private Border Box(UIElement child, System.Windows.Media.Brush bg = null, int radius = 12) { return Ui.Box(child, bg, radius); }
        private void Rule(Panel parent)
        {
            // One-pixel divider in the Line brush, with 16 units of space above and 24 below.
            parent.Children.Add(new Border { Height = 1, Background = Line, Margin = new Thickness(0, 16, 0, 24) });
        }
        private string FullFile(string p) { return Ui.FullFile(p); }
        private System.Windows.Media.ImageSource LoadImage(string p) { return Ui.LoadImage(p); }
        /// <summary>
        /// Builds a square grid of side size holding a circular avatar; the right margin of 12
        /// separates it from the name column beside it.
        /// </summary>
        private FrameworkElement Avatar(string p, int size, System.Windows.Media.Brush dot = null)
        {
            var image = LoadImage(p);
            var grid = new Grid { Width = size, Height = size, Margin = new Thickness(0, 0, 12, 0) };
            // A loaded image fills the circle cropped by UniformToFill; when LoadImage returns
            // null, a dark fill is used instead.
            grid.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Fill = image == null ? B("#39312a") : new System.Windows.Media.ImageBrush(image) { Stretch = System.Windows.Media.Stretch.UniformToFill },
                Stroke = B("#b9a78e"), StrokeThickness = 1.5
            });
            // The fallback user glyph is scaled to 45% of the avatar size, so a 52-unit avatar
            // gets a glyph of about 23.4 centered in the circle.
            if (image == null) { var glyph = Glyph("user", Muted, size * .45); glyph.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; glyph.Margin = new Thickness(0); grid.Children.Add(glyph); }
            // The optional 14-unit status dot sits at the bottom-right, nudged one unit outside
            // the circle, with a thick dark stroke that separates it from the photo.
            if (dot != null) grid.Children.Add(new System.Windows.Shapes.Ellipse { Width = 14, Height = 14, Fill = dot, Stroke = B("#171614"), StrokeThickness = 2.5, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, -1, -1) });
            return grid;
        }

        private void Build()
        {
            shell = new Grid();
            // Columns are a 278-wide sidebar, a star-sized content column and a 330-wide dock;
            // rows are a 78-high header, a star-sized body and a 42-high footer.
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(278) });
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
            shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(78) });
            shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(42) });
            // Assigning the grid as Content replaces whatever the window held before.
            Content = shell;

            // ----- sidebar -----
            var side = new Grid { Background = new System.Windows.Media.LinearGradientBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#101010"), (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#191613"), 90) };
            // The sidebar spans all three rows, so the header and footer only cover columns 1 and
            // 2.
            Grid.SetRowSpan(side, 3);
            shell.Children.Add(side);
            side.Children.Add(new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 0, 1, 0) });
            // Decorative canvas anchored 92 units above the bottom so it sits behind the profile
            // card area; it ignores hit testing so clicks pass through, and it clips its shapes.
            var mark = new Canvas { Height = 250, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, IsHitTestVisible = false, ClipToBounds = true, Margin = new Thickness(0, 0, 0, 92) };
            mark.Children.Add(new System.Windows.Shapes.Polygon { Points = new System.Windows.Media.PointCollection { new System.Windows.Point(0, 190), new System.Windows.Point(250, 60), new System.Windows.Point(90, 200), new System.Windows.Point(250, 120), new System.Windows.Point(250, 250), new System.Windows.Point(0, 250) }, Fill = B("#402714") });
            // This polygon's last point lies at y=278, below the 250-high canvas, so ClipToBounds
            // cuts it off at the bottom edge.
            mark.Children.Add(new System.Windows.Shapes.Polygon { Points = new System.Windows.Media.PointCollection { new System.Windows.Point(0, 240), new System.Windows.Point(250, 130), new System.Windows.Point(250, 182), new System.Windows.Point(0, 278) }, Fill = B("#c96000") });
            side.Children.Add(mark);
            var sidePanel = new StackPanel { Margin = new Thickness(10) };
            side.Children.Add(sidePanel);
            sidePanel.Children.Add(new System.Windows.Controls.Image { Source = LoadImage(Path.Combine(baseDir, "Assets", "obvoria-logo.png")), Height = 222, Margin = new Thickness(8, 2, 8, 0), Stretch = System.Windows.Media.Stretch.Uniform });
            Rule(sidePanel);
            // The nav panel starts empty; DrawNav refills it on every Render.
            nav = new StackPanel();
            sidePanel.Children.Add(nav);
            // The profile card overlays the bottom of the sidebar; clicking it navigates to the
            // settings page through Go, so the step is recorded in history.
            profile = new Border { VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Padding = new Thickness(18), BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0), Background = B("#171614"), Cursor = System.Windows.Input.Cursors.Hand };
            profile.MouseLeftButtonUp += (_, __) => Go("การตั้งค่า");
            side.Children.Add(profile);
            // UpdateProfile writes into profile.Child, so it must run after the border above has
            // been assigned.
            UpdateProfile();

            // ----- header -----
            var header = new Grid { Background = B("#111111"), Margin = new Thickness(0) };
            // The header spans the content and dock columns; the sidebar already covers column 0
            // of this row.
            Grid.SetColumn(header, 1); Grid.SetColumnSpan(header, 2); shell.Children.Add(header);
            header.Children.Add(new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1) });
            // Header columns: 125 for the history arrows, star-sized for the search box, 285 for
            // the right-hand buttons.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(125) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(285) });
            var navArrows = Row(); navArrows.Margin = new Thickness(18, 0, 0, 0);
            // The arrows step one entry back or forward through the history that Go maintains.
            navArrows.Children.Add(IconBtn("left", () => NavigateHistory(-1), "ย้อนกลับ"));
            navArrows.Children.Add(IconBtn("right", () => NavigateHistory(1), "ถัดไป"));
            header.Children.Add(navArrows);
            // The box, magnifier and placeholder share one grid cell and overlap; the 46-unit left
            // padding on the text box leaves room for the glyph placed 14 units in.
            var searchHost = new Grid { Margin = new Thickness(10, 16, 20, 16), MaxWidth = 640, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
            Grid.SetColumn(searchHost, 1);
            header.Children.Add(searchHost);
            search = new TextBox { Background = System.Windows.Media.Brushes.Transparent, Foreground = White, BorderThickness = new Thickness(0), Padding = new Thickness(46, 12, 12, 10), FontSize = 16, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
            var sb = Box(search, B("#1c1c1c"), 24); sb.BorderBrush = B("#777777");
            searchHost.Children.Add(sb);
            var magnifier = Glyph("search");
            magnifier.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            magnifier.Margin = new Thickness(14, 0, 0, 0);
            // Not hit-testable, so clicks on the glyph reach the text box underneath.
            magnifier.IsHitTestVisible = false;
            searchHost.Children.Add(magnifier);
            var placeholder = T("ค้นหาเกม ร้านค้า หรือหมวดหมู่…", 15, Muted, false);
            placeholder.Margin = new Thickness(46, 0, 0, 0);
            placeholder.IsHitTestVisible = false;
            searchHost.Children.Add(placeholder);
            search.ToolTip = "ค้นหาเกม ชื่อเกม หรือหมวดหมู่";
            // Each keystroke stores the trimmed text as the query and re-renders the whole page.
            // The placeholder checks the raw text, so whitespace-only input hides it while the
            // query stays empty.
            search.TextChanged += (_, __) => { query = search.Text.Trim(); placeholder.Visibility = string.IsNullOrEmpty(search.Text) ? Visibility.Visible : Visibility.Hidden; Render(); };
            // The orange border marks keyboard focus; LostKeyboardFocus restores the grey border.
            search.GotKeyboardFocus += (_, __) => { sb.BorderBrush = B("#b8602a"); };
            search.LostKeyboardFocus += (_, __) => { sb.BorderBrush = B("#777777"); };
            var right = Row(); Grid.SetColumn(right, 2); header.Children.Add(right);
            right.Children.Add(IconBtn("bell", () => Alert("ยังไม่มีการแจ้งเตือน\nตอนนี้เชื่อมออนไลน์เฉพาะระบบบัญชีและการดาวน์โหลด/อัปเดตเกม ยังไม่มีระบบแจ้งเตือน\nดูเวอร์ชันใหม่ได้ที่หน้า ดาวน์โหลด > ตรวจหาอัปเดต"), "การแจ้งเตือน"));
            // Reloads the live list through LoadLive and then shows a confirmation toast.
            right.Children.Add(IconBtn("friends", () => { LoadLive(); Notify("รีเฟรชรายการกำลังไลฟ์แล้ว"); }, "กำลังไลฟ์ (รีเฟรช)"));
            right.Children.Add(IconBtn("—", () => WindowState = WindowState.Minimized, "ย่อหน้าต่าง"));
            // Toggles between maximized and normal on each click.
            right.Children.Add(IconBtn("□", () => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized, "ขยายหน้าต่าง"));
            right.Children.Add(IconBtn("×", Close, "ปิดโปรแกรม"));
            // Only clicks whose original source is a Grid or a Border act on the window. A
            // double-click toggles maximize; a single press starts DragMove.
            header.MouseLeftButtonDown += (o, e) => { if (e.OriginalSource is Grid || e.OriginalSource is Border) { if (e.ClickCount == 2) WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; else DragMove(); } };

            // ----- main content -----
            content = new StackPanel { Margin = new Thickness(18, 20, 18, 20) };
            // Horizontal scrolling is disabled, so the content panel's width follows the column.
            // That width is what the card grid's SizeChanged handler uses to choose its column
            // count.
            var contentScroll = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            Grid.SetColumn(contentScroll, 1); Grid.SetRow(contentScroll, 1); shell.Children.Add(contentScroll);

            // The dock panel sits in column 2 of the body row, and DrawLive fills it right after
            // it is placed.
            friends = new StackPanel { Margin = new Thickness(20, 24, 20, 16) };
            var dock = new Border { Child = new ScrollViewer { Content = friends, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }, BorderBrush = Line, BorderThickness = new Thickness(1, 0, 0, 0), Background = B("#101010") };
            Grid.SetColumn(dock, 2); Grid.SetRow(dock, 1); shell.Children.Add(dock);
            DrawLive();

            // ----- footer -----
            var footer = new Grid { Margin = new Thickness(18, 0, 18, 0) };
            Grid.SetColumn(footer, 1); Grid.SetColumnSpan(footer, 2); Grid.SetRow(footer, 2); shell.Children.Add(footer);
            // The toast line starts with StatusText(); cartLabel is reset by Render on every page
            // change.
            toast = T(StatusText(), 11, Muted, false); footer.Children.Add(toast);
            cartLabel = T("OBVORIA STORE", 15, White, true); cartLabel.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; cartLabel.VerticalAlignment = System.Windows.VerticalAlignment.Bottom; cartLabel.Margin = new Thickness(0, 0, 10, 1); footer.Children.Add(cartLabel);
            // The orange rule sits 29 units above the footer's bottom edge, and the slash shapes
            // are offset 185 units from the right.
            var rule = new Border { Height = 1, Background = B("#b85d12"), VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 29) }; footer.Children.Add(rule);
            var slash = new Canvas { Width = 52, Height = 28, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 185, 0) };
            slash.Children.Add(new System.Windows.Shapes.Polygon { Points = new System.Windows.Media.PointCollection { new System.Windows.Point(0, 28), new System.Windows.Point(23, 0), new System.Windows.Point(33, 0), new System.Windows.Point(10, 28) }, Fill = B("#ff8500") });
            slash.Children.Add(new System.Windows.Shapes.Polygon { Points = new System.Windows.Media.PointCollection { new System.Windows.Point(16, 28), new System.Windows.Point(39, 0), new System.Windows.Point(49, 0), new System.Windows.Point(26, 28) }, Fill = B("#af5200") });
            footer.Children.Add(slash);
        }
        /// <summary>
        /// Glyph-only button with no text, a transparent background, no border, a fixed width of 42
        /// and the given tooltip.
        /// </summary>
        private Button IconBtn(string icon, Action a, string tip) { var button = Btn("", a, false, icon); button.Background = System.Windows.Media.Brushes.Transparent; button.BorderThickness = new Thickness(0); button.Padding = new Thickness(8); button.ToolTip = tip; button.Width = 42; return button; }
        /// <summary>
        /// Rebuilds the sidebar profile card from the current user state: signed-in account,
        /// offline guest, or local profile.
        /// </summary>
        private void UpdateProfile()
        {
            var row = Row();
            // Online mode gets the online dot and Offline mode the offline dot; any other mode
            // shows no dot.
            var dot = user.Mode == AccessMode.Online ? Ui.OnlineDot : user.Mode == AccessMode.Offline ? Ui.OfflineDot : null;
            // With an account, the avatar path comes from the stored account record under Key;
            // otherwise the shared data.Avatar is used.
            row.Children.Add(Avatar(user.HasAccount ? data.Account(Key).Avatar : data.Avatar, 52, dot));
            var names = new StackPanel();
            if (user.HasAccount)
            {
                // Long display names are cut with an ellipsis at 170 units so the card keeps one
                // line per field.
                var n1 = T(user.Session.ShownName(), 16, null, true); n1.TextWrapping = TextWrapping.NoWrap; n1.TextTrimming = TextTrimming.CharacterEllipsis; n1.MaxWidth = 170;
                names.Children.Add(n1);
                // Shows "-" when the account number is null or empty.
                names.Children.Add(T("ID: " + (string.IsNullOrEmpty(user.Session.AccountNo) ? "-" : user.Session.AccountNo), 12, Muted, false));
                // Mode label, plus an admin suffix when the session reports an admin role.
                var status = (user.Mode == AccessMode.Online ? "ออนไลน์" : "ออฟไลน์") + (user.Session.IsAdminRole() ? " • แอดมิน" : "");
                names.Children.Add(T(status, 12, Orange, false));
            }
            else if (user.Mode == AccessMode.Offline)
            {
                // Offline without an account: a guest heading and a not-signed-in note.
                names.Children.Add(T("ผู้เยี่ยมชม", 16, null, true));
                names.Children.Add(T("ออฟไลน์ • ยังไม่ได้เข้าสู่ระบบ", 12, Orange, false));
            }
            else
            {
                // Any other case falls back to the locally stored player name.
                names.Children.Add(T(data.PlayerName, 16, null, true));
                names.Children.Add(T("โปรไฟล์ในเครื่อง", 12, Orange, false));
            }
            row.Children.Add(names);
            profile.Child = row;
            // The tooltip shows the session email only when there is an account, and is cleared
            // otherwise.
            profile.ToolTip = user.HasAccount ? user.Session.Email : null;
        }

        /// <summary>
        /// Footer status text. Online mode includes the session email; offline mode varies by
        /// whether an account is remembered; any other mode gets a generic local-data line.
        /// </summary>
        private string StatusText()
        {
            if (user.Mode == AccessMode.Online) return "ออนไลน์ • เข้าสู่ระบบด้วย " + user.Session.Email;
            if (user.Mode == AccessMode.Offline) return user.HasAccount ? "ออฟไลน์ • ใช้บัญชีที่จำไว้ ข้อมูลเก็บในเครื่อง" : "ออฟไลน์ • ผู้เยี่ยมชม ข้อมูลเก็บในเครื่อง";
            return "พร้อมใช้งาน • ข้อมูลเก็บในเครื่อง";
        }

        // Remember the account locally and refresh its last-seen stamp.
        private void RememberAccount()
        {
            // Nothing to remember without an account, so the stored data is left untouched.
            if (!user.HasAccount) return;
            var account = data.Account(Key);
            account.Email = user.Session.Email;
            account.DisplayName = user.Session.DisplayName;
            // LastOnline is refreshed only in Online mode, as local time in the round-trip "o"
            // format.
            if (user.Mode == AccessMode.Online) account.LastOnline = DateTime.Now.ToString("o");
            // Saving is skipped while dataLoadFailed is set. IO and access errors during save are
            // swallowed, so the in-memory changes remain but may not reach the file.
            if (!dataLoadFailed) { try { Storage.Save(dataFile, data); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }

        /// <summary>
        /// Browser-style navigation. Going to a new page drops any forward entries and appends the
        /// page. With history [A,B,C] at index 1, Go(D) removes C, appends D and leaves [A,B,D] at
        /// index 2. Going to the current page adds no duplicate but still re-renders.
        /// </summary>
        private void Go(string next)
        {
            page = next;
            if (historyIndex < 0 || history[historyIndex] != next)
            {
                if (historyIndex < history.Count - 1) history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
                history.Add(next);
                historyIndex = history.Count - 1;
            }
            Render();
        }
        private void NavigateHistory(int delta)
        {
            var index = historyIndex + delta;
            // Out-of-range steps are ignored: at index 0 a delta of -1 gives -1, and nothing
            // changes. The history list itself is never altered here.
            if (index >= 0 && index < history.Count) { historyIndex = index; page = history[index]; Render(); }
        }
        private void Render()
        {
            // Returns without drawing while content is still null, that is before Build has
            // created it.
            if (content == null) return;
            // The nav is rebuilt every time so the highlighted button follows the current page.
            DrawNav(); content.Children.Clear();
            cartLabel.Text = "OBVORIA STORE";
            // Settings, admin and downloads pages draw themselves and skip the game grid entirely.
            if (page == "การตั้งค่า") { Settings(); return; }
            if (page == AdminPageName) { AdminPage(); return; }
            if (page == "ดาวน์โหลด") { Downloads(); return; }
            // The store page shows the membership store only with a blank query; typing a search
            // there falls through to the filtered game grid.
            if (page == "ร้านค้า" && string.IsNullOrWhiteSpace(query)) { MembershipStore(); return; }

            var items = Filtered();
            // The hero banner appears only on the home page and only when no search is active.
            if (page == "หน้าแรก" && string.IsNullOrWhiteSpace(query)) Hero();
            var heading = new Grid { Margin = new Thickness(4, 20, 4, 16) };
            var titleRow = Row(); titleRow.Children.Add(Glyph(page == "คลังเกม" ? "library" : "game", Orange, 27)); titleRow.Children.Add(T(page == "หน้าแรก" ? "เกมแนะนำสำหรับคุณ" : page, 25, null, true));
            heading.Children.Add(titleRow);
            // Managers get an add button that opens EditGame with null, which creates a new game.
            if (user.CanManageCatalog) { var add = Btn("เพิ่มเกม", () => EditGame(null), true, "add"); add.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; heading.Children.Add(add); }
            content.Children.Add(heading);
            content.Children.Add(new Border { Height = 1, Background = Line, Margin = new Thickness(0, 0, 0, 12) });
            // An empty catalog gets its own screen; a catalog whose filter matches nothing gets
            // the no-match message instead.
            if (data.Games.Count == 0) EmptyCatalog();
            else if (items.Count == 0) Empty("ไม่พบเกมที่ตรงกัน", "ลองค้นหาด้วยชื่ออื่น หรือเพิ่มเกมเข้ารายการ", null, null);
            else
            {
                var cards = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 };
                // Column count follows the panel width: above 1340 gives 4, above 980 gives 3,
                // otherwise 2, so a width of 1100 yields 3. The count is only reassigned when it
                // changes.
                cards.SizeChanged += (_, e) => { int columns = e.NewSize.Width > 1340 ? 4 : e.NewSize.Width > 980 ? 3 : 2; if (cards.Columns != columns) cards.Columns = columns; };
                foreach (var game in items) cards.Children.Add(Card(game));
                content.Children.Add(cards);
            }
        }
        /// <summary>
        /// Applies the page filters in sequence: the library keeps games with an executable path,
        /// favorites keeps games flagged for Key, and a non-blank query keeps games whose Title or
        /// Category contains it, ignoring case. Null fields count as empty strings. The result is
        /// materialized into a list.
        /// </summary>
        private List<Game> Filtered()
        {
            IEnumerable<Game> items = data.Games;
            if (page == "คลังเกม") items = items.Where(g => !string.IsNullOrWhiteSpace(g.Executable));
            if (page == "รายการโปรด") items = items.Where(g => data.IsFavorite(g, Key));
            if (!string.IsNullOrWhiteSpace(query)) items = items.Where(g => (g.Title ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 || (g.Category ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
            return items.ToList();
        }

        private void DrawNav()
        {
            nav.Children.Clear();
            var names = new List<string> { "หน้าแรก", "ร้านค้า", "คลังเกม", "รายการโปรด", "ดาวน์โหลด", "การตั้งค่า" };
            var icons = new List<string> { "home", "star", "library", "heart", "download", "settings" };
            // Admins get a seventh entry, and the button height drops from 60 to 54 to make room
            // for it.
            if (IsAdmin) { names.Add(AdminPageName); icons.Add("shield"); }
            for (int i = 0; i < names.Count; i++)
            {
                // p is declared inside the loop, so each button's lambda captures its own page
                // name. The active page is passed as primary.
                string p = names[i]; var button = Btn(p, () => Go(p), p == page, icons[i]);
                button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left; button.Height = IsAdmin ? 54 : 60; button.Margin = new Thickness(0, 0, 0, 2); button.Padding = new Thickness(24, 10, 16, 10);
                // The casts assume a glyph button's content is a StackPanel whose first child is
                // an Image and second is a TextBlock; any other layout throws here. The local
                // content shadows the field.
                var content = (StackPanel)button.Content; var icon = (System.Windows.Controls.Image)content.Children[0]; icon.Width = 28; icon.Height = 28; icon.Margin = new Thickness(0, 0, 28, 0); var label = (TextBlock)content.Children[1]; label.FontSize = 22;
                // Only the active page keeps the primary button's background and border.
                if (p != page) { button.Background = System.Windows.Media.Brushes.Transparent; button.BorderThickness = new Thickness(0); }
                nav.Children.Add(button);
            }
        }

        private void Hero()
        {
            // Picks the featured game cyclically: with 5 games and heroIndex 7, index 2 is shown.
            // With no games, the panel shows the empty-store message.
            var game = data.Games.Count > 0 ? data.Games[heroIndex % data.Games.Count] : null;
            var grid = new Grid { Height = 330, ClipToBounds = true };
            // Prefers the banner and falls back to the cover; a null game or a failed load leaves
            // image null and uses the gradient.
            var image = game == null ? null : LoadImage(!string.IsNullOrWhiteSpace(game.Banner) ? game.Banner : game.Cover);
            grid.Background = image != null ? new System.Windows.Media.ImageBrush(image) { Stretch = System.Windows.Media.Stretch.UniformToFill } : (System.Windows.Media.Brush)new System.Windows.Media.LinearGradientBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#35271c"), (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#171719"), 0);
            if (image == null)
            {
                // Keep the original store artwork when a game has not been given custom artwork yet.
                var mark = new Canvas { IsHitTestVisible = false };
                mark.Children.Add(new System.Windows.Shapes.Polygon { Points = new System.Windows.Media.PointCollection { new System.Windows.Point(490, 330), new System.Windows.Point(760, 0), new System.Windows.Point(900, 0), new System.Windows.Point(630, 330) }, Fill = B("#402b18") });
                mark.Children.Add(new System.Windows.Shapes.Polygon { Points = new System.Windows.Media.PointCollection { new System.Windows.Point(720, 330), new System.Windows.Point(990, 0), new System.Windows.Point(1100, 0), new System.Windows.Point(830, 330) }, Fill = B("#53301a") });
                grid.Children.Add(mark);
            }
            // Image remains visible at the right while the left keeps text readable.
            var scrim = new System.Windows.Media.LinearGradientBrush(); scrim.StartPoint = new System.Windows.Point(0, .5); scrim.EndPoint = new System.Windows.Point(1, .5);
            // Opacity falls from 245 at the left edge to 180 at the middle to fully transparent at
            // the right.
            scrim.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(245, 9, 9, 9), 0)); scrim.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(180, 9, 9, 9), .48)); scrim.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0, 9, 9, 9), 1));
            grid.Children.Add(new Border { Background = scrim });
            // A fixed 510-wide text column on the left, inside the darkest part of the scrim.
            var text = new StackPanel { Width = 510, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(42, 24, 20, 24) };
            grid.Children.Add(text);
            var badge = Box(T(game == null ? "OBVORIA STORE" : "เกมแนะนำ", 13, B("#171717"), true), Orange, 4); badge.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; badge.Padding = new Thickness(12, 6, 12, 6); badge.BorderThickness = new Thickness(0); text.Children.Add(badge);
            // MaxHeight 94 clips long titles instead of letting them push the description down.
            var title = T(game == null ? "เกมของคุณ เริ่มที่นี่" : game.Title, 37, null, true); title.Margin = new Thickness(0, 12, 0, 10); title.MaxHeight = 94; text.Children.Add(title);
            // Without a game, the message depends on whether the user can manage the catalog.
            var desc = T(game == null ? (user.CanManageCatalog ? "เพิ่มเกมของร้าน ใส่ภาพปกและแบนเนอร์ของคุณ\nพร้อมจัดการคลังและเปิดเกมได้ในที่เดียว" : "ร้านยังไม่มีรายการเกม\nผู้ดูแลร้านจะเพิ่มเกมเร็ว ๆ นี้") : game.Description, 16, Muted, false); desc.MaxHeight = 72; desc.Margin = new Thickness(0, 0, 0, 22); text.Children.Add(desc);
            // The action row holds the game's own action, an add-first-game button for managers,
            // or stays empty.
            var actions = Row(); if (game != null) actions.Children.Add(GameAction(game)); else if (user.CanManageCatalog) actions.Children.Add(Btn("เพิ่มเกมแรกของร้าน", () => EditGame(null), true, "add")); text.Children.Add(actions);
            // The next arrow appears only with two or more games. It advances heroIndex modulo the
            // count, so with 3 games index 2 wraps to 0, and it re-renders the page.
            if (data.Games.Count > 1) { var next = Btn("", () => { heroIndex = (heroIndex + 1) % data.Games.Count; Render(); }, false, "right"); next.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; next.VerticalAlignment = System.Windows.VerticalAlignment.Center; next.Margin = new Thickness(12); grid.Children.Add(next); }
            // The outer box rounds the banner's corners with radius 16 and clips its content to
            // them.
            var outer = Box(grid, System.Windows.Media.Brushes.Transparent, 16); outer.BorderThickness = new Thickness(0); outer.ClipToBounds = true; content.Children.Add(outer);
        }
        /// <summary>
        /// Two decimals with invariant grouping after a baht sign: 1234.5 becomes "฿1,234.50".
        /// </summary>
        private string Money(decimal p) { return "฿" + p.ToString("N2", CultureInfo.InvariantCulture); }
    }
}
